/*
 * Runs the objects page of the main form. ObjectsView items carry CGraphicObject instances in
 * their Tag, and groups of input boxes edit the selected one. Each change to the model follows one
 * pattern. A CDependencyWatcher is created before the change, and WatchChange runs after it. The
 * list items whose names are in its update list are then refreshed, and the macro is marked
 * modified. While UpdateObjectGUI writes the boxes, m_bGUIUpdating is raised so that
 * ObjectEditing_Validating returns early. Selection changes refill the boxes and redraw through
 * m_MDC.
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
		/// The item's font and color come from three states: not evaluated, evaluated but hidden,
		/// or evaluated and visible. The evaluation status is tested first, so an unevaluated
		/// hidden object looks invalid rather than hidden.
		/// </summary>
		private void UpdateObjectsViewItem(ListViewItem LVI)
		{
			CGraphicObject	Obj = LVI.Tag as CGraphicObject;

			LVI.Text = Obj.m_sName;

			if (Obj.m_eEvalStatus != EEvaluationStatus.Evaluated)
			{
				LVI.Font = m_fntInvalidItem;
				LVI.ForeColor = m_clrInvalidItem;
			}
			else if (!Obj.m_bVisible)
			{
				LVI.Font = m_fntValidInvisItem;
				LVI.ForeColor = m_clrValidInvisItem;
			}
			else
			{
				LVI.Font = m_fntValidItem;
				LVI.ForeColor = m_clrValidItem;
			}
		}

		/// <summary>
		/// Only items whose object name is in the watcher's update list are redrawn; all other
		/// items keep their look.
		/// </summary>
		private void UpdateAffectedObjectsViewItems(CDependencyStack UpdateList)
		{
			foreach (ListViewItem LVI in ObjectsView.Items)
			{
				if (UpdateList.Contains((LVI.Tag as CGraphicObject).m_sName))
					UpdateObjectsViewItem(LVI);
			}
		}

		// Groups of input boxes a placement uses (besides the placement radios of its object type)
		private GroupBox[] GetPlacementGroups(EPlacementType ePlacement)
		{
			// Each placement maps to the one or two groups that hold its inputs. An unknown
			// placement gets an empty array, and UpdateObjectGUI then shows only the placement
			// radios.
			switch (ePlacement)
			{
			case EPlacementType.RefPtCoord:				return new GroupBox[] { RefPtCoordGrp };
			case EPlacementType.RefPtCarthOfs:			return new GroupBox[] { RefPtBasePtGrp, RefPtOfsGrp };
			case EPlacementType.RefPtPolarOfs:			return new GroupBox[] { RefPtBasePtGrp, RefPtPolarOfsGrp };
			case EPlacementType.RefPtLineLine:			return new GroupBox[] { RefPtLinePlacementGrp, RefPtIntersectLineGrp };
			case EPlacementType.RefPtLineCircle:		return new GroupBox[] { RefPtLinePlacementGrp, RefPtLineCircIntersectGrp };
			case EPlacementType.RefPtLinePtDist:		return new GroupBox[] { RefPtLinePlacementGrp, RefPtDistGrp };
			case EPlacementType.RefPtCircleCircle:		return new GroupBox[] { RefPtCirclePlacementGrp, RefPtCircCircIntersectGrp };
			case EPlacementType.RefPtCirclePtArc:		return new GroupBox[] { RefPtCirclePlacementGrp, RefPtAngleDistGrp };
			case EPlacementType.Line2Pts:				return new GroupBox[] { Line1PtGrp, Line2PtGrp };
			case EPlacementType.LinePtAngle:			return new GroupBox[] { LineBasePtGrp, LineSlopeGrp };
			case EPlacementType.LinePtAngleLine:		return new GroupBox[] { LineBasePtGrp, LineRefLineGrp };
			case EPlacementType.LinePtCircle:			return new GroupBox[] { LineBasePtGrp, LinePointCircleGrp };
			case EPlacementType.Line2Circles:			return new GroupBox[] { Line2TangCirclesGrp };
			case EPlacementType.LineDistLine:			return new GroupBox[] { LineByLineDistGrp };
			case EPlacementType.CirclePtRadius:			return new GroupBox[] { CircleCenterPtGrp, CircleRadiusGrp };
			case EPlacementType.CirclePtLine:			return new GroupBox[] { CircleCenterPtGrp, CircleTangentLineGrp };
			case EPlacementType.CirclePtCircle:			return new GroupBox[] { CircleCenterPtGrp, CircleTangentCircleGrp };
			case EPlacementType.Circle2LinesRadius:		return new GroupBox[] { Circle2LinesRadiusGrp };
			case EPlacementType.Circle2CirclesRadius:	return new GroupBox[] { Circle2CirclesRadiusGrp };
			case EPlacementType.CirclePtPt:				return new GroupBox[] { CircleCenterPtGrp, CircleCirclePointGrp };
			case EPlacementType.Circle2PtsRadius:		return new GroupBox[] { Circle2PointsRadiusGrp };
			}
			return new GroupBox[0];
		}

		// Shows the parameter groups of the object's type and placement, checks its placement radios, fills its boxes
		private void UpdateObjectGUI(CGraphicObject Obj)
		{
			GroupBox[]	Groups = GetPlacementGroups(Obj.m_ePlacement);
			GroupBox	ParsGrp = RefPtParsGrp;
			GroupBox	PlacementGrp = RefPtPlacementGrp;
			int			iPlacement = (int)Obj.m_ePlacement;
			int			iTag;

			// The reference point groups are the default; a line or circle type switches to its
			// own parameter and placement groups.
			if (Obj.m_eType == EElemType.Line)
			{
				ParsGrp = LineParsGrp;
				PlacementGrp = LinePlacementGrp;
			}
			if (Obj.m_eType == EElemType.Circle)
			{
				ParsGrp = CircleParsGrp;
				PlacementGrp = CirclePlacementGrp;
			}

			// This is raised while the radios and boxes are written, so ObjectEditing_Validating
			// returns early if it runs meanwhile.
			m_bGUIUpdating = true;

			RefPtParsGrp.Visible = (ParsGrp == RefPtParsGrp);
			LineParsGrp.Visible = (ParsGrp == LineParsGrp);
			CircleParsGrp.Visible = (ParsGrp == CircleParsGrp);

			// Only the direct children of the chosen parameter group are walked. Each child is
			// shown if it is the placement group or one of the groups listed for the placement.
			foreach (Control Grp in ParsGrp.Controls)
			{
				Grp.Visible = (Grp == PlacementGrp || Array.IndexOf(Groups, Grp) >= 0);

				// Radios are set in every child group, visible or not. Text and combo boxes are
				// filled only in visible groups, so hidden groups keep whatever text they had.
				foreach (Control Box in Grp.Controls)
				{
					if (Box is RadioButton)
					{
						// "on line" and "on circle" stand for the line (4-6) and circle (7-8) placements
						iTag = Convert.ToInt32(Box.Tag);
						// Take a radio tagged 4 as an example: placements 4, 5 and 6 all satisfy 4
						// <= p <= 6 and check it, while 7 does not.
						if (Box == RefPtOnLineRBtn || Box == RefPtOnCircleRBtn)
							(Box as RadioButton).Checked = (iPlacement >= iTag && iPlacement <= iTag + 2);
						else
							(Box as RadioButton).Checked = (iPlacement == iTag);
					}
					else if (Grp.Visible && (Box is TextBox || Box is ComboBox))
						Box.Text = Obj.GetValue((EFieldID)Convert.ToInt32(Box.Tag));
				}
			}

			m_bGUIUpdating = false;
		}

		/// <summary>
		/// The pending name edit is validated first. If it fails, the method stops with the focus
		/// in the name box, so an invalid name is never left behind when a new item is added.
		/// </summary>
		private void AddObject(CGraphicObject NewObj, int iIndex, int iImageIndex)
		{
			ListViewItem			LVI;
			CancelEventArgs			CE = new CancelEventArgs();

			// Check the old data
			ObjectNameEd_Validating(ObjectNameEd, CE);

			if (CE.Cancel)
			{
				ObjectNameEd.Focus();
				return;
			}

			// The watcher gets null because no previous object exists; WatchChange then receives
			// the new object and evaluates it.
			CDependencyWatcher		DependWatch = new CDependencyWatcher(null);

			// The name is generated before insertion, so the list item and its object start with
			// the same text.
			NewObj.m_sName = GenObjectName(NewObj.m_eType);

			LVI = ObjectsView.Items.Insert(iIndex, NewObj.m_sName, iImageIndex);
			LVI.Tag = NewObj;

			DependWatch.WatchChange(NewObj, m_MacEval, m_MDC);
			UpdateAffectedObjectsViewItems(DependWatch.m_UpdateList);

			m_MacEval.SetMacroModified();

			// Selecting the new item raises ItemSelectionChanged, which fills the boxes and
			// redraws for it.
			ObjectsView.SelectedItems.Clear();
			LVI.Selected = true;
			ObjectsView.FocusedItem = LVI;
		}

		private void NewPointItem_Click(object sender, EventArgs e)
		{
			// New objects are appended. Image index 0 is used for points, 1 for lines and 2 for
			// circles.
			AddObject(new CReferencePoint(), ObjectsView.Items.Count, 0);
		}

		private void NewLineItem_Click(object sender, EventArgs e)
		{
			AddObject(new CLine(), ObjectsView.Items.Count, 1);
		}

		private void NewCircleItem_Click(object sender, EventArgs e)
		{
			AddObject(new CCircle(), ObjectsView.Items.Count, 2);
		}

		private void DeleteObjectItem_Click(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ObjectsView.SelectedIndices[0];
				ListViewItem	LVI = ObjectsView.Items[iSelIdx];

				// The watcher is created while the object still exists; WatchChange(null)
				// afterwards reports that it is gone.
				CDependencyWatcher	DependWatch = new CDependencyWatcher(LVI.Tag as CGraphicObject);

				LVI.Remove();

				// Select the next item
				if (iSelIdx >= ObjectsView.Items.Count)
					iSelIdx--;

				// Deleting the last of three items leaves two, so index 2 falls back to 1. If no
				// items are left, the index is -1 and the selection handler is called by hand with
				// a null item. That clears the name box and hides every parameter group.
				if (iSelIdx >= 0)
				{
					ObjectsView.Items[iSelIdx].Selected = true;
					ObjectsView.Items[iSelIdx].Focused = true;
				}
				else
					ObjectsView_ItemSelectionChanged(this, new ListViewItemSelectionChangedEventArgs(null, -1, false));

				DependWatch.WatchChange(null, m_MacEval, m_MDC);

				UpdateAffectedObjectsViewItems(DependWatch.m_UpdateList);

				m_MacEval.SetMacroModified();
			}
		}

		/// <summary>
		/// The clone is inserted right after the original and keeps its icon; AddObject gives it a
		/// new generated name and selects it.
		/// </summary>
		private void CloneObjectItem_Click(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				ListViewItem	LVI = ObjectsView.SelectedItems[0];

				AddObject((LVI.Tag as CGraphicObject).Clone() as CGraphicObject, LVI.Index + 1, LVI.ImageIndex);
			}
		}

		/// <summary>
		/// Only the list item moves: it is removed and reinserted one index earlier. No dependency
		/// watch runs; the macro is just marked modified.
		/// </summary>
		private void UpObjectBtn_Click(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ObjectsView.SelectedIndices[0];

				if (iSelIdx > 0)
				{
					ListViewItem	LVI = ObjectsView.Items[iSelIdx];

					ObjectsView.Items[iSelIdx].Remove();

					ObjectsView.Items.Insert(iSelIdx - 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// This mirrors the up button. The last item stays where it is.
		/// </summary>
		private void DownObjectBtn_Click(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				int		iSelIdx = ObjectsView.SelectedIndices[0];

				if (iSelIdx < ObjectsView.Items.Count - 1)
				{
					ListViewItem	LVI = ObjectsView.Items[iSelIdx];

					ObjectsView.Items[iSelIdx].Remove();

					ObjectsView.Items.Insert(iSelIdx + 1, LVI);
					m_MacEval.SetMacroModified();
				}
			}
		}

		/// <summary>
		/// The selection is copied into m_bSelected. ListDrawnElements in the drawing panel keeps
		/// hidden elements only while this flag is set. e.Item is null when DeleteObjectItem_Click
		/// calls this with an empty list.
		/// </summary>
		private void ObjectsView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			if (e.Item != null)
				(e.Item.Tag as CGraphicObject).m_bSelected = e.IsSelected;

			if (e.IsSelected)
			{
				ObjectNameEd.Text = e.Item.Text;
				UpdateObjectGUI(e.Item.Tag as CGraphicObject);
			}
			else
			{
				ObjectNameEd.Text = "";
				RefPtParsGrp.Visible = false;
				LineParsGrp.Visible = false;
				CircleParsGrp.Visible = false;
			}

			// The drawing is redone with the last flags so the changed selection shows.
			m_MDC.Draw(EDrawingFlags.UseLastFlags);
		}

		/// <summary>
		/// A double click toggles visibility, restyles the item to match and redraws.
		/// </summary>
		private void ObjectsView_DoubleClick(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				CGraphicObject	Obj = ObjectsView.SelectedItems[0].Tag as CGraphicObject;

				Obj.m_bVisible = !Obj.m_bVisible;

				UpdateObjectsViewItem(ObjectsView.SelectedItems[0]);
				m_MDC.Draw(EDrawingFlags.UseLastFlags);
				m_MacEval.SetMacroModified();
			}
		}

		/// <summary>
		/// The name is checked for syntax and for empty text, then m_MacEval checks uniqueness
		/// given the selected item. A failure shows an error and cancels, which keeps the focus in
		/// the box. A valid name that differs (the compare is case-sensitive) renames the object
		/// under a dependency watch. With no selection the result is always OK.
		/// </summary>
		private void ObjectNameEd_Validating(object sender, CancelEventArgs e)
		{
			EValidationResult Res = EValidationResult.OK;

			if (ObjectsView.SelectedItems.Count > 0)
			{
				// Empty text is rejected here even if CheckNameSyntax would accept it.
				if (!MacEditConst.CheckNameSyntax(ObjectNameEd.Text) || ObjectNameEd.TextLength == 0)
					Res = EValidationResult.InvalidSyntax;
				else if (!m_MacEval.CheckNameUniquity(ObjectNameEd.Text, ObjectsView.SelectedItems[0]))
					Res = EValidationResult.DuplicitName;

				CGraphicObject	Obj = ObjectsView.SelectedItems[0].Tag as CGraphicObject;

				if (Res != EValidationResult.OK)
					ValidationError(Res, ObjectNameEd);
				else if (String.Compare(Obj.m_sName, ObjectNameEd.Text, false) != 0)
				{
					// The watcher is taken before m_sName changes, while the object still carries
					// its old name.
					CDependencyWatcher	DependWatch = new CDependencyWatcher(Obj);

					Obj.m_sName = ObjectNameEd.Text;

					DependWatch.WatchChange(Obj, m_MacEval, m_MDC);
					UpdateAffectedObjectsViewItems(DependWatch.m_UpdateList);

					m_MacEval.SetMacroModified();
				}
			}

			e.Cancel = (Res != EValidationResult.OK);
		}

		/// <summary>
		/// Enter runs the same validation as leaving the box, but the cancel result is ignored, so
		/// the focus stays where it is. Escape undoes the last text box operation.
		/// </summary>
		private void ObjectNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ObjectNameEd_Validating(ObjectNameEd, CE);
				break;

			case (char)27:
				ObjectNameEd.Undo();
				break;
			}
		}

		/// <summary>
		/// Each placement radio's Tag holds its EPlacementType value. The GUI is rebuilt for the
		/// new placement before the dependents are evaluated.
		/// </summary>
		private void ObjectPlacementRBtn_Click(object sender, EventArgs e)
		{
			if (ObjectsView.SelectedItems.Count > 0)
			{
				CGraphicObject		Obj = ObjectsView.SelectedItems[0].Tag as CGraphicObject;
				CDependencyWatcher	DependWatch = new CDependencyWatcher(Obj);

				Obj.m_ePlacement = (EPlacementType)Convert.ToInt32((sender as Control).Tag);
				UpdateObjectGUI(Obj);

				DependWatch.WatchChange(Obj, m_MacEval, m_MDC);
				UpdateAffectedObjectsViewItems(DependWatch.m_UpdateList);

				m_MacEval.SetMacroModified();
			}
		}

		// One handler for all input boxes of objects: the box's Tag is its EFieldID
		private void ObjectEditing_Validating(object sender, CancelEventArgs e)
		{
			// The handler returns early while UpdateObjectGUI writes boxes, and when no object is
			// selected to receive the value.
			if (m_bGUIUpdating || ObjectsView.SelectedItems.Count == 0)
				return;

			Control			InBox = sender as Control;
			EFieldID		eFieldID = (EFieldID)Convert.ToInt32(InBox.Tag);
			CGraphicObject	Obj = ObjectsView.SelectedItems[0].Tag as CGraphicObject;

			// Invalid text cancels validation so the focus stays in the box; the ValidationError
			// overload is picked by the box's type.
			if (!Obj.Validate(eFieldID, InBox.Text))
			{
				if (InBox is ComboBox)
					ValidationError(EValidationResult.InvalidSyntax, InBox as ComboBox);
				else
					ValidationError(EValidationResult.InvalidSyntax, InBox as TextBox);

				e.Cancel = true;
			}
			else if (Obj.GetValue(eFieldID) != InBox.Text)
			{
				CDependencyWatcher	DependWatch = new CDependencyWatcher(Obj);

				Obj.SetValue(eFieldID, InBox.Text);
				// The box is rewritten with the value as the object stores it, which can differ
				// from the typed text.
				InBox.Text = Obj.GetValue(eFieldID);
				DependWatch.WatchChange(Obj, m_MacEval, m_MDC);

				UpdateAffectedObjectsViewItems(DependWatch.m_UpdateList);
				m_MacEval.SetMacroModified();
			}
		}

		private void ObjectEditing_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				ObjectEditing_Validating(sender, CE);
				break;

			// Escape restores the stored value without validating it.
			case (char)27:
				// undo: the box gets the object's value back
				if (ObjectsView.SelectedItems.Count > 0)
				{
					CGraphicObject	Obj = ObjectsView.SelectedItems[0].Tag as CGraphicObject;

					(sender as Control).Text = Obj.GetValue((EFieldID)Convert.ToInt32((sender as Control).Tag));
				}
				break;
			}
		}

		/// <summary>
		/// This delegates to the same combo entry handler the segments page uses.
		/// </summary>
		private void ObjectEditing_ComboEnter(object sender, EventArgs e)
		{
			Editing_EnterNameCombo(sender, e);
		}

		/// <summary>
		/// The whole macro is recalculated before every item is restyled, so the fonts and colors
		/// match fresh statuses. The drawing then switches to the objects page flags.
		/// </summary>
		private void ObjectsPage_Enter(object sender, EventArgs e)
		{
			UpdateSelectionForPage(EPage.Objects);

			m_MacEval.RecalculateAll();
			foreach (ListViewItem LVI in ObjectsView.Items)
				UpdateObjectsViewItem(LVI);

			m_MDC.Draw(EDrawingFlags.PageObjects);
		}

		/// <summary>
		/// Validate runs on leaving the page, so a pending box edit is applied or rejected first.
		/// </summary>
		private void ObjectsPage_Leave(object sender, EventArgs e)
		{
			Validate();
		}
	}
}
