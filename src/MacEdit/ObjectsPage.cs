using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	// TEMPORARY STUB: the ObjectsPage handlers stand empty here until its issue writes them
	public partial class MainForm : Form
	{
		private void NewPointItem_Click(object sender, EventArgs e)
		{
		}

		private void NewLineItem_Click(object sender, EventArgs e)
		{
		}

		private void NewCircleItem_Click(object sender, EventArgs e)
		{
		}

		private void DeleteObjectItem_Click(object sender, EventArgs e)
		{
		}

		private void CloneObjectItem_Click(object sender, EventArgs e)
		{
		}

		private void UpObjectBtn_Click(object sender, EventArgs e)
		{
		}

		private void DownObjectBtn_Click(object sender, EventArgs e)
		{
		}

		private void ObjectsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
		}

		private void ObjectsView_DoubleClick(object sender, EventArgs e)
		{
		}

		private void ObjectNameEd_Validating(object sender, CancelEventArgs e)
		{
		}

		private void ObjectNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void ObjectPlacementRBtn_Click(object sender, EventArgs e)
		{
		}

		private void ObjectEditing_Validating(object sender, CancelEventArgs e)
		{
		}

		private void ObjectEditing_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void ObjectEditing_ComboEnter(object sender, EventArgs e)
		{
		}

		private void ObjectsPage_Enter(object sender, EventArgs e)
		{
		}

		private void ObjectsPage_Leave(object sender, EventArgs e)
		{
		}

	}
}
