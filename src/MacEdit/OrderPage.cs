using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	// TEMPORARY STUB: the OrderPage handlers stand empty here until its issue writes them
	public partial class MainForm : Form
	{
		private void AddSegOrderBtn_Click(object sender, EventArgs e)
		{
		}

		private void DeleteSegOrderBtn_Click(object sender, EventArgs e)
		{
		}

		private void UpSegOrderBtn_Click(object sender, EventArgs e)
		{
		}

		private void DownSegOrderBtn_Click(object sender, EventArgs e)
		{
		}

		private void SegOrderView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
		}

		private void OrderSegNameEd_Validating(object sender, CancelEventArgs e)
		{
		}

		private void OrderSegNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void OrderSegNameEd_ComboEnter(object sender, EventArgs e)
		{
		}

		private void OrderPage_Enter(object sender, EventArgs e)
		{
		}

		private void OrderPage_Leave(object sender, EventArgs e)
		{
		}

		private void ShowCompBtn2_Click(object sender, EventArgs e)
		{
		}

		private void PlayBurnChBox_CheckedChanged(object sender, EventArgs e)
		{
		}


		// TEMPORARY STUB (issue: Order page): replaced by the real members
		private void StopPlayBurnThread()
		{
		}

		private int GetVirtualIndex(int iListIdx)
		{
			return 0;
		}

		private int GetVirtualItemIndex(int iVirtIdx)
		{
			return -1;
		}

		private void PlayBurnSegment(int iAction)
		{
		}

	}
}
