using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	public partial class MainForm : Form
	{
		// an element is hit when it is at most this many pixels from the cursor
		private const int m_iHitPixels = 5;

		private void DrawPan_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.DrawImageUnscaled(m_MDC.m_MemBmap, 0, 0);
		}

		private void DrawPan_SizeChanged(object sender, EventArgs e)
		{
			if (m_MDC != null  &&  DrawPan.ClientSize.Width > 0  &&  DrawPan.ClientSize.Height > 0)
				m_MDC.Resize(DrawPan.ClientSize.Width, DrawPan.ClientSize.Height);
		}

		// lists into m_HitList the elements the page draws
		private void ListDrawnElements()
		{
			m_MacEval.ListElements(EElemType.AnyObject, m_HitList);
			m_HitList.RemoveAll(Elem => !Elem.m_bVisible && !Elem.m_bSelected);
		}

		// lists into m_HitList the drawn elements within a few pixels of the point
		private void ListHitElements(Point Pt)
		{
			PointF PhysPt = m_MDC.MDCCoord2Phys(Pt);

			ListDrawnElements();
			m_HitList.RemoveAll(Elem => m_MDC.PhysDimension2MDC(Elem.GetDistance(PhysPt)) > m_iHitPixels);
		}

		// the box being edited: the input box last entered, else the focused text box or combo
		private Control GetEditedBox()
		{
			if (m_LastFocusedBox != null)
				return m_LastFocusedBox;

			Control InBox = ActiveControl;

			while (InBox is ContainerControl)
				InBox = (InBox as ContainerControl).ActiveControl;

			return (InBox is TextBox || InBox is ComboBox) ? InBox : null;
		}

		// writes the text into the box and validates it as if typed: raises its Validating
		// (the form's Validate() does nothing under Mono)
		private void WriteIntoBox(Control InBox, string sText)
		{
			InBox.Text = sText;
			typeof(Control).GetMethod("OnValidating", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(InBox, new object[] { new CancelEventArgs() });
		}

		// writes the element's name into the box, Name.X and Name.Y into both boxes of a coordinate pair
		private void WriteElementIntoBox(Control InBox, CBaseElement Elem)
		{
			Control		SecondBox = GetSecondInputBox(InBox);

			if (SecondBox == null)
				WriteIntoBox(InBox, Elem.m_sName);
			else if (GetNextControl(InBox, true) == SecondBox)
			{
				WriteIntoBox(SecondBox, Elem.m_sName + ".Y");
				WriteIntoBox(InBox, Elem.m_sName + ".X");
			}
			else
			{
				WriteIntoBox(SecondBox, Elem.m_sName + ".X");
				WriteIntoBox(InBox, Elem.m_sName + ".Y");
			}
		}

		// selects the element as a click in its list would: the box being edited is left and validated first
		private void SelectDrawnElement(CBaseElement Elem)
		{
			if (HiddenBtn.Focus())
				SelectElement(Elem);
		}

		private void EndDrag()
		{
			m_bDragPreview = false;

			if (m_DragHintWin != null)
				m_DragHintWin.Hide();
		}

		private void DrawPan_MouseDown(object sender, MouseEventArgs e)
		{
			DrawPanToolTip.SetToolTip(DrawPan, "");

			if (e.Button == MouseButtons.Middle)
			{
				if (Environment.TickCount - m_iLastMiddleClick <= SystemInformation.DoubleClickTime)
				{
					// second middle click fits the drawing
					RectangleF	R = CBaseElement.m_EmptyRect;

					ListDrawnElements();
					foreach (CBaseElement Elem in m_HitList)
					{
						RectangleF	Ext = Elem.GetExtent();

						if (Ext.Width >= 0)
							R = (R.Width < 0) ? Ext : RectangleF.Union(R, Ext);
					}

					if (R.Width >= 0)
					{
						R.Inflate(R.Width/20, R.Height/20);
						m_MDC.FitRect(R);
					}
					m_iLastMiddleClick = Environment.TickCount - SystemInformation.DoubleClickTime - 1;
				}
				else
					m_iLastMiddleClick = Environment.TickCount;

				m_bDragPreview = true;
				m_iDragStartX = e.X;
				m_iDragStartY = e.Y;
				return;
			}

			ListHitElements(e.Location);
			if (m_HitList.Count == 0)
				return;

			Control			InBox = GetEditedBox();
			ToolStripItemCollection	Items = DrawPanPopupMenu.Items;

			Items.Clear();
			Items.Add(m_MenuItemSelect);
			DrawPanPopupMenu.Tag = InBox;

			if (e.Button == MouseButtons.Left  &&  m_HitList.Exists(Elem => (Elem.m_eFlags & EElemFlags.Highlighted) != 0))
			{
				// fast selection among the highlighted elements that fit the box
				m_HitList.RemoveAll(Elem => (Elem.m_eFlags & EElemFlags.Highlighted) == 0);

				if (m_HitList.Count == 1)
				{
					WriteElementIntoBox(InBox, m_HitList[0]);
					return;
				}

				foreach (CBaseElement Elem in m_HitList)
					Items.Add(Elem.GetDescription(), null, m_FastSelectionHandler).Tag = Elem;
			}
			else
			{
				foreach (CBaseElement Elem in m_HitList)
					Items.Add(Elem.GetDescription(), null, m_ElementSelectionHandler).Tag = Elem;

				if (e.Button == MouseButtons.Right  &&  InBox != null)
				{
					// attributes of the picked elements that fit the box
					EElemType	ePasteMask = CBaseElement.GetPasteMask((EFieldID)Convert.ToInt32(InBox.Tag));

					Items.Add(m_MenuItemBar);
					Items.Add(m_MenuItemPasteAttrib);

					foreach (CBaseElement Elem in m_HitList)
					{
						foreach (EFieldID eAttrib in Elem.GetAttribList())
						{
							SUnitDimension	Dim = Elem.GetAttribDimension(eAttrib);

							if (ePasteMask == EElemType.Attribute  ||
								((ePasteMask & EElemType.AttribDist) != 0  &&  Dim.Equal(MacEditConst.PredefUnitLength))  ||
								((ePasteMask & EElemType.AttribAng) != 0  &&  Dim.Equal(MacEditConst.PredefUnitAngle)))
								Items.Add(Elem.m_sName + "." + Elem.GetAttribName(eAttrib), null, m_ElementPasteAttribHandler);
						}
					}

					// no attribute fits: no paste part
					if (Items[Items.Count - 1] == m_MenuItemPasteAttrib)
					{
						Items.Remove(m_MenuItemPasteAttrib);
						Items.Remove(m_MenuItemBar);
					}
				}

				if (Items.Count == 2)
				{
					SelectDrawnElement(m_HitList[0]);
					return;
				}
			}

			DrawPanPopupMenu.Show(DrawPan, e.Location);
		}

		private void DrawPan_MouseMove(object sender, MouseEventArgs e)
		{
			if (m_bDragPreview)
			{
				// the drawing follows the cursor; the hint shows the new origin
				PointF	From = m_MDC.MDCCoord2Phys(new Point(m_iDragStartX, m_iDragStartY));
				PointF	To = m_MDC.MDCCoord2Phys(e.Location);

				m_iDragStartX = e.X;
				m_iDragStartY = e.Y;
				m_MDC.MoveOrigin(From.X - To.X, From.Y - To.Y);

				PointF	Orig = m_MDC.MDCCoord2Phys(new Point(DrawPan.ClientSize.Width/2, DrawPan.ClientSize.Height/2));

				if (m_DragHintWin == null)
					m_DragHintWin = new DragHintWindow();

				m_DragHintWin.ShowHint(DrawPan.PointToScreen(e.Location), String.Format("{0:0.##}; {1:0.##}", Orig.X, Orig.Y));
				return;
			}

			ListHitElements(e.Location);

			// no tooltip over the open menu
			string	sTip = DrawPanPopupMenu.Visible ? "" : String.Join("\n", m_HitList.ConvertAll(Elem => Elem.GetDescription()).ToArray());

			if (DrawPanToolTip.GetToolTip(DrawPan) != sTip)
			{
				DrawPanToolTip.Hide(DrawPan);
				DrawPanToolTip.SetToolTip(DrawPan, sTip);
			}
		}

		private void DrawPan_MouseUp(object sender, MouseEventArgs e)
		{
			EndDrag();
		}

		private void DrawPan_MouseLeave(object sender, EventArgs e)
		{
			DrawPanToolTip.SetToolTip(DrawPan, "");
			EndDrag();
		}

		private void DrawPan_MouseCaptureChanged(object sender, EventArgs e)
		{
			DrawPan_MouseLeave(sender, e);
		}

		private void DrawPan_MouseWheel(object sender, MouseEventArgs e)
		{
			m_MDC.SetScale((e.Delta > 0) ? m_MDC.m_dScale*1.25 : m_MDC.m_dScale/1.25);
		}

		private void DrawPanPopupMenu_SelectElementClicked(object sender, EventArgs e)
		{
			SelectDrawnElement((sender as ToolStripItem).Tag as CBaseElement);
		}

		private void DrawPanPopupMenu_PasteAttribClicked(object sender, EventArgs e)
		{
			WriteIntoBox(DrawPanPopupMenu.Tag as Control, (sender as ToolStripItem).Text);
		}

		private void DrawPanPopupMenu_FastSelectionClicked(object sender, EventArgs e)
		{
			WriteElementIntoBox(DrawPanPopupMenu.Tag as Control, (sender as ToolStripItem).Tag as CBaseElement);
		}
	}
}
