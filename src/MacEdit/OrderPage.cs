/*
 * Keeps the segment-order list in step with the evaluator: each item's Tag marks it real or
 * virtual, and every add, delete, rename or move of a real item is followed by OrderPage_Enter,
 * which refreshes the virtual segments, restyles all items and redraws. Selecting an item copies
 * its name into the editor and, while the page is shown, updates the drawing selection. Playing
 * the burning runs a background thread that marshals PlayBurnSegment onto the UI thread with a
 * growing index; m_PlayBurningThread is the shared stop flag, so nulling it ends the loop and
 * turns calls still queued into no-ops.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	public partial class MainForm : Form
	{
		// Pause between two segments while the burning is played [ms]
		private const int PlayBurnPause = 500;

		private bool IsVirtualOrderItem(ListViewItem LVI)
		{
			return Convert.ToInt32(LVI.Tag) == (int)ESegmentOrderType.Virtual;
		}

		/// <summary>
		/// Virtual items get icon 4 and the virtual look whether evaluated or not; a real item gets
		/// icon 0, or for an arc 1 plus its direction's numeric value (direction value 2 gives icon
		/// 3), and the valid look only when its segment is evaluated. A name with no segment leaves
		/// blank points and the invalid look.
		/// </summary>
		private void UpdateSegOrderViewItem(ListViewItem LVI)
		{
			CSegment	Seg = IsVirtualOrderItem(LVI) ? null : m_MacEval.GetSegment(LVI.Text);

			LVI.SubItems[1].Text = (Seg != null) ? Seg.m_sStartPt : "";
			LVI.SubItems[2].Text = (Seg != null) ? Seg.m_sEndPt : "";

			if (IsVirtualOrderItem(LVI))
			{
				LVI.ImageIndex = 4;
				LVI.Font = m_fntVirtualItem;
				LVI.ForeColor = m_clrVirtualItem;
				return;
			}

			// 0 straight, 1 arc, 2 arc +, 3 arc -
			if (Seg != null && Seg.m_eSegType == ESegmentType.Arc)
				LVI.ImageIndex = 1 + (int)Seg.m_eDirection;
			else
				LVI.ImageIndex = 0;

			if (Seg != null && Seg.m_eEvalStatus == EEvaluationStatus.Evaluated)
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
		/// The editor is validated first so a refused name is never inserted; the editor keeps the
		/// focus instead.
		/// </summary>
		private void AddSegOrderBtn_Click(object sender, EventArgs e)
		{
			ListViewItem		LVI;
			CancelEventArgs		CE = new CancelEventArgs();
			string				sNewName;
			int					iIdx = SegOrderView.Items.Count;

			// Check of the old data
			OrderSegNameEd_Validating(OrderSegNameEd, CE);

			if (CE.Cancel)
			{
				OrderSegNameEd.Focus();
				return;
			}

			// With a selection the new item goes right after it under a generated name; otherwise
			// it goes at the end, named after the typed segment, which the validation above
			// guarantees GetSegment finds when the text is non-empty.
			if (SegOrderView.SelectedItems.Count > 0)
			{
				iIdx = SegOrderView.SelectedIndices[0] + 1;
				sNewName = GenOrderedSegmentName();
			}
			else
			if (OrderSegNameEd.Text.Length > 0)
				sNewName = m_MacEval.GetSegment(OrderSegNameEd.Text).m_sName;
			else
				sNewName = GenOrderedSegmentName();

			LVI = SegOrderView.Items.Insert(iIdx, sNewName);
			LVI.SubItems.Add("");
			LVI.SubItems.Add("");
			LVI.Tag = (int)ESegmentOrderType.Real;

			OrderPage_Enter(sender, e);
			m_MacEval.SetMacroModified();

			// Clearing first leaves the new item as the only selection, and its selection change
			// copies its name into the editor.
			SegOrderView.SelectedItems.Clear();
			LVI.Selected = true;
			SegOrderView.FocusedItem = LVI;
		}

		/// <summary>
		/// Only a real item is deleted. The item that slid into its place is selected next, else
		/// the new last one: deleting index 2 of three selects index 1, and deleting the only item
		/// gives -1, so the editor is cleared.
		/// </summary>
		private void DeleteSegOrderBtn_Click(object sender, EventArgs e)
		{
			if (SegOrderView.SelectedItems.Count > 0  &&  !IsVirtualOrderItem(SegOrderView.SelectedItems[0]))
			{
				int		iSelIdx = SegOrderView.SelectedIndices[0];

				SegOrderView.Items.RemoveAt(iSelIdx);
				OrderPage_Enter(sender, e);

				// Select the next item
				if (iSelIdx >= SegOrderView.Items.Count)
					iSelIdx = SegOrderView.Items.Count - 1;

				if (iSelIdx >= 0)
				{
					SegOrderView.Items[iSelIdx].Selected = true;
					SegOrderView.Items[iSelIdx].Focused = true;
				}
				else
					OrderSegNameEd.Text = "";

				m_MacEval.SetMacroModified();
			}
		}

		// Moves the selected real item before (iDir -1) or after (iDir +1) its real neighbour
		private void MoveSegOrderItem(int iDir)
		{
			if (SegOrderView.SelectedItems.Count > 0  &&  !IsVirtualOrderItem(SegOrderView.SelectedItems[0]))
			{
				ListViewItem	LVI = SegOrderView.SelectedItems[0];
				// The step skips virtual neighbours. With real R0, virtual V1, real R2, moving R0
				// down reaches index 2; once R0 is removed the list is V1, R2, and inserting at 2
				// gives V1, R2, R0. Removal shifts only the items after LVI, so the same i works
				// in both directions.
				int				i = LVI.Index + iDir;

				// virtual moves follow from the real items
				while (i >= 0  &&  i < SegOrderView.Items.Count  &&  IsVirtualOrderItem(SegOrderView.Items[i]))
					i += iDir;

				// No real neighbour in that direction leaves the list unchanged.
				if (i >= 0  &&  i < SegOrderView.Items.Count)
				{
					LVI.Remove();
					SegOrderView.Items.Insert(i, LVI);
					OrderPage_Enter(this, EventArgs.Empty);
					LVI.Selected = true;
					m_MacEval.SetMacroModified();
				}
			}
		}

		private void UpSegOrderBtn_Click(object sender, EventArgs e)
		{
			MoveSegOrderItem(-1);
		}

		private void DownSegOrderBtn_Click(object sender, EventArgs e)
		{
			MoveSegOrderItem(1);
		}

		private void SegOrderView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			if (e.IsSelected)
				OrderSegNameEd.Text = e.Item.Text;
			else
				OrderSegNameEd.Text = "";

			if (MainTabCtrl.SelectedTab == OrderPage)
			{
				UpdateSelectionForPage(EPage.SegOrder);
				m_MDC.Draw(EDrawingFlags.UseLastFlags);
			}
		}

		private void OrderSegNameEd_Validating(object sender, CancelEventArgs e)
		{
			CSegment		Seg = m_MacEval.GetSegment(OrderSegNameEd.Text);
			ListViewItem	LVI = null;

			if (SegOrderView.SelectedItems.Count > 0)
				LVI = SegOrderView.SelectedItems[0];

			// virtual items are not edited by hand
			if (LVI != null  &&  IsVirtualOrderItem(LVI))
				return;

			// Unknown text is refused when an item is selected (even empty text) or when anything
			// was typed; empty text with no selection passes, and Seg is then not read because LVI
			// is null.
			if (Seg == null  &&  (LVI != null  ||  OrderSegNameEd.Text.Length > 0))
			{
				ValidationError(EValidationResult.InvalidSyntax, OrderSegNameEd);
				e.Cancel = true;
				return;
			}

			// The case-sensitive compare rewrites item and editor with the segment's own spelling
			// whenever the two differ at all.
			if (LVI != null  &&  String.Compare(LVI.Text, Seg.m_sName, false) != 0)
			{
				LVI.Text = Seg.m_sName;
				OrderSegNameEd.Text = Seg.m_sName;
				OrderPage_Enter(sender, e);
				m_MacEval.SetMacroModified();
			}
		}

		/// <summary>
		/// Enter runs the same validation as leaving the box, ignoring whether it cancelled; Escape
		/// restores the selected item's name.
		/// </summary>
		private void OrderSegNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
			case (char)13:
				CancelEventArgs		CE = new CancelEventArgs();

				OrderSegNameEd_Validating(OrderSegNameEd, CE);
				break;

			case (char)27:
				if (SegOrderView.SelectedItems.Count > 0)
					OrderSegNameEd.Text = SegOrderView.SelectedItems[0].Text;
				else
					OrderSegNameEd.Text = "";
				break;
			}
		}

		private void OrderSegNameEd_ComboEnter(object sender, EventArgs e)
		{
			Editing_EnterNameCombo(sender, e);
		}

		private void OrderPage_Enter(object sender, EventArgs e)
		{
			m_MacEval.UpdateVirtualSegments();

			foreach (ListViewItem LVI in SegOrderView.Items)
				UpdateSegOrderViewItem(LVI);

			UpdateSelectionForPage(EPage.SegOrder);
			m_MDC.Draw(EDrawingFlags.PageSegOrder | EDrawingFlags.ShowVirtSegs | m_ShowCompFlag);
		}

		private void OrderPage_Leave(object sender, EventArgs e)
		{
			PlayBurnChBox.Checked = false;
		}

		private void ShowCompBtn2_Click(object sender, EventArgs e)
		{
			ToggleShowCompensation();
			m_MDC.Draw(EDrawingFlags.PageSegOrder | EDrawingFlags.ShowVirtSegs | m_ShowCompFlag);
		}

		/// <summary>
		/// A thread is started only when none is registered; as a background thread it does not
		/// keep the process alive.
		/// </summary>
		private void PlayBurnChBox_CheckedChanged(object sender, EventArgs e)
		{
			PlayBurnChBox.ImageIndex = PlayBurnChBox.Checked ? 1 : 0;

			if (!PlayBurnChBox.Checked)
				StopPlayBurnThread();
			else
			if (m_PlayBurningThread == null)
			{
				m_PlayBurningThread = new Thread(new ThreadStart(PlayBurning));
				m_PlayBurningThread.IsBackground = true;
				m_PlayBurningThread.Start();
			}
		}

		// Walks the ordered items, has the form select them one after the other
		private void PlayBurning()
		{
			try
			{
				// The loop lasts while this thread is still the registered one. Invoke waits until
				// PlayBurnSegment has run on the UI thread; the index grows without limit because
				// PlayBurnSegment ends the playing past the last item, and Interrupt wakes the
				// sleep with ThreadInterruptedException.
				for (int i = 0; m_PlayBurningThread == Thread.CurrentThread; i++)
				{
					Invoke(new PlayBurnSegmentCallback(PlayBurnSegment), i);
					Thread.Sleep(PlayBurnPause);
				}
			}
			catch (ThreadInterruptedException)
			{
			}
			catch (InvalidOperationException)
			{
				// the window was closed meanwhile
			}
		}

		// Does not wait for the thread, which may be waiting in Invoke for this very thread
		private void StopPlayBurnThread()
		{
			// The field is cleared before interrupting, so the loop check and any queued
			// PlayBurnSegment already see the stop.
			Thread		PlayThread = m_PlayBurningThread;

			m_PlayBurningThread = null;

			if (PlayThread != null)
				PlayThread.Interrupt();
		}

		private int GetVirtualIndex(int iListIdx)
		{
			int		iVirtIdx = 0;

			for (int i = 0; i < iListIdx; i++)
			{
				if (IsVirtualOrderItem(SegOrderView.Items[i]))
					iVirtIdx++;
			}
			return iVirtIdx;
		}

		/// <summary>
		/// The list index of the n-th virtual item, or -1 if there are fewer; the post-decrement
		/// compares before counting, so 1 on real, virtual, real, virtual returns 3.
		/// </summary>
		private int GetVirtualItemIndex(int iVirtIdx)
		{
			for (int i = 0; i < SegOrderView.Items.Count; i++)
			{
				if (IsVirtualOrderItem(SegOrderView.Items[i])  &&  iVirtIdx-- == 0)
					return i;
			}
			return -1;
		}

		// Selects the ordered item iItem, past the last one ends the playing
		private void PlayBurnSegment(int iItem)
		{
			// a call of a thread already stopped
			if (m_PlayBurningThread == null)
				return;

			// Unchecking raises CheckedChanged, which stops the thread: with 5 items, index 5 ends
			// the playing.
			if (iItem < SegOrderView.Items.Count)
			{
				SegOrderView.SelectedItems.Clear();
				SegOrderView.Items[iItem].Selected = true;
				SegOrderView.Items[iItem].EnsureVisible();
			}
			else
				PlayBurnChBox.Checked = false;
		}
	}
}
