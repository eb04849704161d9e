/*
 * Checks the evaluator without the form: elements are built in code and placed as Tags of its list
 * views, RecalculateAll evaluates them, and hand-worked values are asserted before and after a
 * save and load through a temp file. A second test checks how unit dimensions conform, directly
 * and through expressions.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	// The evaluator as MainForm joins it: five ListViews with the elements in their Tags.
	public class EvaluatorTests
	{
		static CEvaluator NewEvaluator()
		{
			return new CEvaluator(new ListView(), new ListView(), new ListView(), new ListView(), new ListView());
		}

		/// <summary>
		/// Fields come in pairs of a field id and its text, applied through SetValue; the item's
		/// text is the name and its Tag the element.
		/// </summary>
		static T Add<T>(ListView LV, T Elem, string sName, params object[] Fields) where T : CBaseElement
		{
			Elem.m_sName = sName;
			for (int i = 0; i < Fields.Length; i += 2)
				Elem.SetValue((EFieldID)Fields[i], (string)Fields[i + 1]);
			LV.Items.Add(sName).Tag = Elem;
			return Elem;
		}

		/// <summary>
		/// AssertMacro shows values held in millimetres and radians: 0.1 m gives 100 and 30 degrees
		/// gives π/6.
		/// </summary>
		static CParameter Param(CEvaluator Eval, string sName, string sVal, EUnitType eUnit)
		{
			CParameter P = Add(Eval.m_Params, new CParameter(), sName);
			P.m_sDefVal = new CExpression(sVal);
			P.m_eUnit = eUnit;
			return P;
		}

		static CGraphicObject Obj(CEvaluator Eval, CGraphicObject O, EPlacementType ePlacement, string sName, params object[] Fields)
		{
			O.m_ePlacement = ePlacement;
			return Add(Eval.m_Objects, O, sName, Fields);
		}

		// Builds a macro of every kind of element; the expected numbers are worked out by hand.
		static CEvaluator BuildMacro()
		{
			CEvaluator Eval = NewEvaluator();
			Param(Eval, "W", "0.1", EUnitType.Meters);			// 100 mm
			Param(Eval, "A", "30", EUnitType.Degrees);
			// W halved is 50, plus the root of 16 gives 54.
			Add(Eval.m_Vars, new CExpression("W/2 + sqrt(16)", EExpressionType.Generic), "H");	// 54 mm
			// Refers to a point added later, yet evaluates: 54 minus 4 gives 50.
			Add(Eval.m_Vars, new CExpression("RefPoint02.Y - abs(-4)", EExpressionType.Generic), "E");	// 50 mm
			// A length plus an angle, which AssertMacro expects to fail.
			Add(Eval.m_Vars, new CExpression("W + A", EExpressionType.Generic), "Bad");
			Obj(Eval, new CReferencePoint(), EPlacementType.RefPtCoord, "RefPoint01", EFieldID.RefPtXPos, "0", EFieldID.RefPtYPos, "0");
			// RefPoint01 offset by W and H gives 100;54.
			Obj(Eval, new CReferencePoint(), EPlacementType.RefPtCarthOfs, "RefPoint02", EFieldID.RefPtXPos, "RefPoint01.X", EFieldID.RefPtYPos, "RefPoint01.Y",
				EFieldID.RefPtXOfs, "W", EFieldID.RefPtYOfs, "H");
			// 54 at 30 degrees from the origin gives about 46.77;27.
			Obj(Eval, new CReferencePoint(), EPlacementType.RefPtPolarOfs, "RefPoint03", EFieldID.RefPtXPos, "0", EFieldID.RefPtYPos, "0",
				EFieldID.RefPtAngleOfs, "A", EFieldID.RefPtDistOfs, "H");
			Obj(Eval, new CLine(), EPlacementType.Line2Pts, "Line01", EFieldID.LineXPos, "RefPoint01.X", EFieldID.LineYPos, "RefPoint01.Y",
				EFieldID.LineX2Pos, "RefPoint02.X", EFieldID.LineY2Pos, "RefPoint02.Y");
			Obj(Eval, new CCircle(), EPlacementType.CirclePtRadius, "Circle01", EFieldID.CircleCenterX, "RefPoint01.X", EFieldID.CircleCenterY, "RefPoint01.Y",
				EFieldID.CircleRadius, "E");
			// Intersection 2 is asserted to be the point 50 along Line01 towards RefPoint02.
			Obj(Eval, new CReferencePoint(), EPlacementType.RefPtLineCircle, "RefPoint04", EFieldID.RefPtBaseLine, "Line01",
				EFieldID.RefPtIntersectCircle, "Circle01", EFieldID.RefPtLineCircIntersectNo, "2");
			Add(Eval.m_Segments, new CSegment(), "Segment001", EFieldID.SegmentStartPt, "RefPoint01", EFieldID.SegmentEndPt, "RefPoint02");
			Eval.RecalculateAll();
			return Eval;
		}

		static void AssertAt(CEvaluator Eval, string sName, double dX, double dY)
		{
			CGraphicObject O = Eval.GetObject(sName);
			Assert.Equal(EEvaluationStatus.Evaluated, O.m_eEvalStatus);
			Assert.Equal(dX, O.m_dX, 3);
			Assert.Equal(dY, O.m_dY, 3);
		}

		static void AssertMacro(CEvaluator Eval)
		{
			Assert.Equal(100.0, Eval.GetParameter("W").m_dValue, 6);
			Assert.Equal(Math.PI / 6, Eval.GetParameter("A").m_dValue, 6);
			Assert.Equal(54.0, Eval.GetVariable("H").m_dValue, 6);
			Assert.Equal(EEvaluationStatus.Evaluated, Eval.GetVariable("E").m_eEvalStatus);
			Assert.Equal(50.0, Eval.GetVariable("E").m_dValue, 6);
			Assert.Equal(EEvaluationStatus.Error, Eval.GetVariable("Bad").m_eEvalStatus);

			AssertAt(Eval, "RefPoint01", 0, 0);
			AssertAt(Eval, "RefPoint02", 100, 54);
			AssertAt(Eval, "RefPoint03", 54 * Math.Cos(Math.PI / 6), 27);
			// Line01 and Segment001 both run from 0;0 to 100;54, so the length is √12916 ≈ 113.65.
			double dLen = Math.Sqrt(100 * 100 + 54 * 54);
			AssertAt(Eval, "RefPoint04", 100 * 50 / dLen, 54 * 50 / dLen);
			Assert.Equal(50.0, ((CCircle)Eval.GetObject("Circle01")).m_dRadius, 6);

			CSegment Seg = Eval.GetSegment("Segment001");
			Assert.Equal(EEvaluationStatus.Evaluated, Seg.m_eEvalStatus);
			bool bOK;
			Assert.Equal(dLen, Seg.GetAttribValue(Seg.GetAttribID("Length"), out bOK), 3);
			Assert.True(bOK);
		}

		[Fact]
		public void MacroEvaluatesAndSurvivesSaveAndLoad()
		{
			CEvaluator Eval = BuildMacro();
			AssertMacro(Eval);

			// Saved and loaded without a drawing context.
			string sFile = Path.Combine(Path.GetTempPath(), "MacEditEvaluatorTest.wrm");
			Eval.m_sMacroName = "Bracket";
			Eval.Save(sFile, null);
			CEvaluator Loaded = NewEvaluator();
			Assert.True(Loaded.Load(sFile, null));
			File.Delete(sFile);

			Assert.Equal("Bracket", Loaded.m_sMacroName);
			Assert.Equal(EUnitType.Degrees, Loaded.GetParameter("A").m_eUnit);
			Assert.Equal("W/2 + sqrt(16)", Loaded.GetVariable("H").m_sExpr);
			AssertMacro(Loaded);

			// a point without its name is not reported as loaded
			XmlDocument Doc = new XmlDocument();
			Doc.LoadXml("<Point Placement='Coordinates'><X>1</X><Y>2</Y></Point>");
			Assert.False(new CReferencePoint().Load(Doc.DocumentElement));
		}

		[Fact]
		public void DimensionsConformByTheirExponents()
		{
			SUnitDimension Len = MacEditConst.PredefUnitLength;
			// Adaptive conforms with length and with angle, though these two do not conform with
			// each other; Unknown conforms with neither side tested.
			Assert.True(Len.CheckConformity(MacEditConst.PredefUnitAdaptive));
			Assert.True(MacEditConst.PredefUnitAdaptive.CheckConformity(MacEditConst.PredefUnitAngle));
			Assert.False(Len.CheckConformity(MacEditConst.PredefUnitAngle));
			Assert.False(Len.CheckConformity(MacEditConst.PredefUnitUnknown));
			Assert.False(MacEditConst.PredefUnitUnknown.CheckConformity(MacEditConst.PredefUnitAdaptive));
			Assert.False(MacEditConst.PredefUnitAdaptive.Equal(MacEditConst.PredefUnitNone));

			// a length squared under a square root is a length again; a bare length is not
			CEvaluator Eval = NewEvaluator();
			Param(Eval, "W", "3", EUnitType.Milimeters);
			CExpression Root = Add(Eval.m_Vars, new CExpression("sqrt(W*W) + 1", EExpressionType.Generic), "R");
			CExpression Odd = Add(Eval.m_Vars, new CExpression("sqrt(W)", EExpressionType.Generic), "Q");
			CExpression Sin = Add(Eval.m_Vars, new CExpression("sin(W)", EExpressionType.Generic), "S");
			Eval.RecalculateAll();
			// 3 mm squared and rooted is 3 again, plus 1 gives 4, still a length; the root of a
			// bare length and the sine of a length are errors.
			Assert.Equal(4.0, Root.m_dValue, 6);
			Assert.True(Root.m_Dimension.Equal(MacEditConst.PredefUnitLength));
			Assert.Equal(EEvaluationStatus.Error, Odd.m_eEvalStatus);
			Assert.Equal(EEvaluationStatus.Error, Sin.m_eEvalStatus);
		}
	}
}
