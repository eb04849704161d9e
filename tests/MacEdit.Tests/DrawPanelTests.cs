/*
 * Drives MainForm's drawing-panel handlers with synthetic mouse events placed at the pixels of
 * known drawing points, reaching private members by name through FormDriver. Each test loads the
 * one macro into a freshly shown form, then checks the element selected, the popup menu, the
 * tooltip, the text written into edited boxes, or the view's scale and origin.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	public class DrawPanelTests
	{
		// points, a line, a circle (centre 100;0, radius 50) and segments: 0;0-100;0, on the line, an arc
		const string sMacro = @"<WRykRysMacro><General MacroName='Shapes'/><Parameters/><Expressions/><Objects>
<Point Name='RefPoint01' Placement='Coordinates'><X>0</X><Y>0</Y></Point>
<Point Name='RefPoint02' Placement='Coordinates'><X>100</X><Y>0</Y></Point>
<Point Name='RefPoint03' Placement='Coordinates'><X>100</X><Y>50</Y></Point>
<Point Name='RefPoint04' Placement='Coordinates'><X>150</X><Y>0</Y></Point>
<Point Name='RefPoint05' Placement='Coordinates'><X>0</X><Y>50</Y></Point>
<Point Name='Hidden' Placement='Coordinates' Visible='no'><X>0</X><Y>-40</Y></Point>
<Point Name='Broken' Placement='Coordinates'><X>Nothing</X><Y>0</Y></Point>
<Line Name='Line01' Placement='2Points'><X>0</X><Y>0</Y><X2>100</X2><Y2>50</Y2></Line>
<Circle Name='Circle01' Placement='CenterAndRadius'><CenterX>100</CenterX><CenterY>0</CenterY><Radius>50</Radius></Circle>
</Objects><Segments>
<Segment Name='Segment001'><BaseObject/><StartPoint>RefPoint01</StartPoint><EndPoint>RefPoint02</EndPoint><Flame>On</Flame></Segment>
<Segment Name='Segment002'><BaseObject>Line01</BaseObject><StartPoint>RefPoint01</StartPoint><EndPoint>RefPoint03</EndPoint><Flame>On</Flame></Segment>
<Segment Name='Segment003'><BaseObject>Circle01</BaseObject><StartPoint>RefPoint04</StartPoint><EndPoint>RefPoint03</EndPoint><Flame>On</Flame><Direction>+</Direction></Segment>
</Segments><Ordering/><Preview><OriginX>50</OriginX><OriginY>0</OriginY><Scale>2</Scale></Preview></WRykRysMacro>";

		/// <summary>
		/// The form is shown before loading and the load gets the form's own drawing context; the
		/// temp file is deleted right after, so the tests work on the loaded data alone. The
		/// macro's preview sets scale 2, which HitRules restores after zooming.
		/// </summary>
		static MainForm Open()
		{
			MainForm F = new MainForm();
			string sFile = Path.GetTempFileName();

			File.WriteAllText(sFile, sMacro);
			F.Show();
			FormDriver.Get<CEvaluator>(F, "m_MacEval").Load(sFile, MDC(F));
			File.Delete(sFile);
			return F;
		}

		static CMacroDrawingContext MDC(MainForm F)
		{
			return FormDriver.Get<CMacroDrawingContext>(F, "m_MDC");
		}

		// mouse at the pixel of a drawing point, moved by iDX pixels
		static MouseEventArgs At(MainForm F, MouseButtons eBtn, double dX, double dY, int iDX = 0, int iDelta = 0)
		{
			// iDX shifts the pixel only horizontally, and iDelta is the wheel delta, 120 for one
			// notch.
			Point P = MDC(F).PhysCoord2MDC(new PointF((float)dX, (float)dY));
			return new MouseEventArgs(eBtn, 1, P.X + iDX, P.Y, iDelta);
		}

		static void Mouse(MainForm F, string sHandler, MouseEventArgs e)
		{
			FormDriver.Call(F, sHandler, FormDriver.Get<Panel>(F, "DrawPan"), e);
		}

		static ContextMenuStrip Menu(MainForm F)
		{
			return FormDriver.Get<ContextMenuStrip>(F, "DrawPanPopupMenu");
		}

		/// <summary>
		/// Null unless exactly one item is selected.
		/// </summary>
		static string Selected(MainForm F, string sView)
		{
			ListView View = FormDriver.Get<ListView>(F, sView);
			return View.SelectedItems.Count == 1 ? View.SelectedItems[0].Text : null;
		}

		/// <summary>
		/// Matches by substring, so a description or attribute text that includes the name is
		/// found; the first match wins.
		/// </summary>
		static ToolStripItem Item(MainForm F, string sText)
		{
			foreach (ToolStripItem It in Menu(F).Items)
				if (It.Text.Contains(sText))
					return It;
			return null;
		}

		[Fact]
		public void ClickPicksOneElementOrOffersTheOverlappingOnes()
		{
			using (MainForm F = Open())
			{
				// only the circle there
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, 100 - 35.36, -35.36));
				// At 225 degrees on the circle (50·cos 45° ≈ 35.36) nothing else is near, so the
				// single hit is selected without a menu.
				Assert.False(Menu(F).Visible);
				Assert.Equal("Circle01", Selected(F, "ObjectsView"));

				// the circle crosses Segment001 at 50;0
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, 50, 0));
				Assert.True(Menu(F).Visible);
				// The select heading plus the two hit elements.
				Assert.Equal(3, Menu(F).Items.Count);
				Item(F, "Segment001").PerformClick();
				Menu(F).Close();
				Assert.Equal("Segment001", Selected(F, "SegmentsView"));

				// empty space changes nothing
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, -60, 60));
				// With no hit the handler returns before building a menu.
				Assert.False(Menu(F).Visible);
				Assert.Equal("Segment001", Selected(F, "SegmentsView"));
			}
		}

		[Fact]
		public void EditedBoxTakesThePointOrThePastedAttribute()
		{
			using (MainForm F = Open())
			{
				TextBox XBox = FormDriver.Get<TextBox>(F, "RefPtCoordXEd");
				TextBox YBox = FormDriver.Get<TextBox>(F, "RefPtCoordYEd");
				TextBox RadiusBox = FormDriver.Get<TextBox>(F, "CircleRadiusEd");
				CEvaluator Eval = FormDriver.Get<CEvaluator>(F, "m_MacEval");

				// point's X box in edit: a click on a point writes it into both boxes
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, 0, 50));
				Assert.Equal("RefPoint05", Selected(F, "ObjectsView"));
				XBox.Focus();
				// With the point's X box being edited, the click writes the picked point into both
				// coordinate boxes; no dialog appears, and RefPoint05 re-evaluates to RefPoint02's
				// 100;0.
				Assert.Empty(FormDriver.Answering(DialogResult.OK, () => Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, 100, 0))));
				Assert.Equal("RefPoint02.X", XBox.Text);
				Assert.Equal("RefPoint02.Y", YBox.Text);
				Assert.Equal(100.0, Eval.GetObject("RefPoint05").m_dX, 6);
				Assert.Equal(0.0, Eval.GetObject("RefPoint05").m_dY, 6);

				// radius box in edit: a right click on a segment offers its lengths, not its angle
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Left, 100 - 35.36, -35.36));
				Assert.Equal("Circle01", Selected(F, "ObjectsView"));
				RadiusBox.Focus();
				// At 25;0 only Segment001 is within hit distance, as Line01 passes over 11 units,
				// more than 20 pixels at scale 2, away; the radius box takes lengths, so the angle
				// attribute is not offered.
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Right, 25, 0));
				Assert.Null(Item(F, "Segment001.Alpha"));
				Assert.Empty(FormDriver.Answering(DialogResult.OK, () => Item(F, "Segment001.Length").PerformClick()));
				Menu(F).Close();
				Assert.Equal("Segment001.Length", RadiusBox.Text);
				// Segment001 runs from 0;0 to 100;0, so its length 100 becomes the radius.
				Assert.Equal(100.0, (Eval.GetObject("Circle01") as CCircle).m_dRadius, 6);
			}
		}

		[Fact]
		public void HitRules()
		{
			using (MainForm F = Open())
			{
				ToolTip Tip = FormDriver.Get<ToolTip>(F, "DrawPanToolTip");
				Panel Pan = FormDriver.Get<Panel>(F, "DrawPan");
				Func<double, double, int, string> TipAt = (dX, dY, iDX) =>
				{
					Mouse(F, "DrawPan_MouseMove", At(F, MouseButtons.None, dX, dY, iDX));
					return Tip.GetToolTip(Pan);
				};

				// within a few pixels, whatever the scale
				Assert.Contains("RefPoint04", TipAt(150, 0, 4));
				// 4 pixels off is inside the 5-pixel hit distance and 8 is outside; at scale 20
				// the same offsets give the same results because distances are compared in pixels.
				Assert.Equal("", TipAt(150, 0, 8));
				MDC(F).SetScale(20);
				Assert.Contains("RefPoint04", TipAt(150, 0, 4));
				Assert.Equal("", TipAt(150, 0, 8));
				MDC(F).SetScale(2);

				// several at one spot
				string sTip = TipAt(50, 0, 0);
				Assert.Contains("Circle01", sTip);
				Assert.Contains("Segment001", sTip);

				// hidden and unevaluated elements are not drawn, so not hit
				Assert.Equal("", TipAt(0, -40, 0));
				Assert.Equal("", TipAt(0, 25, 0));

				// leaving the panel hides the tooltip
				TipAt(150, 0, 0);
				// The tooltip set by the move above is cleared on leaving.
				FormDriver.Call(F, "DrawPan_MouseLeave", Pan, EventArgs.Empty);
				Assert.Equal("", Tip.GetToolTip(Pan));
			}
		}

		[Fact]
		public void WheelZoomsDragPansSecondMiddleClickFits()
		{
			using (MainForm F = Open())
			{
				Panel Pan = FormDriver.Get<Panel>(F, "DrawPan");
				CMacroDrawingContext Ctx = MDC(F);

				Mouse(F, "DrawPan_MouseWheel", At(F, MouseButtons.None, 0, 0, 0, 120));
				// One notch multiplies the scale by 1.25 and the opposite one divides: 2, then
				// 2.5, then 2.
				Assert.Equal(2.5, Ctx.m_dScale, 6);
				Mouse(F, "DrawPan_MouseWheel", At(F, MouseButtons.None, 0, 0, 0, -120));
				Assert.Equal(2.0, Ctx.m_dScale, 6);

				// a second middle click fits: 0;-50 .. 150;50 fills the panel
				Ctx.SetScale(0.1);
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Middle, 0, 0));
				Mouse(F, "DrawPan_MouseUp", At(F, MouseButtons.Middle, 0, 0));
				// The first middle press only records its time.
				Assert.Equal(0.1, Ctx.m_dScale, 6);
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Middle, 0, 0));
				Mouse(F, "DrawPan_MouseUp", At(F, MouseButtons.Middle, 0, 0));
				// The union of the drawn extents, 0;-50 to 150;50, is 150 by 100; inflating by a
				// twentieth on each side makes 165 by 110, and the scale fits the tighter panel
				// side.
				Assert.Equal(Math.Min(Pan.ClientSize.Width / 165.0, Pan.ClientSize.Height / 110.0), Ctx.m_dScale, 6);
				Assert.True(Pan.ClientRectangle.Contains(Ctx.PhysCoord2MDC(new PointF(0, -50))));
				Assert.True(Pan.ClientRectangle.Contains(Ctx.PhysCoord2MDC(new PointF(150, 50))));

				// the grabbed point follows the cursor
				Point P0 = Ctx.PhysCoord2MDC(new PointF(0, 0));
				// The fit pushed the last-click time back past the double-click time, so this
				// press starts a drag instead of another fit; moving 30 pixels shifts the origin
				// so 0;0 follows within a pixel of rounding.
				Mouse(F, "DrawPan_MouseDown", At(F, MouseButtons.Middle, 0, 0));
				Mouse(F, "DrawPan_MouseMove", At(F, MouseButtons.Middle, 0, 0, 30));
				Mouse(F, "DrawPan_MouseUp", At(F, MouseButtons.Middle, 0, 0));
				Assert.InRange(Ctx.PhysCoord2MDC(new PointF(0, 0)).X, P0.X + 29, P0.X + 31);

				// once the drag ended, moving does not pan
				Mouse(F, "DrawPan_MouseMove", At(F, MouseButtons.None, 0, 0, 30));
				// MouseUp cleared the drag flag.
				Assert.InRange(Ctx.PhysCoord2MDC(new PointF(0, 0)).X, P0.X + 29, P0.X + 31);
			}
		}
	}
}
