using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	// TEMPORARY STUB: the SegmentsPage handlers stand empty here until its issue writes them
	public partial class MainForm : Form
	{
		private void AddSegmentBtn_Click(object sender, EventArgs e)
		{
		}

		private void DeleteSegmentBtn_Click(object sender, EventArgs e)
		{
		}

		private void UpSegmentBtn_Click(object sender, EventArgs e)
		{
		}

		private void DownSegmentBtn_Click(object sender, EventArgs e)
		{
		}

		private void SegmentsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
		}

		private void SegNameEd_Validating(object sender, CancelEventArgs e)
		{
		}

		private void SegNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void SegmentEditing_Validating(object sender, CancelEventArgs e)
		{
		}

		private void SegmentEditing_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void SegmentEditing_ComboEnter(object sender, EventArgs e)
		{
		}

		private void SegmentRBtn_Click(object sender, EventArgs e)
		{
		}

		private void SegmentsPage_Enter(object sender, EventArgs e)
		{
		}

		private void SegmentsPage_Leave(object sender, EventArgs e)
		{
		}

		private void ShowCompBtn1_Click(object sender, EventArgs e)
		{
		}

	}
}
