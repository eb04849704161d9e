/*
 * Tests how segments are defined and evaluated. One test edits five segments through the Segments
 * page of a MainForm and checks their geometry, images and colours, and the order list mirroring
 * them; it then saves and reopens the file. Another shows that a stored ordering stops the order
 * list from following renames and moves. Three tests load drawings straight into a CEvaluator with
 * no form, to check arc sweep by direction and which bad definitions become errors.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	public class SegmentsPageTests
	{
		// Points A(0,0), B(100,0), E(90,50) and N(50,60); line L through (0,10)-(100,10); circle C at (50,50), radius 20
		const string sDrawing = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<WRykRysMacro><General MacroName=""Segments""/><Objects>
<Point Name=""A"" Placement=""Coordinates""><X>0</X><Y>0</Y></Point>
<Point Name=""B"" Placement=""Coordinates""><X>100</X><Y>0</Y></Point>
<Point Name=""E"" Placement=""Coordinates""><X>90</X><Y>50</Y></Point>
<Point Name=""N"" Placement=""Coordinates""><X>50</X><Y>60</Y></Point>
<Line Name=""L"" Placement=""2Points""><X>0</X><Y>10</Y><X2>100</X2><Y2>10</Y2></Line>
<Circle Name=""C"" Placement=""CenterAndRadius""><CenterX>50</CenterX><CenterY>50</CenterY><Radius>20</Radius></Circle>
</Objects><Segments>{0}</Segments><Ordering>{1}</Ordering></WRykRysMacro>";

		/// <summary>
		/// {0} takes the segment elements and {1} the ordering elements; GetTempFileName gives a
		/// fresh file name on each call.
		/// </summary>
		static string WriteDrawing(string sSegments, string sOrder)
		{
			string sFile = Path.GetTempFileName();
			File.WriteAllText(sFile, String.Format(sDrawing, sSegments, sOrder));
			return sFile;
		}

		/// <summary>
		/// An empty base object makes a straight segment between the two points; an empty direction
		/// leaves an arc without one.
		/// </summary>
		static string Seg(string sName, string sBase, string sStart, string sEnd, string sDir)
		{
			return String.Format("<Segment Name=\"{0}\"><BaseObject>{1}</BaseObject><StartPoint>{2}</StartPoint><EndPoint>{3}</EndPoint>"
								 + "<Flame>On</Flame><Direction>{4}</Direction></Segment>", sName, sBase, sStart, sEnd, sDir);
		}

		static CEvaluator LoadEvaluator(string sSegments)
		{
			// The five list views give the evaluator somewhere to put its items, so no form is
			// created; the drawing is loaded with an empty ordering.
			CEvaluator Eval = new CEvaluator(new ListView(), new ListView(), new ListView(), new ListView(), new ListView());
			Eval.Load(WriteDrawing(sSegments, ""), null);
			return Eval;
		}

		static void Click(MainForm F, string sHandler)
		{
			FormDriver.Call(F, sHandler, null, EventArgs.Empty);
		}

		// Types into a segment field and leaves it
		static void Edit(MainForm F, string sBox, string sText)
		{
			Control Box = FormDriver.Get<Control>(F, sBox);
			Box.Text = sText;
			// The name field has its own validation handler; all other fields share one.
			FormDriver.Call(F, sBox == "SegNameEd" ? "SegNameEd_Validating" : "SegmentEditing_Validating", Box, new CancelEventArgs());
		}

		// Clicks a radio button or check box as the mouse does
		static void Check(MainForm F, string sBtn)
		{
			// Runs the control's own protected OnClick, which raises its Click handlers and
			// changes the check state as a mouse click would, instead of only setting Checked.
			FormDriver.Call(FormDriver.Get<Control>(F, sBtn), "OnClick", EventArgs.Empty);
		}

		static void Select(ListView LV, int i)
		{
			// Clearing first leaves exactly one item selected.
			LV.SelectedItems.Clear();
			LV.Items[i].Selected = true;
		}

		// Names of the segments and real order items
		static string Names(ListView LV)
		{
			// Segment items carry a CSegment tag and always pass; in the order list only items
			// tagged Real pass, so virtual items are dropped.
			return String.Join(",", LV.Items.Cast<ListViewItem>().Where(LVI => !(LVI.Tag is int) || (int)LVI.Tag == (int)MainForm.ESegmentOrderType.Real).Select(LVI => LVI.Text));
		}

		static string Images(ListView LV)
		{
			return String.Join(",", LV.Items.Cast<ListViewItem>().Select(LVI => LVI.ImageIndex));
		}

		[Fact]
		public void DefineRenameMoveDeleteSaveAndLoadSegments()
		{
			string sFile = WriteDrawing("", "");
			using (MainForm F = FormDriver.Open(sFile, "SegmentsPage"))
			{
				ListView Segs = FormDriver.Get<ListView>(F, "SegmentsView");
				ListView Order = FormDriver.Get<ListView>(F, "SegOrderView");
				CEvaluator Eval = FormDriver.Get<CEvaluator>(F, "m_MacEval");

				// straight A-B, along L with the flame off, arc E-N + left, arc E-N - right, A to the line L
				string[,] Def = { { "", "A", "B" }, { "L", "A", "B" }, { "C", "E", "N" }, { "C", "E", "N" }, { "", "A", "L" } };
				string[] Btns = { "SegCompLeftRBtn", "SegFlameOnChBox", "SegDirPlusRBtn", "SegDirMinusRBtn", "SegCompLeftRBtn" };
				// Each add creates the next SegmentNNN, and the edits and the button that follow
				// apply to it.
				for (int i = 0; i < 5; i++)
				{
					Click(F, "AddSegmentBtn_Click");
					Edit(F, "SegBaseObjEd", Def[i, 0]);
					Edit(F, "SegStartPtEd", Def[i, 1]);
					Edit(F, "SegEndPtEd", Def[i, 2]);
					Check(F, Btns[i]);
				}
				// The two arcs get opposite compensations: the fourth Right, then the third Left;
				// the third stays selected, so its fields show in the editors.
				Select(Segs, 3);
				Check(F, "SegCompRightRBtn");
				Select(Segs, 2);
				Check(F, "SegCompLeftRBtn");

				Assert.Equal("Segment001,Segment002,Segment003,Segment004,Segment005", Names(Segs));
				Assert.Equal(Names(Segs), Names(Order));
				Assert.Equal("E", FormDriver.Get<ComboBox>(F, "SegStartPtEd").Text);
				Assert.True(FormDriver.Get<RadioButton>(F, "SegDirPlusRBtn").Checked);
				CSegment[] S = new CSegment[5];
				for (int i = 0; i < 5; i++)
					S[i] = Segs.Items[i].Tag as CSegment;
				// The straight and line-based segments use image 0; the + arc gets 2 and the − arc
				// 3.
				Assert.Equal("0,0,2,3,0", Images(Segs));
				Assert.Equal("N", Segs.Items[3].SubItems[2].Text);
				Assert.Equal(FormDriver.Get<System.Drawing.Color>(F, "m_clrValidItem"), Segs.Items[3].ForeColor);
				// an end point that is not a point makes the segment invalid
				Assert.Equal(FormDriver.Get<System.Drawing.Color>(F, "m_clrInvalidItem"), Segs.Items[4].ForeColor);
				// Segment005 ends on L, which is a line, so its status is Error.
				Assert.Equal(EEvaluationStatus.Error, S[4].m_eEvalStatus);
				// by hand: A-B along L is (0,10)-(100,10); E, N project onto C at 0 and 90 degrees: (70,50), (50,70)
				Assert.Equal(new double[] { 0, 10, 100, 10 }, new double[] { S[1].m_dX1, S[1].m_dY1, S[1].m_dX2, S[1].m_dY2 });
				// S[2] starts at (70,50) and ends at (50,70).
				Assert.Equal(70.0, S[2].m_dX1, 9);
				Assert.Equal(70.0, S[2].m_dY2, 9);
				Assert.Equal(Math.PI / 2, S[2].m_dSweepAngle, 9);
				Assert.Equal(-3 * Math.PI / 2, S[3].m_dSweepAngle, 9);
				// The flame box click turned Segment002's flame off.
				Assert.False(S[1].m_bFlame);

				// both compensation buttons follow one flag
				Click(F, "ShowCompBtn1_Click");
				Assert.Equal(EDrawingFlags.ShowCompensation, FormDriver.Get<EDrawingFlags>(F, "m_ShowCompFlag"));
				foreach (string sBtn in new string[] { "ShowCompBtn1", "ShowCompBtn2" })
					Assert.True(FormDriver.Get<CheckBox>(F, sBtn).Checked && FormDriver.Get<CheckBox>(F, sBtn).ImageIndex == 3);
				// A second click clears the flag and both buttons, and the image goes back to 2.
				Click(F, "ShowCompBtn1_Click");
				Assert.False(FormDriver.Get<CheckBox>(F, "ShowCompBtn2").Checked);
				Assert.Equal(2, FormDriver.Get<CheckBox>(F, "ShowCompBtn2").ImageIndex);

				// rename, move, delete, with virtual segments in the order list as the Order page leaves them
				Eval.UpdateVirtualSegments();
				Assert.True(Order.Items.Count > 5);
				Select(Segs, 0);
				Edit(F, "SegNameEd", "Cut1");
				// Traced from the expected names: the new segment is appended, two ups put it
				// between Segment003 and Segment004, deleting it leaves Segment004 selected, and
				// the last up moves Segment004 above Segment003.
				Click(F, "AddSegmentBtn_Click");
				Click(F, "UpSegmentBtn_Click");
				Click(F, "UpSegmentBtn_Click");
				Click(F, "DeleteSegmentBtn_Click");
				Click(F, "UpSegmentBtn_Click");
				Assert.Equal("Cut1,Segment002,Segment004,Segment003,Segment005", Names(Segs));
				// Real order items follow the rename and the moves, with the virtual ones still
				// between them.
				Assert.Equal(Names(Segs), Names(Order));

				// a harmless slip: a name that is taken is refused
				Assert.Single(FormDriver.Answering(DialogResult.OK, () => Edit(F, "SegNameEd", "Segment003")));
				// The refused rename leaves the segment's name unchanged.
				Assert.Equal("Segment004", S[3].m_sName);

				// saving warns of the invalid segment
				Eval.m_sFileName = sFile;
				// The save reports the invalid Segment005 once; answering Yes saves anyway, as the
				// reopened file shows.
				Assert.Equal(new string[] { MacEditConst.GetString("_ErrSegmentEvaluation") },
							 FormDriver.Answering(DialogResult.Yes, () => Click(F, "SaveMenuItem_Click")));
			}

			using (MainForm F = FormDriver.Open(sFile, "SegmentsPage"))
			{
				ListView Segs = FormDriver.Get<ListView>(F, "SegmentsView");
				Assert.Equal("Cut1,Segment002,Segment004,Segment003,Segment005", Names(Segs));
				Assert.Equal(Names(Segs), Names(FormDriver.Get<ListView>(F, "SegOrderView")));
				// Segment004 now comes before Segment003, so the arc images come in the order 3,
				// 2.
				Assert.Equal("0,0,3,2,0", Images(Segs));
				string sFields = "";
				foreach (ListViewItem LVI in Segs.Items)
				{
					CSegment Seg = LVI.Tag as CSegment;
					sFields += String.Format("{0} {1}-{2} {3} {4} {5} {6};", Seg.m_sBaseObject, Seg.m_sStartPt, Seg.m_sEndPt,
											 Seg.m_eDirection, Seg.m_eCompensation, Seg.m_bFlame, Seg.m_eEvalStatus);
				}
				// The straight segments keep direction Unknown, the line-based one has no
				// compensation and its flame off, and the invalid segment reloads with status
				// Error.
				Assert.Equal(" A-B Unknown Left True Evaluated;L A-B Unknown None False Evaluated;C E-N Negative Right True Evaluated;"
							 + "C E-N Positive Left True Evaluated; A-L Unknown Left True Error;", sFields);
			}
		}

		[Fact]
		public void ArcDirectionGivesSweep()
		{
			// P and M run from E to N in opposite directions on C, F starts and ends at N, and U
			// has no direction.
			CEvaluator Eval = LoadEvaluator(Seg("P", "C", "E", "N", "+") + Seg("M", "C", "E", "N", "-")
											+ Seg("F", "C", "N", "N", "-") + Seg("U", "C", "E", "N", ""));
			CSegment P = Eval.GetSegment("P"), M = Eval.GetSegment("M");

			// positive runs counterclockwise from 0 to 90 degrees, negative clockwise the long way round
			Assert.Equal(Math.PI / 2, P.m_dSweepAngle, 9);
			// Arc length is radius times sweep: 20 × π/2 ≈ 31.416.
			Assert.Equal(20 * Math.PI / 2, P.GetAttribValue(EFieldID.SegmentLength, out bool bOK), 9);
			Assert.Equal(180.0, P.m_dTanAngle, 9);
			Assert.Equal(-3 * Math.PI / 2, M.m_dSweepAngle, 9);
			Assert.Equal(360.0, M.m_dTanAngle, 9);
			// Both directions project E and N onto C in the same way, to (70,50) and (50,70);
			// rounding to 9 places absorbs floating-point error.
			Assert.Equal(new double[] { 70, 50, 50, 70 }, new double[] { Math.Round(M.m_dX1, 9), Math.Round(M.m_dY1, 9), Math.Round(M.m_dX2, 9), Math.Round(M.m_dY2, 9) });
			// the same start and end point make a full circle; an arc needs a direction
			Assert.Equal(-2 * Math.PI, Eval.GetSegment("F").m_dSweepAngle, 9);
			Assert.Equal(EEvaluationStatus.Error, Eval.GetSegment("U").m_eEvalStatus);
		}

		[Fact]
		public void SegmentOnWrongObjectsIsInvalid()
		{
			// OnPoint is based on a point, OnNothing on the undefined name Q, ToLine ends on a
			// line, and Zero starts and ends at A with no base object; Good is a plain A-B
			// straight.
			CEvaluator Eval = LoadEvaluator(Seg("OnPoint", "A", "A", "B", "") + Seg("OnNothing", "Q", "A", "B", "")
											+ Seg("ToLine", "", "A", "L", "") + Seg("Zero", "", "A", "A", "") + Seg("Good", "", "A", "B", ""));

			foreach (string sName in new string[] { "OnPoint", "OnNothing", "ToLine", "Zero" })
				Assert.Equal(EEvaluationStatus.Error, Eval.GetSegment(sName).m_eEvalStatus);
			Assert.Equal(EEvaluationStatus.Evaluated, Eval.GetSegment("Good").m_eEvalStatus);
		}

		[Fact]
		public void OrderListStopsFollowingOnceReordered()
		{
			// the order was changed on the Order page: S1 before S2
			string sOrder = "<Segment Name=\"S1\"/><Segment Name=\"S2\"/>";
			// The segments are listed S2 then S1, while the stored ordering lists S1 then S2.
			using (MainForm F = FormDriver.Open(WriteDrawing(Seg("S2", "L", "B", "A", "") + Seg("S1", "", "A", "B", ""), sOrder), "SegmentsPage"))
			{
				ListView Segs = FormDriver.Get<ListView>(F, "SegmentsView");
				ListView Order = FormDriver.Get<ListView>(F, "SegOrderView");

				// Renaming S1 to R1, moving it up, and adding then deleting a segment change only
				// the segments list; the order list keeps S1 and S2.
				Select(Segs, 1);
				Edit(F, "SegNameEd", "R1");
				Click(F, "UpSegmentBtn_Click");
				Click(F, "AddSegmentBtn_Click");
				Click(F, "DeleteSegmentBtn_Click");
				Assert.Equal("R1,S2", Names(Segs));
				Assert.Equal("S1,S2", Names(Order));

				// saving reports the order item whose segment is gone
				bool bOK = true;
				// CheckCompensation reports the order item whose segment no longer exists;
				// answering No makes it return false and leaves that item, S1, selected.
				Assert.Equal(new string[] { MacEditConst.GetString("_ErrSegmentEvaluation") },
							 FormDriver.Answering(DialogResult.No, () => bOK = (bool)FormDriver.Call(F, "CheckCompensation")));
				Assert.False(bOK);
				Assert.Equal("S1", Order.SelectedItems[0].Text);
			}
		}
	}
}
