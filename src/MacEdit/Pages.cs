/*
 * Event handlers and helpers of the main form for the General, Parameters and Expressions pages,
 * plus the selection, validation, save and burn-output logic shared by the other pages. Every edit
 * of a parameter or expression follows one pattern: create a CDependencyWatcher for the element
 * before changing it, apply the change, call WatchChange, repaint the rows named in its update
 * list, and mark the macro modified. The order list mixes real segments, resolved by name, with
 * virtual ones, resolved by position through the virtual index helpers. Save paths first pull in
 * General page edits and run the compensation check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using System.IO;

using MacroEvaluator;

namespace MacEdit
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Writes, in SegOrderView order, every evaluated segment through SaveWRykRys into a new
		/// binary file, overwriting any existing one.
		/// </summary>
		private void SaveBurnPath(string sFile)
		{
			CSegment			Seg;
			FileStream			fs = new FileStream(sFile, FileMode.Create);
			BinaryWriter		bw = new BinaryWriter(fs);

			// Rebuilds m_VirtSegs so that GetVirtualIndex maps order rows onto the current virtual
			// segments.
			m_MacEval.UpdateVirtualSegments();

			foreach (ListViewItem LVI in SegOrderView.Items)
			{

				// Each order row's Tag holds an ESegmentOrderType value: virtual rows resolve by
				// their position, real rows by their segment name.
				if (Convert.ToInt32(LVI.Tag) == (int)ESegmentOrderType.Virtual)
					Seg = m_MacEval.m_VirtSegs[GetVirtualIndex(LVI.Index)];
				else
					Seg = m_MacEval.GetSegment(LVI.Text);

				// Segments that are missing or not evaluated are skipped without notice.
				if (Seg != null	&& Seg.m_eEvalStatus == EEvaluationStatus.Evaluated)
					Seg.SaveWRykRys(bw);
			}

			bw.Close();
			fs.Close();
		}

		/// <summary>
		/// Returns true when the real rows of SegOrderView, with virtual rows skipped, list exactly
		/// the SegmentsView names in the same order. It walks two indexes: i over segments and j
		/// over order rows.
		/// </summary>
		private bool IsSegmentOrderingSynchronized()
		{
			int		i;
			int		j = 0;

			for (i = 0; i < SegmentsView.Items.Count; i++)
			{
				while (j < SegOrderView.Items.Count  && Convert.ToInt32(SegOrderView.Items[j].Tag) == (int)ESegmentOrderType.Virtual)
					j++;

				// There are more segments than real order rows.
				if (j >= SegOrderView.Items.Count)
					return false;

				if (SegmentsView.Items[i].Text != SegOrderView.Items[j].Text)
					return false;

				j++;
			}

			// no real segment may follow the last one listed
			while (j < SegOrderView.Items.Count  && Convert.ToInt32(SegOrderView.Items[j].Tag) == (int)ESegmentOrderType.Virtual)
				j++;

			// Example: segments A, B with order rows A, virtual, B give true; order rows B, A fail
			// at the first comparison.
			return j >= SegOrderView.Items.Count;
		}

		/// <summary>
		/// Clears the selection flags that drive drawing, then sets them again from the list
		/// belonging to the given page. Virtual segments are made visible only on the segment order
		/// page.
		/// </summary>
		private void UpdateSelectionForPage(EPage ePage)
		{
			CBaseElement		Elem = null;

			// Only the elements of object rows that are currently selected are reset here.
			foreach (ListViewItem LVI in ObjectsView.SelectedItems)
				(LVI.Tag as CBaseElement).m_bSelected = false;

			foreach (ListViewItem LVI in SegmentsView.Items)
				(LVI.Tag as CBaseElement).m_bSelected = false;

			foreach (CSegment Seg in m_MacEval.m_VirtSegs)
			{
				Seg.m_bVisible = false;
				Seg.m_bSelected = false;
			}

			switch (ePage)
			{
			case EPage.Objects:
				foreach (ListViewItem LVI in ObjectsView.SelectedItems)
					(LVI.Tag as CBaseElement).m_bSelected = true;

				break;

			case EPage.Segments:
				foreach (ListViewItem LVI in SegmentsView.SelectedItems)
					(LVI.Tag as CBaseElement).m_bSelected = true;

				break;

			// Real rows are found by name and virtual rows by position; a real name with no
			// segment is simply skipped.
			case EPage.SegOrder:
				foreach (CSegment Seg in m_MacEval.m_VirtSegs)
					Seg.m_bVisible = true;

				foreach (ListViewItem LVI in SegOrderView.SelectedItems)
				{
					if (Convert.ToInt32(LVI.Tag) == (int)(ESegmentOrderType.Real))
						Elem = m_MacEval.GetSegment(LVI.Text);
					else
						Elem = m_MacEval.m_VirtSegs[GetVirtualIndex(LVI.Index)];

					if (Elem != null)
						Elem.m_bSelected = true;
				}
				break;
			}
		}

		/// <summary>
		/// Shows one message box per error kind and selects the text of the offending box so it can
		/// be retyped. OK and any other result show nothing.
		/// </summary>
		private void ValidationError(EValidationResult Err, TextBox SrcEd)
		{
			switch (Err)
			{
			case EValidationResult.InvalidSyntax:
				MessageBox.Show(MacEditConst.GetString("_ErrInvalidElementNameMsg"),
								MacEditConst.GetString("_ErrInvalidElementName"),
								MessageBoxButtons.OK, MessageBoxIcon.Hand);

				if (SrcEd != null)
					SrcEd.SelectAll();

				break;

			case EValidationResult.DuplicitName:
				MessageBox.Show(MacEditConst.GetString("_ErrDuplicitElementNameMsg"),
								MacEditConst.GetString("_ErrDuplicitElementName"),
								MessageBoxButtons.OK, MessageBoxIcon.Hand);

				if (SrcEd != null)
					SrcEd.SelectAll();

				break;
			}
		}

		/// <summary>
		/// Reuses the TextBox overload without a box, then selects the combo's own text.
		/// </summary>
		private void ValidationError(EValidationResult Err, ComboBox SrcEd)
		{
			ValidationError(Err, null as TextBox);

			if (SrcEd != null)
				SrcEd.SelectAll();
		}

		/// <summary>
		/// A true result means the user cancelled the save prompt, so closing is refused. Otherwise
		/// the burn-play thread is stopped first.
		/// </summary>
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (CheckMacroModifications(MacEditConst.GetString("_ExitApplicationMsg")))
			{
				e.Cancel = true;
				return;
			}
			StopPlayBurnThread();
		}

		/// <summary>
		/// Walks the real order rows after refreshing virtual segments and stops at the first one
		/// that is missing, not evaluated, or a flame segment without compensation. For each
		/// problem it asks Yes/No. Yes ends all further checking and returns true, so saving goes
		/// ahead. No shows the offending item and returns false.
		/// </summary>
		private bool CheckCompensation()
		{
			CSegment Seg;

			m_MacEval.UpdateVirtualSegments();

			foreach (ListViewItem LVI in SegOrderView.Items)
			{
				if (Convert.ToInt32(LVI.Tag) != (int)ESegmentOrderType.Virtual)
				{
					Seg = m_MacEval.GetSegment(LVI.Text);
					// An order row whose name no longer matches any segment.
					if (Seg == null)
					{
						if (MessageBox.Show(MacEditConst.GetString("_ErrSegmentEvaluationMsg"),
											MacEditConst.GetString("_ErrSegmentEvaluation"),
											MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
							break;

						// No was chosen: the order page is shown with the row selected, and the
						// check fails.
						MainTabCtrl.SelectTab(OrderPage);
						SegOrderView.SelectedItems.Clear();
						LVI.Selected = true;
						return false;
					}

					if (Seg.m_eEvalStatus != EEvaluationStatus.Evaluated)
					{
						if (MessageBox.Show(MacEditConst.GetString("_ErrSegmentEvaluationMsg"),
											MacEditConst.GetString("_ErrSegmentEvaluation"),
											MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
							break;

						SelectElement(Seg);
						return false;
					}

					// A flame segment with compensation set to neither left nor right.
					if (Seg.m_eCompensation == ECompensation.None  &&  Seg.m_bFlame)
					{
						if (MessageBox.Show(MacEditConst.GetString("_WarnCompensationMsg"),
											MacEditConst.GetString("_WarnCompensation"),
											MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
							break;

						SelectElement(Seg);
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Both lists are cleared and refilled from L in its order. Elements of any type not listed
		/// in the switch go into neither list.
		/// </summary>
		private void SplitElements(List<CBaseElement> L, ref List<CBaseElement> ObjList, ref List<CBaseElement> SegList)
		{
            ObjList.Clear();
            SegList.Clear();

			foreach (CBaseElement Elem in L)
            {
                switch (Elem.m_eType)
				{
				case EElemType.RefPoint:
				case EElemType.Line:
				case EElemType.Circle:
				case EElemType.GraphicObject:
                    ObjList.Add(Elem);
                    break;

                case EElemType.Segment:
                    SegList.Add(Elem);
                    break;
                }
            }
        }

		/// <summary>
		/// Switches to the page that lists the element and selects its row there. Objects are
		/// matched by name, ignoring case, and the first match wins.
		/// </summary>
		private void SelectElement(CBaseElement SelElem)
		{
			// Null clears the selection only in the list of the current tab.
			if (SelElem == null)
			{
				if (MainTabCtrl.SelectedTab == ObjectsPage)
					ObjectsView.SelectedItems.Clear();

				if (MainTabCtrl.SelectedTab == SegmentsPage)
					SegmentsView.SelectedItems.Clear();

				if (MainTabCtrl.SelectedTab == OrderPage)
					SegOrderView.SelectedItems.Clear();
			}
			else
			{
				switch (SelElem.m_eType)
				{
				case EElemType.RefPoint:
				case EElemType.Line:
				case EElemType.Circle:
					if (MainTabCtrl.SelectedTab != ObjectsPage)
						MainTabCtrl.SelectTab(ObjectsPage);

					ObjectsView.SelectedItems.Clear();

					// zNajdi pozici v poli objektu
					foreach (ListViewItem LVI in ObjectsView.Items)
					{
						if (String.Compare(LVI.Text, SelElem.m_sName, true) == 0)
						{
							LVI.Selected = true;
							LVI.EnsureVisible();
							break;
						}
					}
				break;

				case EElemType.Segment:
					if (((CSegment)SelElem).m_eSegType == ESegmentType.Virtual)
					{
						if (MainTabCtrl.SelectedTab != OrderPage)
							MainTabCtrl.SelectTab(OrderPage);

						SegOrderView.SelectedItems.Clear();

						// Finds the virtual segment by reference. GetVirtualItemIndex maps that
						// index to its row in SegOrderView, and a negative result leaves nothing
						// selected.
						int idx = -1;
						for (int i = 0; i < m_MacEval.m_VirtSegs.Count; i++)
						{
							if (m_MacEval.m_VirtSegs[i] == SelElem)
							{
								idx = i;
								break;
							}
						}

						int displayIndex = GetVirtualItemIndex(idx);
						if (displayIndex >= 0)
						{
							SegOrderView.Items[displayIndex].Selected = true;
							SegOrderView.Items[displayIndex].EnsureVisible();
						}
					}
					else
					{
						// On the order page, a real segment is selected in place and the tab is
						// kept. If it is not found there, or another page is showing, the Segments
						// page is used.
						if (MainTabCtrl.SelectedTab == OrderPage)
						{
							foreach (ListViewItem LVI in SegOrderView.Items)
							{
								if (String.Compare(LVI.Text, SelElem.m_sName, true) == 0)
								{
								SegOrderView.SelectedItems.Clear();
								LVI.Selected = true;
								LVI.EnsureVisible();
								return;
								}
							}
						}
						if (MainTabCtrl.SelectedTab != SegmentsPage)
							MainTabCtrl.SelectTab(SegmentsPage);

						SegmentsView.SelectedItems.Clear();

						// Find position within array of segments
						foreach (ListViewItem LVI in SegmentsView.Items)
						{
							if (String.Compare(LVI.Text, SelElem.m_sName, true) == 0)
							{
							LVI.Selected = true;
							LVI.EnsureVisible();
							break;
							}
						}
					}
				break;
				}
			}
		}

		/// <summary>
		/// Copies the chosen item into the combo text and writes it through WriteIntoBox right
		/// away, without waiting for validation.
		/// </summary>
		private void Editing_ComboSelect(object sender, EventArgs e)
		{
			ComboBox	InBox  = sender as ComboBox;

			InBox.Text = Convert.ToString(InBox.SelectedItem);
			WriteIntoBox(InBox, InBox.Text);	// Validate() does nothing under Mono
		}

		/// <summary>
		/// Marks the entered box, and its paired coordinate box, light green. It then flags as
		/// highlighted every element that the field's fast selection mask accepts and redraws.
		/// </summary>
		private void Editing_EnterInputBox(object sender, EventArgs e)
		{
			Control		InBox     = sender as Control;
			// The control's Tag holds the numeric EFieldID of the field it edits.
			EFieldID	eFieldID  = (EFieldID)Convert.ToInt32((sender as Control).Tag);

			EElemType	FastSelMask = CBaseElement.GetFastSelectionMask(eFieldID);
			Control		SecondBox;

			SecondBox = GetSecondInputBox(InBox);

			m_LastFocusedBox = InBox;
			InBox.BackColor = Color.FromArgb(192,255,192);

			if (SecondBox != null)
				SecondBox.BackColor = InBox.BackColor;

			// Refills m_HitList with the elements that this field can refer to.
			m_MacEval.ListElements(FastSelMask, m_HitList);

			foreach (CBaseElement Elem in m_HitList)
				Elem.m_eFlags |= EElemFlags.Highlighted;

			// UseLastFlags redraws with the page's previous drawing flags, so only the
			// highlighting changes.
			m_MDC.Draw(EDrawingFlags.UseLastFlags);
		}

		// A name combo entered: highlights the elements of its field and lists their names
		private void Editing_EnterNameCombo(object sender, EventArgs e)
		{
			ComboBox	InBox = sender as ComboBox;
			string		sText = InBox.Text;

			// Fills m_HitList first, so the items added below are exactly the highlighted
			// elements.
			Editing_EnterInputBox(sender, e);

			InBox.Items.Clear();
			foreach (CBaseElement Elem in m_HitList)
				InBox.Items.Add(Elem.m_sName);

			// Puts back the typed text, which clearing and refilling the items may change.
			InBox.Text = sText;
		}

		/// <summary>
		/// Undoes the effect of Editing_EnterInputBox: restores the default background of the box
		/// and its pair, drops the highlight and redraws.
		/// </summary>
		private void Editing_LeaveInputBox(object sender, EventArgs e)
		{
			Control		InBox     = sender as Control;
			EFieldID	eFieldID  = (EFieldID)Convert.ToInt32((sender as Control).Tag);
			Control		SecondBox;

			SecondBox = GetSecondInputBox(InBox);

			m_LastFocusedBox = null;
			InBox.BackColor = Color.FromName("Window");

			if (SecondBox != null)
				SecondBox.BackColor = InBox.BackColor;

			// Clears the flag on all definition elements rather than on the last hit list, so no
			// element stays highlighted.
			m_MacEval.ListElements(EElemType.AllDefinition, m_HitList);

			foreach (CBaseElement Elem in m_HitList)
				Elem.m_eFlags &= ~EElemFlags.Highlighted;

			m_MDC.Draw(EDrawingFlags.UseLastFlags);
		}

		/// <summary>
		/// Returns the other box of a coordinate pair. An X field pairs with the next control in
		/// tab order and a Y field with the previous one, so the designer tab order must keep each
		/// pair adjacent. Any other field returns null.
		/// </summary>
		private Control GetSecondInputBox(Control InBox)
		{
			EFieldID	eFieldID = (EFieldID)Convert.ToInt32(InBox.Tag);

			switch (eFieldID)
			{
			case EFieldID.RefPtXPos:
			case EFieldID.LineXPos:
			case EFieldID.LineX2Pos:
			case EFieldID.CircleCenterX:
				return GetNextControl(InBox, true);

			case EFieldID.RefPtYPos:
			case EFieldID.LineYPos:
			case EFieldID.LineY2Pos:
			case EFieldID.CircleCenterY:
				return GetNextControl(InBox, false);
			}
			return null;
		}

		/// <summary>
		/// Sends each list view handler a deselection event with a null item, so every page's
		/// editors are cleared; the handlers must not touch e.Item when IsSelected is false.
		/// </summary>
		private void ResetGUI()
		{
			ListViewItemSelectionChangedEventArgs e;

			e = new ListViewItemSelectionChangedEventArgs(null, -1, false);
			ParamsView_ItemSelectionChanged(this, e);
			VarsView_ItemSelectionChanged(this, e);
			ObjectsView_ItemSelectionChanged(this, e);
			SegmentsView_ItemSelectionChanged(this, e);
			SegOrderView_ItemSelectionChanged(this, e);
		}

		/// <summary>
		/// Returns true when the caller should abort because the user pressed Cancel. It returns
		/// false when the macro is unmodified or the user declines to save.
		/// </summary>
		private bool CheckMacroModifications(string sMsg)
		{
			// After a Yes, the question repeats for as long as the save attempt leaves the macro
			// marked modified.
			while (m_MacEval.m_bModified)
			{
				DialogResult Res = MessageBox.Show(sMsg + ",\r\n" +
												   MacEditConst.GetString("_WarnMacroModifiedMsg"),
												   MacEditConst.GetString("_WarnMacroModified"),
												   MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);

				switch (Res)
				{
				case DialogResult.Yes:
					SaveMenuItem_Click(null, null);
					break;	// saved, or asked again

				case DialogResult.No:
					return false;

				default:
					return true;
				}
			}

			// Not modified
			return false;
		}

		/// <summary>
		/// The General page shows the preview image panel in place of the drawing.
		/// </summary>
		private void GeneralPage_Enter(object sender, EventArgs e)
		{
			DrawPan.Visible    = false;
			PreviewPan.Visible = true;
			UpdateSelectionForPage(EPage.General);
		}

		private void GeneralPage_Leave(object sender, EventArgs e)
		{
			PreviewPan.Visible = false;
			DrawPan.Visible    = true;
		}

		/// <summary>
		/// Fills the General page from the evaluator. It rebuilds the preview image from the stored
		/// stream, and disposes the image it replaces only after the new one is assigned.
		/// </summary>
		private void UpdateGeneralPageGUI()
		{
			MacroNameEd.Text   = m_MacEval.m_sMacroName;
			DescriptionEd.Text = m_MacEval.m_sDescription;

			Image OldImg = PreviewPan.BackgroundImage;
			if (m_MacEval.m_PreviewImgStream != null)
			{
				// The stream may have been read or written before, so it is rewound before
				// decoding.
				m_MacEval.m_PreviewImgStream.Seek(0, SeekOrigin.Begin);
				PreviewPan.BackgroundImage = Image.FromStream(m_MacEval.m_PreviewImgStream);
			}
			else
				PreviewPan.BackgroundImage = null;
			if (OldImg != null)
				OldImg.Dispose();
		}

		/// <summary>
		/// Copies the macro name and description back to the evaluator. The comparison is
		/// case-sensitive, and the macro is marked modified only when a value actually changed.
		/// </summary>
		private void UpdateFromGeneralPageGUI()
		{
			if (String.Compare(m_MacEval.m_sMacroName, MacroNameEd.Text, false) != 0)
			{
				m_MacEval.m_sMacroName = MacroNameEd.Text;
				m_MacEval.SetMacroModified();
			}

			if (String.Compare(m_MacEval.m_sDescription, DescriptionEd.Text, false) != 0)
			{
				m_MacEval.m_sDescription = DescriptionEd.Text;
				m_MacEval.SetMacroModified();
			}
		}

		private void NewMenuItem_Click(object sender, EventArgs e)
		{
			// Pulls in pending General page edits first, so they count in the modification check.
			UpdateFromGeneralPageGUI();
			if (CheckMacroModifications(MacEditConst.GetString("_NewMacroMsg")))
				return;

			m_MacEval.Clear();
			UpdateGeneralPageGUI();
			ResetGUI();
		}

		/// <summary>
		/// Load, like New, resets every page's editors after replacing the model.
		/// </summary>
		private void LoadMenuItem_Click(object sender, EventArgs e)
		{
			UpdateFromGeneralPageGUI();
			if (CheckMacroModifications(MacEditConst.GetString("_LoadMacroMsg")))
				return;

			if (OpenMacroDlg.ShowDialog() == DialogResult.OK)
			{
				m_MacEval.Load(OpenMacroDlg.FileName, m_MDC);
				m_MacEval.m_sFileName = OpenMacroDlg.FileName;
				UpdateGeneralPageGUI();
				ResetGUI();
			}
		}

		/// <summary>
		/// Without a file name this falls through to Save As, which runs its own compensation
		/// check.
		/// </summary>
		private void SaveMenuItem_Click(object sender, EventArgs e)
		{
			UpdateFromGeneralPageGUI();
			if (m_MacEval.m_sFileName == "")
			{
				SaveAsMenuItem_Click(sender, e);
				return;
			}

			// The compensation check can cancel the save.
			if (!CheckCompensation())
				return;

			m_MacEval.Save(m_MacEval.m_sFileName, m_MDC);
		}

		private void SaveAsMenuItem_Click(object sender, EventArgs e)
		{
			UpdateFromGeneralPageGUI();
			if (!CheckCompensation())
				return;

			if (m_MacEval.m_sFileName == "")
				SaveMacroDlg.FileName = "Untitled.wrm";
			else
				SaveMacroDlg.FileName = m_MacEval.m_sFileName;

			if (SaveMacroDlg.ShowDialog() == DialogResult.OK)
			{
				m_MacEval.m_sFileName = SaveMacroDlg.FileName;
				m_MacEval.Save(m_MacEval.m_sFileName, m_MDC);
			}
		}

		private void MacroNameEd_Validating(object sender, CancelEventArgs e)
		{
			UpdateFromGeneralPageGUI();
		}

		/// <summary>
		/// Loads the chosen image into the preview. The image is kept in the macro as a PNG in a
		/// memory stream, so it no longer depends on the source file. A load failure shows the
		/// exception message and leaves the macro unchanged.
		/// </summary>
		private void LoadPreviewImgBtn_Click(object sender, EventArgs e)
		{
			if (OpenImgDlg.ShowDialog() == DialogResult.OK)
			{
				try
				{
					Image OldImg = PreviewPan.BackgroundImage;
					PreviewPan.BackgroundImage  = Image.FromFile(OpenImgDlg.FileName);
					if (OldImg != null)
						OldImg.Dispose();	// releases the file of the image it replaces
					m_MacEval.m_PreviewImgStream = new MemoryStream();
					PreviewPan.BackgroundImage.Save(m_MacEval.m_PreviewImgStream, System.Drawing.Imaging.ImageFormat.Png);
					m_MacEval.SetMacroModified();
				}
				catch(Exception ex)
				{
					MessageBox.Show(MacEditConst.GetString("_ErrImgImportMsg") + ex.Message,
									MacEditConst.GetString("_ErrImgImport"),
									MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
		}

		/// <summary>
		/// Marks the macro modified even when there was no image to clear.
		/// </summary>
		private void ClearPreviewImgBtn_Click(object sender, EventArgs e)
		{
			m_MacEval.SetMacroModified();
			if (PreviewPan.BackgroundImage != null)
				PreviewPan.BackgroundImage.Dispose();
			PreviewPan.BackgroundImage   = null;
			m_MacEval.m_PreviewImgStream = null;
		}

		/// <summary>
		/// Repaints one parameter row from its Tag. The row needs the two subitems that
		/// AddParamBtn_Click creates, and its style follows the parameter's evaluation status.
		/// </summary>
		private void UpdateParamsViewItem(ListViewItem LVI)
		{
			CParameter		Param = LVI.Tag as CParameter;

			LVI.Text = Param.m_sName;
			LVI.SubItems[1].Text = Param.m_sDefVal.m_sExpr;
			LVI.SubItems[2].Text = CParameter.GetUnitShortCut(Param.m_eUnit);

			if (Param.m_eEvalStatus == EEvaluationStatus.Evaluated)
			{
				LVI.Font = m_fntValidItem;
				LVI.ForeColor = m_clrValidItem;
			}
			else
			{
				LVI.Font = m_fntInvalidItem;
				LVI.ForeColor = m_clrInvalidItem;
			}
		}

		/// <summary>
		/// Rows are matched to the update list by parameter name.
		/// </summary>
		private void UpdateAffectedParamsViewItems(CDependencyStack UpdateList)
		{
			CParameter		Param;

			foreach (ListViewItem LVI in ParamsView.Items)
			{
				Param = LVI.Tag as CParameter;

				if (UpdateList.Contains(Param.m_sName))
					UpdateParamsViewItem(LVI);
			}
		}

		/// <summary>
		/// The unit enum is taken directly from the combo index, so the combo items must follow
		/// EUnitType order. The watcher is created before the unit changes.
		/// </summary>
		private void ParamUnitSelected(object sender, EventArgs e)
		{
			if (ParamsView.SelectedItems.Count > 0)
			{
				CParameter		Param = ParamsView.SelectedItems[0].Tag as CParameter;

				if (Param.m_eUnit != (EUnitType)ParamUnitsCombo.SelectedIndex)
				{
					CDependencyWatcher	DependWatch = new CDependencyWatcher(Param);

					Param.m_eUnit = (EUnitType)ParamUnitsCombo.SelectedIndex;

					DependWatch.WatchChange(Param, m_MacEval, m_MDC);
					UpdateAffectedParamsViewItems(DependWatch.m_UpdateList);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// Fills the editors from the selected parameter; a deselection empties them, and a unit
		/// index of -1 clears the combo.
		/// </summary>
		private void ParamsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			if (e.IsSelected)
			{
				CParameter	Param = e.Item.Tag as CParameter;

				ParamNameEd.Text = Param.m_sName;
				ParamDefValEd.Text = Param.m_sDefVal.m_sExpr;
				ParamUnitsCombo.SelectedIndex = (int)Param.m_eUnit;
			}
			else
			{
				ParamNameEd.Text = "";
				ParamDefValEd.Text = "";
				ParamUnitsCombo.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// First validates any pending name edit. When a parameter is selected, its values are on
		/// show, so the new parameter gets a generated name, an empty expression and millimetres.
		/// Otherwise the editor contents are used, and a generated name fills in when the name box
		/// is empty.
		/// </summary>
		private void AddParamBtn_Click(object sender, EventArgs e)
		{
			ListViewItem			LVI;
			CancelEventArgs			CE = new CancelEventArgs();
			string					sNewName;

			// Kontrola starych dat
			ParamNameEd_Validating(ParamNameEd, CE);

			if (CE.Cancel)
			{
				ParamNameEd.Focus();
				return;
			}

			CDependencyWatcher		DependWatch = new CDependencyWatcher(null);
			CParameter				NewParam = new CParameter();

			if (ParamsView.SelectedItems.Count > 0)
			{
				sNewName = GenParamName();

				NewParam.m_sName = sNewName;
				NewParam.m_sDefVal = new CExpression("");
				NewParam.m_eUnit = EUnitType.Milimeters;
			}
			else
			{
				if (ParamNameEd.TextLength == 0)
					sNewName = GenParamName();
				else
					sNewName = ParamNameEd.Text;

				NewParam.m_sName = sNewName;
				NewParam.m_sDefVal = new CExpression(ParamDefValEd.Text);
				NewParam.m_eUnit = (EUnitType)ParamUnitsCombo.SelectedIndex;

				// Falls back to millimetres when the combo yields Unknown.
				if (NewParam.m_eUnit == EUnitType.Unknown)
					NewParam.m_eUnit = EUnitType.Milimeters;
			}

			// The two empty subitems are the default value and unit cells that
			// UpdateParamsViewItem later writes.
			LVI = ParamsView.Items.Add(sNewName);
			LVI.SubItems.Add("");
			LVI.SubItems.Add("");
			LVI.Tag = NewParam;

			// The watcher was created with null, meaning nothing existed before, so WatchChange
			// evaluates the new parameter and whatever now resolves to it.
			DependWatch.WatchChange(NewParam, m_MacEval, m_MDC);
			UpdateAffectedParamsViewItems(DependWatch.m_UpdateList);

			m_MacEval.SetMacroModified();

			// Selecting the new row fires ItemSelectionChanged, which loads it into the editors.
			ParamsView.SelectedItems.Clear();
			LVI.Selected = true;
			ParamsView.FocusedItem = LVI;
		}

		/// <summary>
		/// The watcher is created before the row is removed, so the deleted parameter's dependents
		/// can still be found; WatchChange with null then re-evaluates them without it.
		/// </summary>
		private void DeleteParamBtn_Click(object sender, EventArgs e)
		{
			if (ParamsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ParamsView.SelectedIndices[0];
				ListViewItem	LVI = ParamsView.Items[iSelIdx];

				CDependencyWatcher	DependWatch = new CDependencyWatcher(LVI.Tag as CParameter);

				LVI.Remove();

				// Vyber dalsi polozku
				if (iSelIdx >= ParamsView.Items.Count)
					iSelIdx--;

				// Example: deleting row 2 of 3 leaves 2 rows, so row 1 gets selected. Deleting the
				// only row gives -1 and selects nothing.
				if (iSelIdx >= 0)
				{
					ParamsView.Items[iSelIdx].Selected = true;
					ParamsView.Items[iSelIdx].Focused = true;
				}

				DependWatch.WatchChange(null, m_MacEval, m_MDC);

				UpdateAffectedParamsViewItems(DependWatch.m_UpdateList);

				m_MacEval.SetMacroModified();
			}
		}

		/// <summary>
		/// Moves the selected row up by removing it and reinserting it one place higher. Order
		/// changes count as modifications.
		/// </summary>
		private void UpParamBtn_Click(object sender, EventArgs e)
		{
			if (ParamsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ParamsView.SelectedIndices[0];

				if (iSelIdx > 0)
				{
					ListViewItem	LVI = ParamsView.Items[iSelIdx];

					ParamsView.Items[iSelIdx].Remove();

					ParamsView.Items.Insert(iSelIdx - 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// The mirror of UpParamBtn_Click, moving the row down; the last row stays put.
		/// </summary>
		private void DownParamBtn_Click(object sender, EventArgs e)
		{
			if (ParamsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ParamsView.SelectedIndices[0];

				if (iSelIdx < ParamsView.Items.Count - 1)
				{
					ListViewItem	LVI = ParamsView.Items[iSelIdx];

					ParamsView.Items[iSelIdx].Remove();

					ParamsView.Items.Insert(iSelIdx + 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// Recalculates the whole macro before repainting every row, so status styles reflect edits
		/// made on other pages.
		/// </summary>
		private void ParametersPage_Enter(object sender, EventArgs e)
		{
			UpdateSelectionForPage(EPage.Parameters);

			m_MacEval.RecalculateAll();
			foreach (ListViewItem LVI in ParamsView.Items)
				UpdateParamsViewItem(LVI);

			m_MDC.Draw(EDrawingFlags.PageParameters);
		}

		/// <summary>
		/// Checks run in order and a later failure overrides an earlier one: syntax, an empty name
		/// while a row is selected, then uniqueness. A valid changed name renames the selected
		/// parameter through a dependency watcher.
		/// </summary>
		private void ParamNameEd_Validating(object sender, CancelEventArgs e)
		{
			EValidationResult Res = EValidationResult.OK;

			if (!MacEditConst.CheckNameSyntax(ParamNameEd.Text))
				Res = EValidationResult.InvalidSyntax;

			if (ParamsView.SelectedItems.Count > 0  &&  ParamNameEd.TextLength == 0)
				Res = EValidationResult.InvalidSyntax;

			if (ParamsView.SelectedItems.Count > 0)
			{
				// The selected row is excluded from the check, so keeping a parameter's own name
				// is not a duplicate.
				if (!m_MacEval.CheckNameUniquity(ParamNameEd.Text, ParamsView.SelectedItems[0]))
					Res = EValidationResult.DuplicitName;
			}
			else
			{
				if (!m_MacEval.CheckNameUniquity(ParamNameEd.Text, null))
					Res = EValidationResult.DuplicitName;
			}

			if (Res == EValidationResult.OK)
			{
				if (ParamsView.SelectedItems.Count > 0)
				{
					CParameter	Param = ParamsView.SelectedItems[0].Tag as CParameter;

					// The case-sensitive comparison means a rename that only changes letter case
					// is applied too.
					if (String.Compare(Param.m_sName, ParamNameEd.Text, false) != 0)
					{
						CDependencyWatcher	DependWatch = new CDependencyWatcher(Param);

						Param.m_sName = ParamNameEd.Text;

						DependWatch.WatchChange(Param, m_MacEval, m_MDC);
						UpdateAffectedParamsViewItems(DependWatch.m_UpdateList);

						m_MacEval.SetMacroModified();
					}
				}
			}
			else
				ValidationError(Res, ParamNameEd);

			// Cancelling keeps the focus in the name box until the name is valid.
			e.Cancel = (Res != EValidationResult.OK);
		}

		/// <summary>
		/// Enter (13) runs validation immediately; Escape (27) undoes the last edit in the box.
		/// </summary>
		private void ParamNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ParamNameEd_Validating(ParamNameEd, CE);
				break;

			case (char)27:
				ParamNameEd.Undo();
				break;
			}
		}

		/// <summary>
		/// Replaces the selected parameter's default expression with a new CExpression when the
		/// text has changed, then refreshes the dependents the watcher reports.
		/// </summary>
		private void ParamDefValEd_Validating(object sender, CancelEventArgs e)
		{
			bool		bOK = true;

			if (bOK)
			{
				if (ParamsView.SelectedItems.Count > 0)
				{
					CParameter	Param = ParamsView.SelectedItems[0].Tag as CParameter;

					if (Param.m_sDefVal.m_sExpr != ParamDefValEd.Text)
					{
						CDependencyWatcher	DependWatch = new CDependencyWatcher(Param);

						Param.m_sDefVal = new CExpression(ParamDefValEd.Text);
						DependWatch.WatchChange(Param, m_MacEval, m_MDC);

						UpdateAffectedParamsViewItems(DependWatch.m_UpdateList);
						m_MacEval.SetMacroModified();
					}
				}
			}
			else
				ParamDefValEd.SelectAll();

			e.Cancel = !bOK;
		}

		/// <summary>
		/// Enter applies the default value, Escape undoes the last edit.
		/// </summary>
		private void ParamDefValEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ParamDefValEd_Validating(ParamNameEd, CE);
				break;

			case (char)27:
				ParamDefValEd.Undo();
				break;
			}
		}

		/// <summary>
		/// Repaints one expression row from its Tag; the style follows the evaluation status.
		/// </summary>
		private void UpdateVarsViewItem(ListViewItem LVI)
		{
			CExpression		Expr = LVI.Tag as CExpression;

			LVI.Text = Expr.m_sName;
			LVI.SubItems[1].Text = Expr.m_sExpr;

			if (Expr.m_eEvalStatus == EEvaluationStatus.Evaluated)
			{
				LVI.Font = m_fntValidItem;
				LVI.ForeColor = m_clrValidItem;
			}
			else
			{
				LVI.Font = m_fntInvalidItem;
				LVI.ForeColor = m_clrInvalidItem;
			}
		}

		/// <summary>
		/// Rows are matched to the update list by expression name.
		/// </summary>
		private void UpdateAffectedVarsViewItems(CDependencyStack UpdateList)
		{
			CExpression		Expr;

			foreach (ListViewItem LVI in VarsView.Items)
			{
				Expr = LVI.Tag as CExpression;

				if (UpdateList.Contains(Expr.m_sName))
					UpdateVarsViewItem(LVI);
			}
		}

		/// <summary>
		/// Recalculates the whole macro before repainting the rows, and draws with the same flags
		/// as the Parameters page.
		/// </summary>
		private void ExpressionsPage_Enter(object sender, EventArgs e)
		{
			UpdateSelectionForPage(EPage.Expressions);

			m_MacEval.RecalculateAll();
			foreach (ListViewItem LVI in VarsView.Items)
				UpdateVarsViewItem(LVI);

			m_MDC.Draw(EDrawingFlags.PageParameters);
		}

		private void VarsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			if (e.IsSelected)
			{
				CExpression	Expr = e.Item.Tag as CExpression;

				ExprNameEd.Text = Expr.m_sName;
				ExpressionEd.Text = Expr.m_sExpr;
        }
			else
			{
				ExprNameEd.Text = "";
				ExpressionEd.Text = "";
			}
		}

		/// <summary>
		/// Works like AddParamBtn_Click for expressions. A selected row leads to a generated name
		/// and an empty Generic expression; otherwise the editor contents are used.
		/// </summary>
		private void AddExprBtn_Click(object sender, EventArgs e)
		{
			ListViewItem			LVI;
			CancelEventArgs			CE = new CancelEventArgs();
			string					sNewName;

			// Check the old data
			ExprNameEd_Validating(ExprNameEd, CE);

			if (CE.Cancel)
			{
				ExprNameEd.Focus();
				return;
			}

			CDependencyWatcher		DependWatch = new CDependencyWatcher(null);
			CExpression				NewExpr;

			if (VarsView.SelectedItems.Count > 0)
			{
				sNewName = GenExprName();
				NewExpr = new CExpression("", EExpressionType.Generic);
			}
			else
			{
				if (ExprNameEd.TextLength == 0)
					sNewName = GenExprName();
				else
					sNewName = ExprNameEd.Text;

				NewExpr = new CExpression(ExpressionEd.Text, EExpressionType.Generic);
			}

			NewExpr.m_sName = sNewName;

			LVI = VarsView.Items.Add(sNewName);
			LVI.SubItems.Add(NewExpr.m_sExpr);
			LVI.Tag = NewExpr;

			DependWatch.WatchChange(NewExpr, m_MacEval, m_MDC);
			UpdateAffectedVarsViewItems(DependWatch.m_UpdateList);

			m_MacEval.SetMacroModified();

			VarsView.SelectedItems.Clear();
			LVI.Selected = true;
			VarsView.FocusedItem = LVI;
		}

		/// <summary>
		/// The watcher is taken before the row is removed; the next row, or the new last one,
		/// becomes selected.
		/// </summary>
		private void DeleteExprBtn_Click(object sender, EventArgs e)
		{
			if (VarsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = VarsView.SelectedIndices[0];
				ListViewItem	LVI = VarsView.Items[iSelIdx];

				CDependencyWatcher	DependWatch = new CDependencyWatcher(LVI.Tag as CExpression);

				LVI.Remove();

				// Select the next item
				if (iSelIdx >= VarsView.Items.Count)
					iSelIdx--;

				if (iSelIdx >= 0)
				{
					VarsView.Items[iSelIdx].Selected = true;
					VarsView.Items[iSelIdx].Focused = true;
				}

				DependWatch.WatchChange(null, m_MacEval, m_MDC);

				UpdateAffectedVarsViewItems(DependWatch.m_UpdateList);

				m_MacEval.SetMacroModified();
			}
		}

		/// <summary>
		/// Moves the selected expression row up one place and marks the macro modified.
		/// </summary>
		private void UpExprBtn_Click(object sender, EventArgs e)
		{
			if (VarsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = VarsView.SelectedIndices[0];

				if (iSelIdx > 0)
				{
					ListViewItem	LVI = VarsView.Items[iSelIdx];

					VarsView.Items[iSelIdx].Remove();

					VarsView.Items.Insert(iSelIdx - 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// Moves the selected expression row down one place; the last row stays put.
		/// </summary>
		private void DownExprBtn_Click(object sender, EventArgs e)
		{
			if (VarsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = VarsView.SelectedIndices[0];

				if (iSelIdx < VarsView.Items.Count - 1)
				{
					ListViewItem	LVI = VarsView.Items[iSelIdx];

					VarsView.Items[iSelIdx].Remove();

					VarsView.Items.Insert(iSelIdx + 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// The same validation order and rename path as ParamNameEd_Validating, applied to the
		/// selected expression.
		/// </summary>
		private void ExprNameEd_Validating(object sender, CancelEventArgs e)
		{
			EValidationResult Res = EValidationResult.OK;

			if (!MacEditConst.CheckNameSyntax(ExprNameEd.Text))
				Res = EValidationResult.InvalidSyntax;

			if (VarsView.SelectedItems.Count > 0  &&  ExprNameEd.TextLength == 0)
				Res = EValidationResult.InvalidSyntax;

			if (VarsView.SelectedItems.Count > 0)
			{
				if (!m_MacEval.CheckNameUniquity(ExprNameEd.Text, VarsView.SelectedItems[0]))
					Res = EValidationResult.DuplicitName;
			}
			else
			{
				if (!m_MacEval.CheckNameUniquity(ExprNameEd.Text, null))
					Res = EValidationResult.DuplicitName;
			}

			if (Res == EValidationResult.OK)
			{
				if (VarsView.SelectedItems.Count > 0)
				{
					CExpression	Expr = VarsView.SelectedItems[0].Tag as CExpression;

					if (String.Compare(Expr.m_sName, ExprNameEd.Text, false) != 0)
					{
						CDependencyWatcher	DependWatch = new CDependencyWatcher(Expr);

						Expr.m_sName = ExprNameEd.Text;

						DependWatch.WatchChange(Expr, m_MacEval, m_MDC);
						UpdateAffectedVarsViewItems(DependWatch.m_UpdateList);

						m_MacEval.SetMacroModified();
					}
				}
			}
			else
				ValidationError(Res, ExprNameEd);

			e.Cancel = (Res != EValidationResult.OK);
		}

		private void ExprNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ExprNameEd_Validating(ExprNameEd, CE);
				break;

			case (char)27:
				ExprNameEd.Undo();
				break;
			}
		}

		/// <summary>
		/// Edits the selected expression's text in place and re-evaluates its dependents. It never
		/// cancels, so any text is accepted.
		/// </summary>
		private void ExpressionEd_Validating(object sender, CancelEventArgs e)
		{
			if (VarsView.SelectedItems.Count > 0)
			{
				CExpression	Expr = VarsView.SelectedItems[0].Tag as CExpression;

				if (Expr.m_sExpr != ExpressionEd.Text)
				{
					CDependencyWatcher	DependWatch = new CDependencyWatcher(Expr);

					Expr.m_sExpr = ExpressionEd.Text;
					DependWatch.WatchChange(Expr, m_MacEval, m_MDC);

					UpdateAffectedVarsViewItems(DependWatch.m_UpdateList);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// Enter applies the expression text, Escape undoes the last edit.
		/// </summary>
		private void ExpressionEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ExpressionEd_Validating(ExpressionEd, CE);
				break;

			case (char)27:
				ExpressionEd.Undo();
				break;
			}
		}
	}
}
