using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	// TEMPORARY STUB: the DrawPanel handlers stand empty here until its issue writes them
	public partial class MainForm : Form
	{
		private void DrawPan_Paint(object sender, PaintEventArgs e)
		{
		}

		private void DrawPan_SizeChanged(object sender, EventArgs e)
		{
		}

		private void DrawPan_MouseDown(object sender, MouseEventArgs e)
		{
		}

		private void DrawPan_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void DrawPan_MouseUp(object sender, MouseEventArgs e)
		{
		}

		private void DrawPan_MouseLeave(object sender, EventArgs e)
		{
		}

		private void DrawPan_MouseCaptureChanged(object sender, EventArgs e)
		{
		}

		private void DrawPan_MouseWheel(object sender, MouseEventArgs e)
		{
		}

		private void DrawPanPopupMenu_SelectElementClicked(object sender, EventArgs e)
		{
		}

		private void DrawPanPopupMenu_PasteAttribClicked(object sender, EventArgs e)
		{
		}

		private void DrawPanPopupMenu_FastSelectionClicked(object sender, EventArgs e)
		{
		}

	}
}
