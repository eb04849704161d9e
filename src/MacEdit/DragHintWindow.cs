/*
 * Shows a short text in a borderless, topmost window that never takes focus; ShowHint fills its
 * one label, then moves, sizes and shows the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MacEdit
{
	// small borderless window beside the cursor showing the hint of a drag
	public class DragHintWindow : Form
	{
		private Label	m_HintLab;

		public DragHintWindow()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			TopMost = true;
			BackColor = SystemColors.Info;

			m_HintLab = new Label();
			m_HintLab.AutoSize = true;
			m_HintLab.Location = new Point(2, 2);
			Controls.Add(m_HintLab);
		}

		protected override bool ShowWithoutActivation
		{
			get { return true; }
		}

		public void ShowHint(Point ScreenPt, string sHint)
		{
			m_HintLab.Text = sHint;
			// The window sits 16 pixels right of and below the point. The label is at (2, 2), so
			// adding 4 leaves a 2-pixel margin on every side.
			Bounds = new Rectangle(ScreenPt.X + 16, ScreenPt.Y + 16, m_HintLab.PreferredWidth + 4, m_HintLab.PreferredHeight + 4);

			if (!Visible)
				Show();
		}
	}
}
