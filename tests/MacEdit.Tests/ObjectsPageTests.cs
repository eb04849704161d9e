/*
 * Tests the Objects page through MainForm's handlers and the evaluator that places its objects.
 * The first two tests act as a user would: they create objects through the menu handlers, pick
 * placements with the radio buttons, and type into boxes whose Validating handlers commit or
 * refuse the text; then they check the computed coordinates, the list order and colours, and which
 * groups are shown. The remaining tests build a CEvaluator directly. Put adds objects with raw
 * field text, RecalculateAll evaluates them all, and each intersection, tangent and error case is
 * checked against coordinates worked out by hand.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	// The Objects page through MainForm's handlers, and the placement rules its objects rest on.
	// Expected coordinates are worked out by hand from the geometry.
	public class ObjectsPageTests
	{
		/// <summary>
		/// Creates and shows a MainForm with the Objects page selected, so the page's controls are
		/// laid out and visible for the Visible checks.
		/// </summary>
		static MainForm NewForm()
		{
			MainForm F = new MainForm();
			F.Show();
			FormDriver.Get<TabControl>(F, "MainTabCtrl").SelectedTab = FormDriver.Get<TabPage>(F, "ObjectsPage");
			return F;
		}

		static T Get<T>(MainForm F, string sName)
		{
			return FormDriver.Get<T>(F, sName);
		}

		/// <summary>
		/// Runs a menu or button handler as a click would, with a null sender and empty arguments.
		/// </summary>
		static void Click(MainForm F, string sHandler)
		{
			FormDriver.Call(F, sHandler, null, EventArgs.Empty);
		}

		// Types into a box and leaves it: its Validating handler commits or refuses (false)
		static bool Type(MainForm F, string sBox, string sText)
		{
			Control Box = Get<Control>(F, sBox);
			CancelEventArgs CE = new CancelEventArgs();
			Box.Text = sText;
			// Only the name box has a handler of its own; every other object box shares
			// ObjectEditing_Validating, which tells them apart by the sender passed here.
			FormDriver.Call(F, sBox == "ObjectNameEd" ? "ObjectNameEd_Validating" : "ObjectEditing_Validating", Box, CE);
			return !CE.Cancel;
		}

		/// <summary>
		/// PerformClick runs the radio button's own handlers, so the page switches its groups just
		/// as on a real click.
		/// </summary>
		static void Place(MainForm F, string sRBtn)
		{
			Get<RadioButton>(F, sRBtn).PerformClick();
		}

		/// <summary>
		/// Selects the named item and deselects all others, so the page shows only that object.
		/// </summary>
		static void Select(MainForm F, string sName)
		{
			foreach (ListViewItem LVI in Get<ListView>(F, "ObjectsView").Items)
				LVI.Selected = (LVI.Text == sName);
		}

		/// <summary>
		/// Checks that the object evaluated, then checks its coordinates to six decimal places.
		/// </summary>
		static void AssertAt(CGraphicObject O, double dX, double dY)
		{
			Assert.Equal(EEvaluationStatus.Evaluated, O.m_eEvalStatus);
			Assert.Equal(dX, O.m_dX, 6);
			Assert.Equal(dY, O.m_dY, 6);
		}

		/// <summary>
		/// Each group's name is the failure message, so a failing check names the hidden group.
		/// </summary>
		static void AssertShown(MainForm F, params string[] Groups)
		{
			foreach (string sGrp in Groups)
				Assert.True(Get<GroupBox>(F, sGrp).Visible, sGrp);
		}

		[Fact]
		public void UserBuildsASmallDrawing()
		{
			using (MainForm F = NewForm())
			{
				// Names of new objects are generated (RefPoint01, Line01, Circle01, ...), and the
				// evaluator is queried by these names.
				CEvaluator Eval = Get<CEvaluator>(F, "m_MacEval");
				ListView View = Get<ListView>(F, "ObjectsView");

				// a point by coordinates (0, 0)
				Click(F, "NewPointItem_Click");
				Assert.Equal("RefPoint01", Get<TextBox>(F, "ObjectNameEd").Text);
				AssertShown(F, "RefPtParsGrp", "RefPtCoordGrp");
				Assert.True(Get<RadioButton>(F, "RefPtByCoordRBtn").Checked);
				// With &&, Y is typed only if X was accepted.
				Assert.True(Type(F, "RefPtCoordXEd", "0") && Type(F, "RefPtCoordYEd", "0"));
				AssertAt(Eval.GetObject("RefPoint01"), 0, 0);

				// a point as Cartesian offset (30, 40) from it
				Click(F, "NewPointItem_Click");
				Place(F, "RefPtAsCarthOfsRBtn");
				AssertShown(F, "RefPtBasePtGrp", "RefPtOfsGrp");
				Assert.False(Get<GroupBox>(F, "RefPtCoordGrp").Visible);
				// Base-point boxes take expressions on other objects, here RefPoint01's
				// coordinates.
				Type(F, "RefPtBasePtXEd", "RefPoint01.X");
				Type(F, "RefPtBasePtYEd", "RefPoint01.Y");
				Type(F, "RefPtOfsXEd", "30");
				Type(F, "RefPtOfsYEd", "40");
				AssertAt(Eval.GetObject("RefPoint02"), 30, 40);

				// Line01 through both points, Line02 the x axis
				Click(F, "NewLineItem_Click");
				AssertShown(F, "LineParsGrp", "Line1PtGrp", "Line2PtGrp");
				Type(F, "LinePt1XEd", "RefPoint01.X");
				Type(F, "LinePt1YEd", "RefPoint01.Y");
				Type(F, "LinePt2XEd", "RefPoint02.X");
				Type(F, "LinePt2YEd", "RefPoint02.Y");
				// The second line, Line02, runs from (0, 0) to (10, 0), along the x axis.
				Click(F, "NewLineItem_Click");
				Type(F, "LinePt1XEd", "0");
				Type(F, "LinePt1YEd", "0");
				Type(F, "LinePt2XEd", "10");
				Type(F, "LinePt2YEd", "0");

				// a circle by centre RefPoint01 and radius 25
				Click(F, "NewCircleItem_Click");
				AssertShown(F, "CircleParsGrp", "CircleCenterPtGrp", "CircleRadiusGrp");
				Type(F, "CircleCenterXEd", "RefPoint01.X");
				Type(F, "CircleCenterYEd", "RefPoint01.Y");
				Type(F, "CircleRadiusEd", "25");

				// Line01 (30t, 40t) meets the circle at t = -0.5 and 0.5: the second is (15, 20)
				Click(F, "NewPointItem_Click");
				Place(F, "RefPtOnLineRBtn");
				Place(F, "RefPtLineCircleIntersectRBtn");
				// Choosing the intersection sub-placement leaves the parent on-line radio checked.
				Assert.True(Get<RadioButton>(F, "RefPtOnLineRBtn").Checked);
				AssertShown(F, "RefPtLinePlacementGrp", "RefPtLineCircIntersectGrp");
				Type(F, "RefPtLineCircleBaseLineEd", "Line01");
				Type(F, "RefPtLineCircleIntersectEd", "Circle01");
				// Intersection number 2 takes the larger line parameter, t = 0.5.
				Type(F, "RefPtLineCircleIntersectNoEd", "2");
				CGraphicObject Cross = Eval.GetObject("RefPoint03");
				AssertAt(Cross, 15, 20);

				// radius 5 between Line01 (4x - 3y = 0) and the x axis: centre (x, 5) with |4x - 15| / 5 = 5, x = 10
				Click(F, "NewCircleItem_Click");
				Place(F, "CircleByLineLineRadiusRBtn");
				AssertShown(F, "Circle2LinesRadiusGrp");
				Assert.False(Get<GroupBox>(F, "CircleCenterPtGrp").Visible);
				Type(F, "Circle2LinesLine1Ed", "Line01");
				Type(F, "Circle2LinesLine2Ed", "Line02");
				Type(F, "Circle2LinesRadiusEd", "5");
				// 4x - 15 = ±25 gives x = 10 or -2.5; placement number 1 gives x = 10.
				Type(F, "Circle2LinesPlacementNoEd", "1");
				AssertAt(Eval.GetObject("Circle02"), 10, 5);

				// Circle01 placed by centre and point RefPoint02: radius 50, the intersection moves to (30, 40)
				Select(F, "Circle01");
				Place(F, "CircleByPtPtRBtn");
				Assert.Equal("RefPoint01.X", Get<TextBox>(F, "CircleCenterXEd").Text);
				// The list now reads RefPoint01, RefPoint02, Line01, Line02, Circle01, RefPoint03,
				// Circle02; item 5 is RefPoint03, shown invalid while Circle01 has no point
				// through which to pass.
				Assert.Equal(Get<Color>(F, "m_clrInvalidItem"), View.Items[5].ForeColor);
				Type(F, "CircleByCirclePointPointEd", "RefPoint02");
				// The radius is the distance from (0, 0) to (30, 40), which is 50; Line01 meets
				// this circle at t = ±1, so number 2 gives (30, 40).
				Assert.Equal(50.0, ((CCircle)Eval.GetObject("Circle01")).m_dRadius, 6);
				AssertAt(Cross, 30, 40);
				Assert.Equal(Get<Color>(F, "m_clrValidItem"), View.Items[5].ForeColor);

				// rename, clone (listed after it under the free name Circle02), hide the clone
				Select(F, "Circle02");
				Assert.True(Type(F, "ObjectNameEd", "Fillet"));
				Assert.Equal("Fillet", View.Items[6].Text);
				Click(F, "CloneObjectItem_Click");
				// The clone goes directly after the original at index 7 and is selected; Circle02
				// became free when the original was renamed Fillet.
				Assert.Equal("Circle02", View.Items[7].Text);
				Assert.True(View.Items[7].Selected);
				AssertAt(Eval.GetObject("Circle02"), 10, 5);
				// Double-clicking the selected clone turns off its visibility, and the list shows
				// it in the valid-invisible colour.
				Click(F, "ObjectsView_DoubleClick");
				Assert.False(Eval.GetObject("Circle02").m_bVisible);
				Assert.Equal(Get<Color>(F, "m_clrValidInvisItem"), View.Items[7].ForeColor);

				// a bad name and a bad value are refused, the box kept
				bool bOK = true;
				// Fillet is taken by the original, so naming the clone Fillet is refused with one
				// message box.
				Assert.Single(FormDriver.Answering(DialogResult.OK, () => bOK = Type(F, "ObjectNameEd", "Fillet")));
				Assert.False(bOK);
				Assert.Single(FormDriver.Answering(DialogResult.OK, () => bOK = Type(F, "Circle2LinesRadiusEd", "5x")));
				Assert.False(bOK);
				Assert.Equal("5x", Get<TextBox>(F, "Circle2LinesRadiusEd").Text);
				Assert.Equal("Circle02", Eval.GetObject("Circle02").m_sName);
				// The refused 5x stays in the box, but the object keeps its last accepted radius
				// text.
				Assert.Equal("5", Eval.GetObject("Circle02").GetValue(EFieldID.CircleRadius));
				Assert.True(Eval.m_bModified);
			}
		}

		[Fact]
		public void OnCirclePlacementNameListsUndoMoveAndDelete()
		{
			using (MainForm F = NewForm())
			{
				ListView View = Get<ListView>(F, "ObjectsView");
				// RefPoint01 at (5, 0) and Circle01 about (0, 0) with radius 5: the point lies on
				// the circle.
				Click(F, "NewPointItem_Click");
				Type(F, "RefPtCoordXEd", "5");
				Type(F, "RefPtCoordYEd", "0");
				Click(F, "NewCircleItem_Click");
				Type(F, "CircleCenterXEd", "0");
				Type(F, "CircleCenterYEd", "0");
				Type(F, "CircleRadiusEd", "5");

				// on circle at an angle: the "on circle" radio stands for it; the circle combo lists circles only
				Click(F, "NewPointItem_Click");
				Place(F, "RefPtOnCircleRBtn");
				Place(F, "RefPtOnCircleInAngleRBtn");
				Assert.True(Get<RadioButton>(F, "RefPtOnCircleRBtn").Checked);
				AssertShown(F, "RefPtCirclePlacementGrp", "RefPtAngleDistGrp");
				Assert.False(Get<GroupBox>(F, "RefPtCircCircIntersectGrp").Visible);
				ComboBox Circles = Get<ComboBox>(F, "RefPtAngleDistBaseCircleEd");
				FormDriver.Call(F, "ObjectEditing_ComboEnter", Circles, EventArgs.Empty);
				// Entering the combo fills it with circles only; RefPoint01 is left out.
				Assert.Equal(new object[] { "Circle01" }, new ArrayList(Circles.Items).ToArray());
				Circles.SelectedIndex = 0;	// picked from the list: committed at once
				FormDriver.Call(F, "Editing_ComboSelect", Circles, EventArgs.Empty);
				Assert.Equal("Circle01", ((CReferencePoint)Get<CEvaluator>(F, "m_MacEval").GetObject("RefPoint02")).m_sBaseCircle);
				Type(F, "RefPtCircleBasePtEd", "RefPoint01");

				// Esc gives the box its value back, Enter commits: 90 degrees on from (5, 0) is (0, 5)
				TextBox Angle = Get<TextBox>(F, "RefPtCircleAngleEd");
				Angle.Text = "45";
				FormDriver.Call(F, "ObjectEditing_KeyPress", Angle, new KeyPressEventArgs((char)27));
				// No angle has been committed yet, so Esc restores an empty box.
				Assert.Equal("", Angle.Text);
				Angle.Text = "90";
				FormDriver.Call(F, "ObjectEditing_KeyPress", Angle, new KeyPressEventArgs((char)13));
				AssertAt(Get<CEvaluator>(F, "m_MacEval").GetObject("RefPoint02"), 0, 5);

				// The list is RefPoint01, Circle01, RefPoint02: Up moves RefPoint02 to index 1 and
				// Down returns it to index 2.
				Click(F, "UpObjectBtn_Click");
				Assert.Equal("RefPoint02", View.Items[1].Text);
				Click(F, "DownObjectBtn_Click");
				Assert.Equal("RefPoint02", View.Items[2].Text);

				// deleting the circle leaves the point on it invalid, the next object selected
				Select(F, "Circle01");
				Click(F, "DeleteObjectItem_Click");
				// After Circle01 is deleted, RefPoint02 moves to index 1, is selected and loses
				// its base circle.
				Assert.Equal(2, View.Items.Count);
				Assert.True(View.Items[1].Selected);
				Assert.Equal(Get<Color>(F, "m_clrInvalidItem"), View.Items[1].ForeColor);
				Assert.Equal("RefPoint02", Get<TextBox>(F, "ObjectNameEd").Text);
				AssertShown(F, "RefPtParsGrp", "RefPtAngleDistGrp");
				Assert.False(Get<GroupBox>(F, "CircleParsGrp").Visible);
				// Deleting the last two objects empties the list, clears the name box and hides
				// the point groups.
				Click(F, "DeleteObjectItem_Click");
				Click(F, "DeleteObjectItem_Click");
				Assert.Equal("", Get<TextBox>(F, "ObjectNameEd").Text);
				Assert.False(Get<GroupBox>(F, "RefPtParsGrp").Visible);
			}
		}

		// --- placement rules, on the evaluator as the form joins it ---

		static CGraphicObject Put(CEvaluator Eval, CGraphicObject O, EPlacementType ePlacement, string sName, params object[] Fields)
		{
			// Fields come in pairs of field ID and text; SetValue only stores the text, and
			// nothing is evaluated until RecalculateAll.
			O.m_sName = sName;
			O.m_ePlacement = ePlacement;
			for (int i = 0; i < Fields.Length; i += 2)
				O.SetValue((EFieldID)Fields[i], (string)Fields[i + 1]);
			// Listing the object with itself as the tag is how the evaluator finds objects by
			// name.
			Eval.m_Objects.Items.Add(sName).Tag = O;
			return O;
		}

		/// <summary>
		/// A line through two points given as expression text.
		/// </summary>
		static CGraphicObject Line(CEvaluator Eval, string sName, string sX1, string sY1, string sX2, string sY2)
		{
			return Put(Eval, new CLine(), EPlacementType.Line2Pts, sName, EFieldID.LineXPos, sX1, EFieldID.LineYPos, sY1,
				EFieldID.LineX2Pos, sX2, EFieldID.LineY2Pos, sY2);
		}

		/// <summary>
		/// A circle given as centre and radius text.
		/// </summary>
		static CGraphicObject Circle(CEvaluator Eval, string sName, string sX, string sY, string sR)
		{
			return Put(Eval, new CCircle(), EPlacementType.CirclePtRadius, sName, EFieldID.CircleCenterX, sX, EFieldID.CircleCenterY, sY,
				EFieldID.CircleRadius, sR);
		}

		static CEvaluator NewEvaluator()
		{
			// The five list views stand in for the form's lists; this evaluator is used without a
			// form.
			CEvaluator Eval = new CEvaluator(new ListView(), new ListView(), new ListView(), new ListView(), new ListView());
			// XAxis is y = 0, Diag is 4x - 3y = 0, Top is y = 20 (parallel to XAxis), and Upright
			// is x = 3; the circles all have radius 5, centred at (0, 0), (6, 0), (3, 4) and (20,
			// 0).
			Line(Eval, "XAxis", "0", "0", "10", "0");
			Line(Eval, "Diag", "0", "0", "30", "40");
			Line(Eval, "Top", "0", "20", "10", "20");
			Line(Eval, "Upright", "3", "0", "3", "10");
			Circle(Eval, "C0", "0", "0", "5");
			Circle(Eval, "C6", "6", "0", "5");
			Circle(Eval, "C34", "3", "4", "5");
			Circle(Eval, "C20", "20", "0", "5");
			return Eval;
		}

		[Fact]
		public void IntersectionNumbersPickTheirPoint()
		{
			CEvaluator Eval = NewEvaluator();
			// x axis and circle (3, 4) r 5: (x - 3)^2 + 16 = 25, x = 0 or 6; no. 1 is the lower line parameter
			CGraphicObject LC1 = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "LC1", EFieldID.RefPtBaseLine, "XAxis",
				EFieldID.RefPtIntersectCircle, "C34", EFieldID.RefPtLineCircIntersectNo, "");
			CGraphicObject LC2 = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "LC2", EFieldID.RefPtBaseLine, "XAxis",
				EFieldID.RefPtIntersectCircle, "C34", EFieldID.RefPtLineCircIntersectNo, "2");
			// Top, at y = 20, passes outside the radius-5 circle about the origin, so LCMiss
			// fails.
			CGraphicObject LCMiss = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "LCMiss", EFieldID.RefPtBaseLine, "Top",
				EFieldID.RefPtIntersectCircle, "C0", EFieldID.RefPtLineCircIntersectNo, "1");
			// circles (0, 0) and (6, 0), r 5: x = 3, y = +-4; no. 1 lies left of the way from the first centre to the second
			CGraphicObject CC1 = Put(Eval, new CReferencePoint(), EPlacementType.RefPtCircleCircle, "CC1", EFieldID.RefPtBaseCircle, "C0",
				EFieldID.RefPtIntersectCircle, "C6", EFieldID.RefPtCircCircIntersectNo, "1");
			CGraphicObject CC2 = Put(Eval, new CReferencePoint(), EPlacementType.RefPtCircleCircle, "CC2", EFieldID.RefPtBaseCircle, "C0",
				EFieldID.RefPtIntersectCircle, "C6", EFieldID.RefPtCircCircIntersectNo, "2");
			// The centres are 20 apart, more than 5 + 5, so the circles do not meet.
			CGraphicObject CCMiss = Put(Eval, new CReferencePoint(), EPlacementType.RefPtCircleCircle, "CCMiss", EFieldID.RefPtBaseCircle, "C0",
				EFieldID.RefPtIntersectCircle, "C20", EFieldID.RefPtCircCircIntersectNo, "1");
			// XAxis meets Upright at (3, 0); XAxis and Top are parallel, so LLPar fails.
			CGraphicObject LL = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineLine, "LL", EFieldID.RefPtBaseLine, "XAxis",
				EFieldID.RefPtIntersectLine, "Upright");
			CGraphicObject LLPar = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineLine, "LLPar", EFieldID.RefPtBaseLine, "XAxis",
				EFieldID.RefPtIntersectLine, "Top");
			// a circle about (500, 700) touching the line (0, 0)-(1000, 300) meets it once, at the foot t = 710 / 1090
			Line(Eval, "Long", "0", "0", "1000", "300");
			// Placed by centre and tangent line: t = (500·1000 + 700·300) / (1000² + 300²) =
			// 710000 / 1090000.
			Put(Eval, new CCircle(), EPlacementType.CirclePtLine, "Touching", EFieldID.CircleCenterX, "500", EFieldID.CircleCenterY, "700",
				EFieldID.CircleTangLine, "Long");
			CGraphicObject Touch = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "Touch", EFieldID.RefPtBaseLine, "Long",
				EFieldID.RefPtIntersectCircle, "Touching", EFieldID.RefPtLineCircIntersectNo, "1");
			// circles through (0, 0) and (6, 0), r 5: centre (3, +-4), no. 1 left of the way from the first point; r 2 is too short
			Put(Eval, new CReferencePoint(), EPlacementType.RefPtCoord, "O", EFieldID.RefPtXPos, "0", EFieldID.RefPtYPos, "0");
			Put(Eval, new CReferencePoint(), EPlacementType.RefPtCoord, "Six", EFieldID.RefPtXPos, "6", EFieldID.RefPtYPos, "0");
			CGraphicObject[] PP = new CGraphicObject[3];
			for (int i = 0; i < 3; i++)
				PP[i] = Put(Eval, new CCircle(), EPlacementType.Circle2PtsRadius, "PP" + i, EFieldID.CircleCirclePoint, "O",
					EFieldID.CircleCirclePoint2, "Six", EFieldID.CircleRadius, i < 2 ? "5" : "2", EFieldID.CircleBy2PtsPlaceNo, i == 1 ? "2" : "1");
			// Evaluates every object added above in one pass.
			Eval.RecalculateAll();

			AssertAt(LC1, 0, 0);
			AssertAt(LC2, 6, 0);
			AssertAt(CC1, 3, 4);
			AssertAt(CC2, 3, -4);
			AssertAt(LL, 3, 0);
			Assert.Equal(EEvaluationStatus.Error, LCMiss.m_eEvalStatus);
			Assert.Equal(EEvaluationStatus.Error, CCMiss.m_eEvalStatus);
			Assert.Equal(EEvaluationStatus.Error, LLPar.m_eEvalStatus);
			AssertAt(Touch, 1000 * 710.0 / 1090, 300 * 710.0 / 1090);
			AssertAt(PP[0], 3, 4);
			AssertAt(PP[1], 3, -4);
			Assert.Equal(EEvaluationStatus.Error, PP[2].m_eEvalStatus);
			// Numbers outside the two intersections, here 3 and 0, are refused by validation.
			Assert.False(LC1.Validate(EFieldID.RefPtLineCircIntersectNo, "3"));
			Assert.False(LC1.Validate(EFieldID.RefPtLineCircIntersectNo, "0"));
		}

		[Fact]
		public void TangentChoicesAreTheFourAngles()
		{
			CEvaluator Eval = NewEvaluator();
			// r 5 tangent to the x axis and to 4x - 3y = 0: centre (x, +-5) with |4x -+ 15| / 5 = 5
			double[,] Centres = { { 10, 5 }, { 2.5, -5 }, { -10, -5 }, { -2.5, 5 } };
			CGraphicObject[] Fillets = new CGraphicObject[4];
			for (int i = 0; i < 4; i++)
				Fillets[i] = Put(Eval, new CCircle(), EPlacementType.Circle2LinesRadius, "F" + i, EFieldID.CircleTangLine, "Diag",
					EFieldID.CircleTangLine2, "XAxis", EFieldID.CircleRadius, "5", EFieldID.CircleBy2LinesTangNo, Convert.ToString(i + 1));
			// XAxis and Top are parallel, so no circle is tangent to both between them at radius 5
			// and FPar fails; even so, validation accepts number 4 and refuses 5.
			CGraphicObject Parallel = Put(Eval, new CCircle(), EPlacementType.Circle2LinesRadius, "FPar", EFieldID.CircleTangLine, "XAxis",
				EFieldID.CircleTangLine2, "Top", EFieldID.CircleRadius, "5");
			Eval.RecalculateAll();

			for (int i = 0; i < 4; i++)
				AssertAt(Fillets[i], Centres[i, 0], Centres[i, 1]);
			Assert.Equal(5.0, ((CCircle)Fillets[0]).m_dRadius, 6);
			Assert.Equal(EEvaluationStatus.Error, Parallel.m_eEvalStatus);
			Assert.True(Parallel.Validate(EFieldID.CircleBy2LinesTangNo, "4"));
			Assert.False(Parallel.Validate(EFieldID.CircleBy2LinesTangNo, "5"));
		}

		[Fact]
		public void UnknownOrWrongKindOfBaseAndDimensionMismatchFail()
		{
			CEvaluator Eval = NewEvaluator();
			// A parameter A of 30 degrees, listed where objects' expressions look parameters up.
			CParameter A = new CParameter();
			A.m_sName = "A";
			A.m_sDefVal = new CExpression("30");
			A.m_eUnit = EUnitType.Degrees;
			Eval.m_Params.Items.Add("A").Tag = A;
			// NoLine names a base line that does not exist, and CircleAsLine names a circle where
			// a line belongs.
			CGraphicObject NoLine = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "NoLine", EFieldID.RefPtBaseLine, "Nowhere",
				EFieldID.RefPtIntersectCircle, "C0");
			CGraphicObject CircleAsLine = Put(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "CircleAsLine", EFieldID.RefPtBaseLine, "C6",
				EFieldID.RefPtIntersectCircle, "C0");
			// OnBroken takes its first point from the failed NoLine, so the error carries over to
			// it.
			CGraphicObject OnBroken = Line(Eval, "OnBroken", "NoLine.X", "NoLine.Y", "1", "1");
			// An angle used as a length (a coordinate or a radius) fails on its dimension.
			CGraphicObject AngleAsX = Put(Eval, new CReferencePoint(), EPlacementType.RefPtCoord, "AngleAsX", EFieldID.RefPtXPos, "A",
				EFieldID.RefPtYPos, "0");
			CGraphicObject AngleAsRadius = Circle(Eval, "AngleAsRadius", "0", "0", "A");
			// An angle in the line's angle field is accepted: 30 degrees is held in m_dSlope as
			// π/6 radians.
			CGraphicObject AngleAsSlope = Put(Eval, new CLine(), EPlacementType.LinePtAngle, "AngleAsSlope", EFieldID.LineXPos, "0",
				EFieldID.LineYPos, "0", EFieldID.LineAngle, "A");
			Eval.RecalculateAll();

			foreach (CGraphicObject O in new CGraphicObject[] { NoLine, CircleAsLine, OnBroken, AngleAsX, AngleAsRadius })
				Assert.True(O.m_eEvalStatus == EEvaluationStatus.Error, O.m_sName);
			Assert.Equal(EEvaluationStatus.Evaluated, AngleAsSlope.m_eEvalStatus);
			Assert.Equal(Math.PI / 6, ((CLine)AngleAsSlope).m_dSlope, 6);
		}
	}
}
