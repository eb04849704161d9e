/*
 * Runs the segments page. SegmentsView items carry CSegment objects. While
 * IsSegmentOrderingSynchronized holds, SegOrderView keeps one Real-tagged item per segment in the
 * same order, so adds, deletes, renames and moves update both lists. Edits follow the watcher
 * pattern: a CDependencyWatcher is made before the change and WatchChange runs after it. The
 * affected items are then refreshed by name, and the macro is marked modified.
 * m_bSegmentGUIUpdating makes the edit handlers return early while the selection handler writes
 * the boxes. m_ShowCompFlag is added to the drawing flags when the page is entered and when its
 * button is clicked.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Subitems 1 and 2, which AddSegmentBtn_Click creates, hold the start and end point names.
		/// The icon follows the segment type and direction; the font and color follow the
		/// evaluation status only.
		/// </summary>
		private void UpdateSegmentsViewItem(ListViewItem LVI)
		{
			CSegment	Seg = LVI.Tag as CSegment;

			LVI.Text = Seg.m_sName;
			LVI.SubItems[1].Text = Seg.m_sStartPt;
			LVI.SubItems[2].Text = Seg.m_sEndPt;

			// 0 straight, 1 arc, 2 arc +, 3 arc - (4, virtual, is only met in the order list)
			if (Seg.m_eSegType == ESegmentType.Arc)
				LVI.ImageIndex = 1 + (int)Seg.m_eDirection;
			else
				LVI.ImageIndex = 0;

			if (Seg.m_eEvalStatus == EEvaluationStatus.Evaluated)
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
		/// Only items whose segment name is in the watcher's update list are refreshed.
		/// </summary>
		private void UpdateAffectedSegmentsViewItems(CDependencyStack UpdateList)
		{
			foreach (ListViewItem LVI in SegmentsView.Items)
			{
				if (UpdateList.Contains((LVI.Tag as CSegment).m_sName))
					UpdateSegmentsViewItem(LVI);
			}
		}

		// The real item of SegOrderView that stands for the iSegIdx-th segment while the ordering is synchronized
		private ListViewItem GetSegOrderItem(int iSegIdx)
		{
			// iSegIdx counts down only on Real items; other tags short-circuit before the
			// decrement. For example, with index 1 and tags Real, other, Real, the third item is
			// returned. The method returns null if there are too few Real items.
			foreach (ListViewItem LVI in SegOrderView.Items)
			{
				if (Convert.ToInt32(LVI.Tag) == (int)ESegmentOrderType.Real  &&  iSegIdx-- == 0)
					return LVI;
			}
			return null;
		}

		// Moves the order item of the iSegIdx-th segment before the one of the previous segment
		private void MoveSegOrderItemUp(int iSegIdx)
		{
			// This needs iSegIdx >= 1 and both items present. LVI goes directly before the
			// previous segment's item, so any non-real items between them end up behind that item.
			ListViewItem	LVI = GetSegOrderItem(iSegIdx);
			int				iPos = GetSegOrderItem(iSegIdx - 1).Index;

			LVI.Remove();
			SegOrderView.Items.Insert(iPos, LVI);
		}

		private void AddSegmentBtn_Click(object sender, EventArgs e)
		{
			ListViewItem			LVI;
			CancelEventArgs			CE = new CancelEventArgs();

			// Check the old data
			SegNameEd_Validating(SegNameEd, CE);

			// If the pending name edit fails, no segment is added and the focus returns to the
			// name box.
			if (CE.Cancel)
			{
				SegNameEd.Focus();
				return;
			}

			// Null is passed because the segment did not exist before; WatchChange then receives
			// the new one.
			CDependencyWatcher		DependWatch = new CDependencyWatcher(null);
			CSegment				NewSeg = new CSegment();

			NewSeg.m_sName = GenSegmentName();

			// The order item is appended only while the lists are synchronized, keeping the count
			// of Real items equal to the number of segments.
			if (IsSegmentOrderingSynchronized())
			{
				LVI = SegOrderView.Items.Add(NewSeg.m_sName);
				LVI.SubItems.Add("");
				LVI.SubItems.Add("");
				LVI.Tag = (int)ESegmentOrderType.Real;
			}

			// Two empty subitems give UpdateSegmentsViewItem its start and end point columns.
			LVI = SegmentsView.Items.Add(NewSeg.m_sName);
			LVI.SubItems.Add("");
			LVI.SubItems.Add("");
			LVI.Tag = NewSeg;

			DependWatch.WatchChange(NewSeg, m_MacEval, m_MDC);
			UpdateAffectedSegmentsViewItems(DependWatch.m_UpdateList);

			m_MacEval.SetMacroModified();

			// Selecting the new item raises ItemSelectionChanged, which fills the boxes for it.
			SegmentsView.SelectedItems.Clear();
			LVI.Selected = true;
			SegmentsView.FocusedItem = LVI;
		}

		private void DeleteSegmentBtn_Click(object sender, EventArgs e)
		{
			if (SegmentsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = SegmentsView.SelectedIndices[0];
				ListViewItem	LVI = SegmentsView.Items[iSelIdx];

				// The watcher is made while the segment still exists. Its order item is found by
				// the same index, because GetSegOrderItem counts Real items in segment order.
				CDependencyWatcher	DependWatch = new CDependencyWatcher(LVI.Tag as CSegment);

				if (IsSegmentOrderingSynchronized())
					GetSegOrderItem(iSelIdx).Remove();

				LVI.Remove();

				// Select the next item
				if (iSelIdx >= SegmentsView.Items.Count)
					iSelIdx--;

				// Deleting the last of three items leaves two, so index 2 falls back to 1. With an
				// empty list nothing is selected.
				if (iSelIdx >= 0)
				{
					SegmentsView.Items[iSelIdx].Selected = true;
					SegmentsView.Items[iSelIdx].Focused = true;
				}

				DependWatch.WatchChange(null, m_MacEval, m_MDC);

				UpdateAffectedSegmentsViewItems(DependWatch.m_UpdateList);

				m_MacEval.SetMacroModified();
			}
		}

		private void UpSegmentBtn_Click(object sender, EventArgs e)
		{
			if (SegmentsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = SegmentsView.SelectedIndices[0];

				if (iSelIdx > 0)
				{
					ListViewItem	LVI = SegmentsView.Items[iSelIdx];

					// The order item moves first, found by the segment's position before
					// SegmentsView changes.
					if (IsSegmentOrderingSynchronized())
						MoveSegOrderItemUp(iSelIdx);

					SegmentsView.Items[iSelIdx].Remove();

					SegmentsView.Items.Insert(iSelIdx - 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		private void DownSegmentBtn_Click(object sender, EventArgs e)
		{
			if (SegmentsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = SegmentsView.SelectedIndices[0];

				if (iSelIdx < SegmentsView.Items.Count - 1)
				{
					ListViewItem	LVI = SegmentsView.Items[iSelIdx];

					// Moving segment i down is the same as moving segment i + 1 up, so the order
					// list reuses MoveSegOrderItemUp.
					if (IsSegmentOrderingSynchronized())
						MoveSegOrderItemUp(iSelIdx + 1);

					SegmentsView.Items[iSelIdx].Remove();

					SegmentsView.Items.Insert(iSelIdx + 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		private void SegmentsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			// With nothing selected, a new CSegment supplies the values, so the boxes and radios
			// are reset rather than left as they were.
			CSegment	Seg = e.IsSelected ? e.Item.Tag as CSegment : new CSegment();

			// While this is raised, SegmentEditing_Validating and SegmentRBtn_Click return early
			// if they run.
			m_bSegmentGUIUpdating = true;

			SegNameEd.Text = Seg.m_sName;

			foreach (ComboBox InBox in new ComboBox[] { SegBaseObjEd, SegStartPtEd, SegEndPtEd })
				InBox.Text = Seg.GetValue((EFieldID)Convert.ToInt32(InBox.Tag));

			SegDirPlusRBtn.Checked = (Seg.m_eDirection == EDirection.Positive);
			SegDirMinusRBtn.Checked = (Seg.m_eDirection == EDirection.Negative);
			SegCompNoneRBtn.Checked = (Seg.m_eCompensation == ECompensation.None);
			SegCompLeftRBtn.Checked = (Seg.m_eCompensation == ECompensation.Left);
			SegCompRightRBtn.Checked = (Seg.m_eCompensation == ECompensation.Right);
			SegFlameOnChBox.Checked = Seg.m_bFlame;

			m_bSegmentGUIUpdating = false;

			UpdateSelectionForPage(EPage.Segments);
			m_MDC.Draw(EDrawingFlags.UseLastFlags);
		}

		/// <summary>
		/// Later checks overwrite Res, so a duplicate name is reported even over a syntax error.
		/// Empty text fails only when a segment is selected. Uniqueness is checked with the
		/// selected item, or with null when none is selected.
		/// </summary>
		private void SegNameEd_Validating(object sender, CancelEventArgs e)
		{
			EValidationResult Res = EValidationResult.OK;

			if (!MacEditConst.CheckNameSyntax(SegNameEd.Text))
				Res = EValidationResult.InvalidSyntax;

			if (SegmentsView.SelectedItems.Count > 0  &&  SegNameEd.TextLength == 0)
				Res = EValidationResult.InvalidSyntax;

			if (SegmentsView.SelectedItems.Count > 0)
			{
				if (!m_MacEval.CheckNameUniquity(SegNameEd.Text, SegmentsView.SelectedItems[0]))
					Res = EValidationResult.DuplicitName;
			}
			else
			{
				if (!m_MacEval.CheckNameUniquity(SegNameEd.Text, null))
					Res = EValidationResult.DuplicitName;
			}

			if (Res == EValidationResult.OK)
			{
				if (SegmentsView.SelectedItems.Count > 0)
				{
					CSegment	Seg = SegmentsView.SelectedItems[0].Tag as CSegment;

					if (String.Compare(Seg.m_sName, SegNameEd.Text, false) != 0)
					{
						CDependencyWatcher	DependWatch = new CDependencyWatcher(Seg);

						// The order item is renamed by the same index so that both lists show the
						// new name.
						if (IsSegmentOrderingSynchronized())
							GetSegOrderItem(SegmentsView.SelectedIndices[0]).Text = SegNameEd.Text;

						Seg.m_sName = SegNameEd.Text;

						DependWatch.WatchChange(Seg, m_MacEval, m_MDC);
						UpdateAffectedSegmentsViewItems(DependWatch.m_UpdateList);

						m_MacEval.SetMacroModified();
					}
				}
			}
			else
				ValidationError(Res, SegNameEd);

			// A cancel keeps the focus in the name box.
			e.Cancel = (Res != EValidationResult.OK);
		}

		/// <summary>
		/// Enter validates in place and ignores the cancel result; Escape undoes the last text box
		/// operation.
		/// </summary>
		private void SegNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				SegNameEd_Validating(SegNameEd, CE);
				break;

			case (char)27:
				SegNameEd.Undo();
				break;
			}
		}

		/// <summary>
		/// Unlike ObjectEditing_Validating, this handler leaves the typed text in the box after
		/// SetValue. The change test is a case-sensitive compare.
		/// </summary>
		private void SegmentEditing_Validating(object sender, CancelEventArgs e)
		{
			ComboBox	InBox = sender as ComboBox;
			EFieldID	eFieldID = (EFieldID)Convert.ToInt32(InBox.Tag);

			if (m_bSegmentGUIUpdating  ||  SegmentsView.SelectedItems.Count == 0)
				return;

			CSegment	Seg = SegmentsView.SelectedItems[0].Tag as CSegment;

			if (!Seg.Validate(eFieldID, InBox.Text))
			{
				ValidationError(EValidationResult.InvalidSyntax, InBox);
				e.Cancel = true;
				return;
			}

			if (String.Compare(Seg.GetValue(eFieldID), InBox.Text, false) != 0)
			{
				CDependencyWatcher	DependWatch = new CDependencyWatcher(Seg);

				Seg.SetValue(eFieldID, InBox.Text);

				DependWatch.WatchChange(Seg, m_MacEval, m_MDC);
				UpdateAffectedSegmentsViewItems(DependWatch.m_UpdateList);
				m_MacEval.SetMacroModified();
			}
		}

		private void SegmentEditing_KeyPress(object sender, KeyPressEventArgs e)
		{
			ComboBox	InBox = sender as ComboBox;

			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				SegmentEditing_Validating(InBox, CE);
				break;

			// Escape puts the segment's stored value back without validation.
			case (char)27:
				if (SegmentsView.SelectedItems.Count > 0)
					InBox.Text = (SegmentsView.SelectedItems[0].Tag as CSegment).GetValue((EFieldID)Convert.ToInt32(InBox.Tag));
				break;
			}
		}

		/// <summary>
		/// This shares its combo entry handling with the objects page.
		/// </summary>
		private void SegmentEditing_ComboEnter(object sender, EventArgs e)
		{
			Editing_EnterNameCombo(sender, e);
		}

		/// <summary>
		/// One handler serves the direction and compensation radios and the flame check box; any
		/// other sender is taken to be the check box.
		/// </summary>
		private void SegmentRBtn_Click(object sender, EventArgs e)
		{
			if (m_bSegmentGUIUpdating  ||  SegmentsView.SelectedItems.Count == 0)
				return;

			CSegment			Seg = SegmentsView.SelectedItems[0].Tag as CSegment;
			CDependencyWatcher	DependWatch = new CDependencyWatcher(Seg);

			if (sender == SegDirPlusRBtn)
				Seg.m_eDirection = EDirection.Positive;
			else if (sender == SegDirMinusRBtn)
				Seg.m_eDirection = EDirection.Negative;
			else if (sender == SegCompNoneRBtn)
				Seg.m_eCompensation = ECompensation.None;
			else if (sender == SegCompLeftRBtn)
				Seg.m_eCompensation = ECompensation.Left;
			else if (sender == SegCompRightRBtn)
				Seg.m_eCompensation = ECompensation.Right;
			else
				Seg.m_bFlame = SegFlameOnChBox.Checked;

			DependWatch.WatchChange(Seg, m_MacEval, m_MDC);
			UpdateAffectedSegmentsViewItems(DependWatch.m_UpdateList);
			m_MacEval.SetMacroModified();
		}

		/// <summary>
		/// The macro is recalculated before the items are restyled. The drawing uses the segments
		/// page flags plus the current compensation choice.
		/// </summary>
		private void SegmentsPage_Enter(object sender, EventArgs e)
		{
			m_MacEval.RecalculateAll();
			foreach (ListViewItem LVI in SegmentsView.Items)
				UpdateSegmentsViewItem(LVI);

			UpdateSelectionForPage(EPage.Segments);
			m_MDC.Draw(EDrawingFlags.PageSegments | m_ShowCompFlag);
		}

		private void SegmentsPage_Leave(object sender, EventArgs e)
		{
			Validate();
		}

		// Turns the compensation drawing on or off; the check boxes of both pages show it
		private void ToggleShowCompensation()
		{
			// The flag alternates between None and ShowCompensation; callers redraw with it.
			if (m_ShowCompFlag == EDrawingFlags.None)
				m_ShowCompFlag = EDrawingFlags.ShowCompensation;
			else
				m_ShowCompFlag = EDrawingFlags.None;

			ShowCompBtn1.Checked = ShowCompBtn2.Checked = (m_ShowCompFlag != EDrawingFlags.None);
			// Both buttons show image 3 when compensation is on and image 2 when it is off.
			ShowCompBtn1.ImageIndex = ShowCompBtn2.ImageIndex = ShowCompBtn1.Checked ? 3 : 2;
		}

		private void ShowCompBtn1_Click(object sender, EventArgs e)
		{
			ToggleShowCompensation();
			// The segments page is redrawn with the new compensation state.
			m_MDC.Draw(EDrawingFlags.PageSegments | m_ShowCompFlag);
		}

	}
}
