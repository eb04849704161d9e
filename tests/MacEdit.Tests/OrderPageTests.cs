/*
 * Drives a MainForm on its Order page through FormDriver, which reads private fields and calls
 * private handlers by name, against a three-segment macro written to the temp folder. One test
 * builds and edits the cutting order, plays burning on the form's thread and stops it three ways,
 * then saves and reopens the file. Another runs MacEdit.exe with -g and reads back its binary burn
 * records. The third fills the order list directly and checks how entering the page rebuilds
 * virtual items and maps their indexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	// The Order page: cutting order, virtual moves, play burning and the burn path (-g).
	public class OrderPageTests
	{
		// S1 (0,0)-(W,0) left, S2 (W,0)-(W,50) right, S3 arc + on C1 (centre (0,50), r 30) from (30,50) to (0,80) left
		const string Macro = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<WRykRysMacro><General MacroName=""Three"" />
<Parameters><Parameter Name=""W""><Unit>[mm]</Unit><DefaultValue>100</DefaultValue></Parameter></Parameters>
<Objects>
<Point Name=""P1"" Placement=""Coordinates""><X>0</X><Y>0</Y></Point><Point Name=""P2"" Placement=""Coordinates""><X>W</X><Y>0</Y></Point>
<Point Name=""P3"" Placement=""Coordinates""><X>W</X><Y>50</Y></Point><Point Name=""P4"" Placement=""Coordinates""><X>30</X><Y>50</Y></Point>
<Point Name=""P5"" Placement=""Coordinates""><X>0</X><Y>80</Y></Point>
<Circle Name=""C1"" Placement=""CenterAndRadius""><CenterX>0</CenterX><CenterY>50</CenterY><Radius>30</Radius></Circle>
</Objects><Segments>
<Segment Name=""S1""><StartPoint>P1</StartPoint><EndPoint>P2</EndPoint><Flame>On</Flame><Compensation>Left</Compensation></Segment>
<Segment Name=""S2""><StartPoint>P2</StartPoint><EndPoint>P3</EndPoint><Flame>On</Flame><Compensation>Right</Compensation></Segment>
<Segment Name=""S3""><BaseObject>C1</BaseObject><StartPoint>P4</StartPoint><EndPoint>P5</EndPoint><Flame>On</Flame><Direction>+</Direction><Compensation>Left</Compensation></Segment>
</Segments><Ordering>ORDER</Ordering></WRykRysMacro>";

		/// <summary>
		/// Each name becomes a Segment element in place of the ORDER placeholder, so with no names
		/// the Ordering element is left empty. The file goes to the temp folder under the given
		/// name and is overwritten if present.
		/// </summary>
		static string WriteMacro(string sName, params string[] Order)
		{
			string sFile = Path.Combine(Path.GetTempPath(), sName);
			string sOrder = "";
			foreach (string s in Order)
				sOrder += "<Segment Name=\"" + s + "\" />";
			File.WriteAllText(sFile, Macro.Replace("ORDER", sOrder));
			return sFile;
		}

		// The list as "S1 v S3": "v" for a virtual item
		static string Items(MainForm Form)
		{
			List<string> L = new List<string>();
			// Items whose Tag equals the Virtual order type come out as "v" whatever their text,
			// so the assertions do not depend on how a virtual item is labelled.
			foreach (ListViewItem LVI in FormDriver.Get<ListView>(Form, "SegOrderView").Items)
				L.Add(Convert.ToInt32(LVI.Tag) == (int)MainForm.ESegmentOrderType.Virtual ? "v" : LVI.Text);
			return String.Join(" ", L.ToArray());
		}

		static void Click(MainForm Form, string sHandler)
		{
			// Handlers get a null sender and empty arguments, as a button click would pass them,
			// and the form never has to be shown.
			FormDriver.Call(Form, sHandler, null, EventArgs.Empty);
		}

		/// <summary>
		/// Runs the message loop every 10 ms until the condition holds or 10 seconds pass, so
		/// window messages queued while the play thread runs get handled; the last assert checks
		/// the condition once more, so a timeout fails the test.
		/// </summary>
		static void Pump(Func<bool> Until)
		{
			Stopwatch SW = Stopwatch.StartNew();
			while (!Until() && SW.ElapsedMilliseconds < 10000)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(Until());
		}

		[Fact]
		public void OrderPlaySaveAndLoad()
		{
			string sFile = WriteMacro("MacEditOrderTest.wrm");
			using (MainForm Form = FormDriver.Open(sFile, "OrderPage"))
			{
				ListView View = FormDriver.Get<ListView>(Form, "SegOrderView");
				ComboBox NameEd = FormDriver.Get<ComboBox>(Form, "OrderSegNameEd");
				CheckBox PlayBox = FormDriver.Get<CheckBox>(Form, "PlayBurnChBox");

				// the typed name with nothing selected, then a generated one after the selection, renamed
				NameEd.Text = "S1";
				Click(Form, "AddSegOrderBtn_Click");
				Click(Form, "AddSegOrderBtn_Click");
				// Segment002 names no segment in the macro, so its item is drawn in the
				// invalid-item font.
				Assert.Equal("S1 Segment002", Items(Form));
				Assert.Equal(FormDriver.Get<System.Drawing.Font>(Form, "m_fntInvalidItem"), View.Items[1].Font);
				NameEd.Text = "P1";
				// P1 is a point, not a segment, so validating that name shows exactly one message,
				// answered with OK.
				Assert.Single(FormDriver.Answering(DialogResult.OK, () => FormDriver.Call(Form, "OrderSegNameEd_Validating", NameEd, new System.ComponentModel.CancelEventArgs())));
				NameEd.Text = "s3";
				// Enter (char 13) commits "s3", which is listed as S3; S1 ends at (100,0) and S3
				// starts at (30,50), so a virtual item now sits between them.
				FormDriver.Call(Form, "OrderSegNameEd_KeyPress", NameEd, new KeyPressEventArgs((char)13));
				Assert.Equal("S1 v S3", Items(Form));
				// The sub-items show the segment's start and end point names, P4 and P5.
				Assert.Equal(new string[] { "S3", "P4", "P5" }, new string[] { View.Items[2].Text, View.Items[2].SubItems[1].Text, View.Items[2].SubItems[2].Text });
				Assert.Equal(2, View.Items[2].ImageIndex);
				Assert.Equal(4, View.Items[1].ImageIndex);
				Assert.Equal(FormDriver.Get<System.Drawing.Font>(Form, "m_fntVirtualItem"), View.Items[1].Font);
				View.SelectedItems.Clear();
				NameEd.Text = "S2";
				// With the selection cleared, S2 is appended; S3 ends at (0,80) and S2 starts at
				// (100,0), so another virtual item is put before it.
				Click(Form, "AddSegOrderBtn_Click");
				Assert.Equal("S1 v S3 v S2", Items(Form));

				// S2 up: S1 S2 meet, the move goes between S2 and S3; the virtual item is not moved
				Click(Form, "UpSegOrderBtn_Click");
				// S1 ends where S2 starts, at (100,0), so no virtual item goes between them; S2
				// ends at (100,50) and S3 starts at (30,50), so one goes there.
				Assert.Equal("S1 S2 v S3", Items(Form));
				// Moving up and deleting the selected virtual item both leave the list as it was.
				View.Items[2].Selected = true;
				Click(Form, "UpSegOrderBtn_Click");
				Click(Form, "DeleteSegOrderBtn_Click");
				Assert.Equal("S1 S2 v S3", Items(Form));
				// The earlier edits have marked the macro as modified.
				Assert.True(FormDriver.Get<CEvaluator>(Form, "m_MacEval").m_bModified);

				// compensation shown in both boxes
				Click(Form, "ShowCompBtn2_Click");
				// Clicking the second button also checks the first, and both buttons work from the
				// one m_ShowCompFlag value.
				Assert.True(FormDriver.Get<CheckBox>(Form, "ShowCompBtn1").Checked);
				Assert.Equal(3, FormDriver.Get<CheckBox>(Form, "ShowCompBtn2").ImageIndex);
				Assert.Equal(EDrawingFlags.ShowCompensation, FormDriver.Get<EDrawingFlags>(Form, "m_ShowCompFlag"));

				// played to the end: each item selected in turn, then the box unchecks itself
				List<string> Played = new List<string>();
				// Records each newly selected item in the same "v" notation as Items, giving the
				// sequence that play walks through.
				View.ItemSelectionChanged += (s, e) => { if (e.IsSelected) Played.Add(Convert.ToInt32(e.Item.Tag) == (int)MainForm.ESegmentOrderType.Virtual ? "v" : e.Item.Text); };
				PlayBox.Checked = true;
				Assert.Equal(1, PlayBox.ImageIndex);
				// Play unchecks the box itself after the last item; the wait allows up to 10
				// seconds for that.
				Pump(() => !PlayBox.Checked);
				Assert.Equal("S1 S2 v S3", String.Join(" ", Played.ToArray()));
				Assert.Equal(0, PlayBox.ImageIndex);
				// The last played item, S3, is left selected in the evaluator.
				Assert.True(FormDriver.Get<CEvaluator>(Form, "m_MacEval").GetSegment("S3").m_bSelected);

				// stopped midway by unchecking, then by leaving the page: nothing more is selected
				foreach (string sHandler in new string[] { "", "OrderPage_Leave" })
				{
					Played.Clear();
					PlayBox.Checked = true;
					// The thread is captured before stopping, because stopping sets the field to
					// null and the test must still wait for the thread to end.
					Thread T = FormDriver.Get<Thread>(Form, "m_PlayBurningThread");
					Pump(() => Played.Count == 2);
					if (sHandler == "")
						PlayBox.Checked = false;
					else
						Click(Form, sHandler);
					Assert.False(PlayBox.Checked);
					// The field is cleared at once, before the thread has finished.
					Assert.Null(FormDriver.Get<Thread>(Form, "m_PlayBurningThread"));
					// Once the thread has exited the count is still 2, so no item was selected
					// after stopping.
					Pump(() => !T.IsAlive);
					Assert.Equal(2, Played.Count);
				}

				// Setting the file name makes the save write back to the temp macro that is
				// reopened below.
				FormDriver.Get<CEvaluator>(Form, "m_MacEval").m_sFileName = sFile;
				Click(Form, "SaveMenuItem_Click");
				// Saving clears the modified flag.
				Assert.False(FormDriver.Get<CEvaluator>(Form, "m_MacEval").m_bModified);

				// closing the window while playing stops the thread without waiting on it
				PlayBox.Checked = true;
				Thread Last = FormDriver.Get<Thread>(Form, "m_PlayBurningThread");
				Form.Close();
				// Close clears the thread field at once; the test then waits for the old thread to
				// finish on its own.
				Assert.Null(FormDriver.Get<Thread>(Form, "m_PlayBurningThread"));
				Pump(() => !Last.IsAlive);
			}
			// Reopening the saved file shows the same order, virtual item included.
			using (MainForm Form = FormDriver.Open(sFile, "OrderPage"))
				Assert.Equal("S1 S2 v S3", Items(Form));
			File.Delete(sFile);
		}

		/// <summary>
		/// Runs MacEdit.exe from the test's base directory under mono with the macro, any extra
		/// arguments and -g pointing at a .bin file beside the macro, waiting up to 60 seconds. A
		/// missing output file fails the test and shows the standard error text. The file is then
		/// read as back-to-back records, each widened into 11 doubles, and deleted.
		/// </summary>
		static List<double[]> RunBurnPath(string sMacro, params string[] Args)
		{
			string sBin = Path.ChangeExtension(sMacro, ".bin");
			string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MacEdit.exe");
			// Redirecting standard error needs UseShellExecute set to false.
			Process P = Process.Start(new ProcessStartInfo("mono", "\"" + sExe + "\" \"" + sMacro + "\" " + String.Join(" ", Args) + " -g \"" + sBin + "\"") { UseShellExecute = false, RedirectStandardError = true });
			Assert.True(P.WaitForExit(60000));
			Assert.True(File.Exists(sBin), sExe + P.StandardError.ReadToEnd());

			// a record: 7 doubles, 2 ints, 2 uints
			List<double[]> Recs = new List<double[]>();
			// Reads until the position reaches the length, so the file has to hold whole 72-byte
			// records (7 × 8 + 4 × 4).
			using (BinaryReader Rd = new BinaryReader(File.OpenRead(sBin)))
				while (Rd.BaseStream.Position < Rd.BaseStream.Length)
				{
					double[] R = new double[11];
					for (int i = 0; i < 7; i++)
						R[i] = Rd.ReadDouble();
					// The int and uint fields go into slots 7 to 10 as doubles, so a single array
					// can be compared with the expected values.
					R[7] = Rd.ReadInt32();
					R[8] = Rd.ReadInt32();
					R[9] = Rd.ReadUInt32();
					R[10] = Rd.ReadUInt32();
					Recs.Add(R);
				}
			File.Delete(sBin);
			return Recs;
		}

		static void AssertRecord(double[] Expected, double[] Rec)
		{
			// Only the first Expected.Length fields are compared, each to 6 decimal places, so a
			// shorter array checks a prefix, as the four-value coordinate checks do.
			for (int i = 0; i < Expected.Length; i++)
				Assert.Equal(Expected[i], Rec[i], 6);
		}

		[Fact]
		public void BurnPathRecordsFollowTheOrder()
		{
			// Order S1, S3, S2: S1 ends at (100,0) but S3 starts at (30,50), and S3 ends at (0,80)
			// but S2 starts at (100,0), so two moves join the three segments, five records in all.
			string sMacro = WriteMacro("MacEditBurnTest.wrm", "S1", "S3", "S2");
			// The expected move record has zeros in its coordinate fields.
			double[] Move = { 0, 0, 0, 0, 0, 0, 1e30, 0, 0, 0, 0 };
			// Fields 0 to 5 of the arc trace out as start (30,50), end minus start (0−30, 80−50) =
			// (−30,30), and centre minus start (0−30, 50−50) = (−30,0).
			double[] Arc = { 30, 50, -30, 30, -30, 0, 1, -1, 0, 0, 0 };

			List<double[]> Recs = RunBurnPath(sMacro);
			Assert.Equal(5, Recs.Count);
			// S1 gives start (0,0) and offset (100,0) to its end; field 7 is −1 for the Left
			// segments S1 and S3 and 1 for the Right segment S2.
			AssertRecord(new double[] { 0, 0, 100, 0, 0, 0, 0, -1, 0, 0, 0 }, Recs[0]);
			AssertRecord(Move, Recs[1]);
			AssertRecord(Arc, Recs[2]);
			AssertRecord(Move, Recs[3]);
			AssertRecord(new double[] { 100, 0, 0, 50, 0, 0, 0, 1, 0, 0, 0 }, Recs[4]);

			// W from the values file moves P2 and P3
			string sValues = Path.Combine(Path.GetTempPath(), "MacEditBurnValues.txt");
			// -i reads parameter values from this file; W 120 replaces the default of 100.
			File.WriteAllText(sValues, "W 120\r\n");
			Recs = RunBurnPath(sMacro, "-i", "\"" + sValues + "\"");
			Assert.Equal(5, Recs.Count);
			// P2 and P3 move to x 120, changing S1's offset and S2's start, while the arc uses
			// only fixed points and stays the same.
			AssertRecord(new double[] { 0, 0, 120, 0, 0, 0, 0, -1, 0, 0, 0 }, Recs[0]);
			AssertRecord(Arc, Recs[2]);
			AssertRecord(new double[] { 120, 0, 0, 50, 0, 0, 0, 1, 0, 0, 0 }, Recs[4]);
			File.Delete(sValues);
			File.Delete(sMacro);
		}

		[Fact]
		public void VirtualMovesAndIndexMapping()
		{
			string sFile = WriteMacro("MacEditVirtTest.wrm");
			using (MainForm Form = FormDriver.Open(sFile, "OrderPage"))
			{
				ListView View = FormDriver.Get<ListView>(Form, "SegOrderView");
				CEvaluator Eval = FormDriver.Get<CEvaluator>(Form, "m_MacEval");
				// Fill replaces the list with real and virtual items as written, "v" marking
				// virtual, then enters the page so the form rebuilds the virtual items from the
				// geometry.
				Action<string> Fill = delegate(string sItems)
				{
					View.Items.Clear();
					foreach (string s in sItems.Split(' '))
						View.Items.Add(new ListViewItem(new string[] { s, "", "" })).Tag = (s == "v") ? (int)MainForm.ESegmentOrderType.Virtual : (int)MainForm.ESegmentOrderType.Real;
					FormDriver.Call(Form, "OrderPage_Enter", null, EventArgs.Empty);
				};

				// inserted where ends are apart; removed at the ends, doubled, where ends meet,
				// beside a missing segment or another virtual item
				Fill("v S1 v S2 S3 S1 v v S3 Gone v S2 v");
				// Traced: the leading and trailing v go; S1 meets S2, so that v goes; S2 ends at
				// (100,50), away from S3, so one is inserted; the two v between S3 and S1 become
				// one; S1 to S3 gains one; Gone names no segment, so none is added before it and
				// the v after it goes.
				Assert.Equal("S1 S2 v S3 v S1 v S3 Gone S2", Items(Form));

				// the virtual segments follow the list; each ends where the next one starts
				Assert.Equal(3, Eval.m_VirtSegs.Count);
				// The second virtual segment runs from S3's end (0,80) to S1's start (0,0).
				CSegment V = Eval.m_VirtSegs[1];
				Assert.Equal(ESegmentType.Virtual, V.m_eSegType);
				AssertRecord(new double[] { 0, 80, 0, 0 }, new double[] { V.m_dX1, V.m_dY1, V.m_dX2, V.m_dY2 });

				// corrected when the geometry moves
				Eval.GetParameter("W").m_sDefVal = new CExpression("120");
				Eval.RecalculateAll();
				FormDriver.Call(Form, "OrderPage_Enter", null, EventArgs.Empty);
				Assert.Equal(120.0, Eval.m_VirtSegs[0].m_dX1, 6);

				// list index <-> index in m_VirtSegs
				int[] VirtIdx = { 0, 0, 0, 1, 1, 2, 2, 3, 3, 3 };
				for (int i = 0; i < View.Items.Count; i++)
					Assert.Equal(VirtIdx[i], (int)FormDriver.Call(Form, "GetVirtualIndex", i));
				// GetVirtualItemIndex(k) returns the list index of the k-th virtual item, and −1
				// for k below 0 or past the last one (3 here).
				int[] ItemIdx = { -1, 2, 4, 6, -1 };
				for (int i = -1; i < 4; i++)
					Assert.Equal(ItemIdx[i + 1], (int)FormDriver.Call(Form, "GetVirtualItemIndex", i));

				// virtual items are not edited by hand; a real item at the top does not move up
				View.Items[2].Selected = true;
				Click(Form, "DeleteSegOrderBtn_Click");
				Click(Form, "DownSegOrderBtn_Click");
				View.Items[0].Selected = true;
				Click(Form, "UpSegOrderBtn_Click");
				Assert.Equal("S1 S2 v S3 v S1 v S3 Gone S2", Items(Form));
				// None of these handler calls marks the macro as modified.
				Assert.False(Eval.m_bModified);
			}
			File.Delete(sFile);
		}
	}
}
