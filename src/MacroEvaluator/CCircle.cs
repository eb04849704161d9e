using System.Drawing;
using System;
using System.Drawing.Drawing2D;

namespace MacroEvaluator
{
	/// <summary>
	/// Class for a circle. Note: Circle always counter-clockwise orientated!
	/// </summary>
	public class CCircle : CGraphicObject
	{
        /// <summary>
        /// The default placement is center plus radius. The numeric radius 10 holds only until the
        /// first evaluation, and every alternative selector starts at 1.
        /// </summary>
        public CCircle()
        {
            m_eType = EElemType.Circle;
            m_ePlacement = EPlacementType.CirclePtRadius;

            m_dX = m_dY = 0;
            m_dRadius = 10;

            m_sCenterX = new CExpression("");
            m_sCenterY = new CExpression("");
            m_sRadius = new CExpression("");

            m_sCirclePt = "";
            m_sCirclePt2 = "";
            m_sTangLine = "";
            m_sTangLine2 = "";
            m_sTangCircle = "";
            m_sTangCircle2 = "";
            m_iCenterCircleTangNo = 1;
            m_i2LinesTangNo = 1;
            m_i2CirclesTangNo = 1;
            m_i2PointsPlaceNo = 1;
        }
        /// <summary>
        /// Used to make scratch copies of reference circles whose radii are then altered without
        /// touching the originals.
        /// </summary>
        public CCircle(CCircle SrcC)
        {
            Assign(SrcC);
        }

        // The x coord of the center
		public CExpression m_sCenterX;

        // The y coord of the center
		public CExpression m_sCenterY;

        // The radius
		public CExpression m_sRadius;

        // Circle points (for PlacementType CirclePt2)
        public string m_sCirclePt;
        public string m_sCirclePt2;

        // Names of lines and circles for tangents (depending on m_ePlacement)
        public string m_sTangLine;
        public string m_sTangLine2;
        public string m_sTangCircle;
        public string m_sTangCircle2;
        /// <summary>
        /// These selectors choose among alternative solutions: 1 or 2 for center plus circle, 1 to
        /// 4 for two lines, and 1 to 8 for two circles.
        /// </summary>
        public int m_iCenterCircleTangNo;
        public int m_i2LinesTangNo;
        public int m_i2CirclesTangNo;

        public int m_i2PointsPlaceNo;   // no 1,2 for a circle by 2 points

        // Prepare for safety:
        public double m_dRadius;

        //------------------------------------------------------------------

        public override void Assign(CBaseElement Src)
        {
            // Throws InvalidCastException when Src is not a CCircle. New expressions are built
            // from the source text, so the copy keeps no evaluation state of the source
            // expressions.
            CCircle SrcC = (CCircle)Src;
            base.Assign(Src);

            m_sCenterX = new CExpression(SrcC.m_sCenterX.m_sExpr);
            m_sCenterY = new CExpression(SrcC.m_sCenterY.m_sExpr);
            m_sRadius = new CExpression(SrcC.m_sRadius.m_sExpr);

            m_sCirclePt = SrcC.m_sCirclePt;
            m_sCirclePt2 = SrcC.m_sCirclePt2;
            m_sTangLine = SrcC.m_sTangLine;
            m_sTangLine2 = SrcC.m_sTangLine2;
            m_sTangCircle = SrcC.m_sTangCircle;
            m_sTangCircle2 = SrcC.m_sTangCircle2;
            m_iCenterCircleTangNo = SrcC.m_iCenterCircleTangNo;
            m_i2LinesTangNo = SrcC.m_i2LinesTangNo;
            m_i2CirclesTangNo = SrcC.m_i2CirclesTangNo;

            // The computed radius is copied too; the two-circles placement relies on this when it
            // alters its scratch copies.
            m_dRadius = SrcC.m_dRadius;
            m_i2PointsPlaceNo = SrcC.m_i2PointsPlaceNo;
        }
        public override CBaseElement Clone()
        {
            CBaseElement NCirc = new CCircle();
            NCirc.Assign(this);
            return NCirc;
        }
        // Attribute validation:
        public override bool Validate(EFieldID eFieldID, string sVal)
        {
            // Empty text is accepted for every field, including fields this class does not know.
            if (sVal == "")
                return true;

            switch (eFieldID)
            {
                case EFieldID.CircleCenterX:
                case EFieldID.CircleCenterY:
                    return MacEditConst.CheckCoordinateSyntax(sVal);

                case EFieldID.CircleRadius:
                    return MacEditConst.CheckOffsetSyntax(sVal);

                case EFieldID.CircleTangLine:
                case EFieldID.CircleTangLine2:
                case EFieldID.CircleTangCircle:
                case EFieldID.CircleTangCircle2:
                case EFieldID.CircleCirclePoint:
                case EFieldID.CircleCirclePoint2:
                    return MacEditConst.CheckNameSyntax(sVal);

                // The second argument is the number of alternatives: two for center plus circle
                // and for two points, four for two lines, eight for two circles.
                case EFieldID.CircleByCenterCircleTangNo:
                case EFieldID.CircleBy2PtsPlaceNo:
                    return MacEditConst.CheckIntersectNo(sVal, 2);

                case EFieldID.CircleBy2LinesTangNo:
                    return MacEditConst.CheckIntersectNo(sVal, 4);

                case EFieldID.CircleBy2CirclesTangNo:
                    return MacEditConst.CheckIntersectNo(sVal, 8);


            }
            // Any other field accepts only empty text.
            return false;
        }
        // Attribute setting:
        public override void SetValue(EFieldID eFieldID, string sVal)
        {
            // No validation happens here. Convert.ToInt32 throws FormatException on non-numeric
            // text, so values must pass Validate first. Empty text resets a selector to 1.
            switch (eFieldID)
            {
                case EFieldID.CircleCenterX:
                    m_sCenterX = new CExpression(sVal);
                    break;

                case EFieldID.CircleCenterY:
                    m_sCenterY = new CExpression(sVal);
                    break;

                case EFieldID.CircleRadius:
                    m_sRadius = new CExpression(sVal);
                    break;

                case EFieldID.CircleTangLine:
                    m_sTangLine = sVal;
                    break;

                case EFieldID.CircleTangLine2:
                    m_sTangLine2 = sVal;
                    break;

                case EFieldID.CircleTangCircle:
                    m_sTangCircle = sVal;
                    break;

                case EFieldID.CircleTangCircle2:
                    m_sTangCircle2 = sVal;
                    break;

                case EFieldID.CircleByCenterCircleTangNo:
                    m_iCenterCircleTangNo = (sVal == "") ? 1 : Convert.ToInt32(sVal);
                    break;

                case EFieldID.CircleBy2LinesTangNo:
                    m_i2LinesTangNo = (sVal == "") ? 1 : Convert.ToInt32(sVal);
                    break;

                case EFieldID.CircleBy2CirclesTangNo:
                    m_i2CirclesTangNo = (sVal == "") ? 1 : Convert.ToInt32(sVal);
                    break;

                case EFieldID.CircleCirclePoint:
                    m_sCirclePt = sVal;
                    break;

                case EFieldID.CircleCirclePoint2:
                    m_sCirclePt2 = sVal;
                    break;

                case EFieldID.CircleBy2PtsPlaceNo:
                    m_i2PointsPlaceNo = (sVal == "") ? 1 : Convert.ToInt32(sVal);
                    break;
            }
        }
        // Attribute read:
        public override string GetValue(EFieldID eFieldID)
        {
            switch (eFieldID)
            {
                case EFieldID.CircleCenterX:
                    return m_sCenterX.m_sExpr;

                case EFieldID.CircleCenterY:
                    return m_sCenterY.m_sExpr;

                case EFieldID.CircleRadius:
                    return m_sRadius.m_sExpr;

                case EFieldID.CircleTangLine:
                    return m_sTangLine;

                case EFieldID.CircleTangLine2:
                    return m_sTangLine2;

                case EFieldID.CircleTangCircle:
                    return m_sTangCircle;

                case EFieldID.CircleTangCircle2:
                    return m_sTangCircle2;

                case EFieldID.CircleByCenterCircleTangNo:
                    return Convert.ToString(m_iCenterCircleTangNo);

                case EFieldID.CircleBy2LinesTangNo:
                    return Convert.ToString(m_i2LinesTangNo);

                case EFieldID.CircleBy2CirclesTangNo:
                    return Convert.ToString(m_i2CirclesTangNo);

                case EFieldID.CircleCirclePoint:
                    return m_sCirclePt;

                case EFieldID.CircleCirclePoint2:
                    return m_sCirclePt2;

                case EFieldID.CircleBy2PtsPlaceNo:
                    return Convert.ToString(m_i2PointsPlaceNo);

            }
            return "";
        }
        // DStack:
        public override void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack)
        {
            // Check if we have expressions first:
            if (m_ePlacement == EPlacementType.CirclePtRadius ||
                m_ePlacement == EPlacementType.CirclePtLine ||
                m_ePlacement == EPlacementType.CirclePtCircle ||
                m_ePlacement == EPlacementType.CirclePtPt)
            {
                m_sCenterX.UpdateDependencyList(Eval, DStack);
                m_sCenterY.UpdateDependencyList(Eval, DStack);
            }

            // The names and expressions collected here must match what the Evaluate method for the
            // same placement reads. Anything missing here is not evaluated beforehand by
            // EvaluationBase. Selector numbers are plain numbers and add no dependency.
            switch (m_ePlacement)
            {
                case EPlacementType.CirclePtRadius:
                    m_sRadius.UpdateDependencyList(Eval, DStack);
                    break;

                case EPlacementType.CirclePtLine:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangLine);
                    break;

                case EPlacementType.CirclePtCircle:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangCircle);
                    break;

                case EPlacementType.Circle2LinesRadius:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangLine);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangLine2);
                    m_sRadius.UpdateDependencyList(Eval, DStack);
                    break;

                case EPlacementType.Circle2CirclesRadius:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangCircle);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sTangCircle2);
                    m_sRadius.UpdateDependencyList(Eval, DStack);
                    break;

                case EPlacementType.CirclePtPt:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sCirclePt);
                    break;

                case EPlacementType.Circle2PtsRadius:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sCirclePt);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sCirclePt2);
                    m_sRadius.UpdateDependencyList(Eval, DStack);
                    break;
            }
        }
        /// <summary>
        /// This override is required because the static array below hides the base field of the
        /// same name. The base method would return the empty base array.
        /// </summary>
        public override EFieldID[] GetAttribList()
        {
            return m_SupportedAttributes;
        }
        public override EFieldID GetAttribID(string sAttrName)
        {
            // The comparison is case-insensitive, so "radius" and "RADIUS" also match.
            if (String.Compare(sAttrName, "CenterX", true) == 0)
                return EFieldID.CircleCenterX;

            if (String.Compare(sAttrName, "CenterY", true) == 0)
                return EFieldID.CircleCenterY;

            if (String.Compare(sAttrName, "Radius", true) == 0)
                return EFieldID.CircleRadius;

            return EFieldID.Unknown;
        }
        public override string GetAttribName(EFieldID eAttribID)
        {
            switch (eAttribID)
            {
                case EFieldID.CircleCenterX:
                    return "CenterX";

                case EFieldID.CircleCenterY:
                    return "CenterY";

                case EFieldID.CircleRadius:
                    return "Radius";
            }
            return "";
        }
        public override double GetAttribValue(EFieldID eFieldID, out bool bOK)
        {
            bOK = false;
            // Values are exposed only after a successful evaluation; otherwise bOK stays false.
            if (m_eEvalStatus != EEvaluationStatus.Evaluated)
                return 0;

            switch (eFieldID)
            {
                case EFieldID.CircleCenterX:
                    bOK = true;
                    return m_dX;

                case EFieldID.CircleCenterY:
                    bOK = true;
                    return m_dY;

                case EFieldID.CircleRadius:
                    bOK = true;
                    return m_dRadius;
            }
            return 0;
        }
        public override SUnitDimension GetAttribDimension(EFieldID eFieldID)
        {
            switch (eFieldID)
            {
                case EFieldID.CircleCenterX:
                case EFieldID.CircleCenterY:
                case EFieldID.CircleRadius:
                    return MacEditConst.PredefUnitLength;
            }
            return MacEditConst.PredefUnitUnknown;
        }
        /// <summary>
        /// Each expression keeps its own status. Clearing it stops a status from the previous run
        /// from carrying over into this evaluation.
        /// </summary>
        private void ResetEvalFlagForExpressions()
        {
            m_sCenterX.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sCenterY.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sRadius.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
        }
        /// <summary>
        /// Returns at the first failing expression. Fields computed before that point keep their
        /// new values while the status becomes Error.
        /// </summary>
        private EEvaluationStatus EvaluateCirclePtRadius(CEvaluator Eval)
        {
            bool bOK;
            m_dX = Eval.EvaluateAndCheckExpression(m_sCenterX, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            m_dY = Eval.EvaluateAndCheckExpression(m_sCenterY, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            m_dRadius = Eval.EvaluateAndCheckExpression(m_sRadius, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            return EEvaluationStatus.Evaluated;
        }
        private EEvaluationStatus EvaluateCirclePtLine(CEvaluator Eval)
        {
            bool bOK;
            m_dX = Eval.EvaluateAndCheckExpression(m_sCenterX, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            m_dY = Eval.EvaluateAndCheckExpression(m_sCenterY, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            // Referenced objects are fetched by name, type-checked before the cast, and evaluated
            // on demand because they may not have been evaluated yet.
            CGraphicObject Obj = Eval.GetObject(m_sTangLine);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CLine RefLine = (CLine)Obj;
            // The radius is the distance from the given center to the line. A center lying on the
            // line gives zero and is rejected.
            m_dRadius = RefLine.GetPointDistance(m_dX, m_dY);

            if(m_dRadius < MacEditConst.ZeroEps)
                return EEvaluationStatus.Error;

            return EEvaluationStatus.Evaluated;
        }
        private EEvaluationStatus EvaluateCirclePtCircle(CEvaluator Eval)
        {
            // The given point first
            bool bOK;
            m_dX = Eval.EvaluateAndCheckExpression(m_sCenterX, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            m_dY = Eval.EvaluateAndCheckExpression(m_sCenterY, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            // Then the tangent circle
            CGraphicObject Obj = Eval.GetObject(m_sTangCircle);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CCircle RefCircle = (CCircle)Obj;

            // Calculate what is needed:
            double dDirDis = Math.Sqrt((RefCircle.m_dX - m_dX) * (RefCircle.m_dX - m_dX) + (RefCircle.m_dY - m_dY) * (RefCircle.m_dY - m_dY));
            // When the given center lies on the reference circle, the tangent radius is either 0
            // or 2R. 2R is taken and the selector is ignored.
            if (Math.Abs(dDirDis - RefCircle.m_dRadius) < MacEditConst.ZeroEps)
            {
                m_dRadius = 2 * RefCircle.m_dRadius;
                return EEvaluationStatus.Evaluated;
            }

            // Selector 1 touches the reference circle at its nearest point and selector 2 at its
            // farthest. With reference center (0,0) and R 5, center (8,0) gives 3 or 13, and
            // center (2,0) gives 3 or 7. A center equal to the reference center gives R for both
            // selectors.
            if (dDirDis > RefCircle.m_dRadius)
            {
                if (m_iCenterCircleTangNo == 1)
                    m_dRadius = dDirDis - RefCircle.m_dRadius;
                else
                    m_dRadius = dDirDis + RefCircle.m_dRadius;
            }
            else
            {
                if (m_iCenterCircleTangNo == 1)
                    m_dRadius = RefCircle.m_dRadius - dDirDis;
                else
                    m_dRadius = RefCircle.m_dRadius + dDirDis;
            }

            return EEvaluationStatus.Evaluated;
        }
        private EEvaluationStatus EvaluateCircle2LinesRadius(CEvaluator Eval)
        {
            // The base two lines first:
            bool bOK;
            CGraphicObject Obj = Eval.GetObject(m_sTangLine);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CLine RefLine = (CLine)Obj;

            Obj = Eval.GetObject(m_sTangLine2);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CLine RefLine2 = (CLine)Obj;

            // The given radius is attribute:
            m_dRadius = Eval.EvaluateAndCheckExpression(m_sRadius, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            // Calculate what is needed:
            double dTemp, da, dInc, dWSinA, dy;

            // Find the intersection point 
            double det = RefLine2.m_dAX * RefLine.m_dAY - RefLine2.m_dAY * RefLine.m_dAX;
            // det is the cross product of the two lines' (m_dAX, m_dAY) pairs. Together with
            // dWSinA it yields dW, such that RefLine2's point plus dW times its (m_dAX, m_dAY) is
            // the intersection.
            dWSinA = RefLine.m_dAX * (RefLine2.m_dY - RefLine.m_dY) - RefLine.m_dAY * (RefLine2.m_dX - RefLine.m_dX);

            // Check for parallel lines
            if (Math.Abs(det) < 0.0001)
                return EEvaluationStatus.Error;
            
            // The parallel test uses a fixed 0.0001 on det rather than ZeroEps. m_dX and m_dY hold
            // the intersection first and are shifted to the center below.
            double dW = dWSinA / det;

            m_dX = RefLine2.m_dAX * dW + RefLine2.m_dX;
            m_dY = RefLine2.m_dAY * dW + RefLine2.m_dY;

            // dy is the angle between the lines after NormalizeAngle, and da is its bisector
            // measured from RefLine's slope.
            dy = RefLine2.m_dSlope - RefLine.m_dSlope;
            dy = MacEditConst.NormalizeAngle(dy);

            da = RefLine.m_dSlope + dy / 2;

            if (dy > 0)
                dInc = Math.PI / 2;
            else
                dInc = -Math.PI / 2;

            // Selectors 2 and 4 lie in the sectors of the supplementary angle, so their half-angle
            // uses PI minus dy. Each selector step turns the bisector by a quarter turn in the
            // direction of the sign of dy.
            if (m_i2LinesTangNo == 2 || m_i2LinesTangNo == 4)
                dy = Math.PI - dy;

            da = da + (m_i2LinesTangNo - 1) * dInc;
            // The distance from the intersection to the center is r / sin(half-angle). Example
            // with slopes 0 and PI/2 through the origin and r 1: selector 1 gives dy PI/2, da
            // PI/4, distance 1.414 and center (1,1); selector 2 gives (-1,1).
            dTemp = Math.Abs(m_dRadius / Math.Sin(dy / 2));

            // Now the new center
            m_dX = m_dX + dTemp * Math.Cos(da);
            m_dY = m_dY + dTemp * Math.Sin(da);

            return EEvaluationStatus.Evaluated;
        }
        private EEvaluationStatus EvaluateCircle2CirclesRadius(CEvaluator Eval)
        {
            // The base two circles first:
            bool bOK;
            CGraphicObject Obj = Eval.GetObject(m_sTangCircle);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CCircle RefC1 = (CCircle)Obj;

            Obj = Eval.GetObject(m_sTangCircle2);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CCircle RefC2 = (CCircle)Obj;

            // The given radius is attribute:
            m_dRadius = Eval.EvaluateAndCheckExpression(m_sRadius, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            // Calculate what is needed:
            CCircle TmpC1 = new CCircle(RefC1);
            CCircle TmpC2 = new CCircle(RefC2);

            CReferencePoint RefPt = new CReferencePoint();
            // Stays Error for a selector outside 1 to 8.
            EEvaluationStatus eStatus = EEvaluationStatus.Error;

            // What to change:
            switch (m_i2CirclesTangNo)
            {
                case 1:     // n, n
                case 2:     // a, a
                    TmpC1.m_dRadius = Math.Abs(TmpC1.m_dRadius - m_dRadius);
                    TmpC2.m_dRadius = Math.Abs(TmpC2.m_dRadius - m_dRadius);
                    // The remainder 1 or 2, left after subtracting 0, 2, 4 or 6, chooses which of
                    // the two intersection points becomes the center.
                    eStatus = RefPt.Evaluate2CirclesIntersection(TmpC1, TmpC2, m_i2CirclesTangNo);
                    break;

                case 3:     // n, s
                case 4:     // a, e
                    TmpC1.m_dRadius = Math.Abs(TmpC1.m_dRadius - m_dRadius);
                    TmpC2.m_dRadius = TmpC2.m_dRadius + m_dRadius;
                    eStatus = RefPt.Evaluate2CirclesIntersection(TmpC1, TmpC2, m_i2CirclesTangNo - 2);
                    break;

                case 5:     // s, n
                case 6:     // e, a
                    TmpC1.m_dRadius = TmpC1.m_dRadius + m_dRadius;
                    TmpC2.m_dRadius = Math.Abs(TmpC2.m_dRadius - m_dRadius);
                    eStatus = RefPt.Evaluate2CirclesIntersection(TmpC1, TmpC2, m_i2CirclesTangNo - 4);
                    break;

                case 7:     // s, s
                case 8:     // e, e
                    // Example: C1 at (0,0) with R 5, C2 at (8,0) with R 3, r 1. The enlarged
                    // circles of radius 6 and 4 meet at (5.25, ±2.905).
                    TmpC1.m_dRadius = TmpC1.m_dRadius + m_dRadius;
                    TmpC2.m_dRadius = TmpC2.m_dRadius + m_dRadius;
                    eStatus = RefPt.Evaluate2CirclesIntersection(TmpC1, TmpC2, m_i2CirclesTangNo - 6);
                    break;
            }
            // Set the center if ok:
            if (eStatus == EEvaluationStatus.Evaluated)
            {
                // On failure the center keeps its previous value, while m_dRadius already holds
                // the new radius.
                m_dX = RefPt.m_dX;
                m_dY = RefPt.m_dY;
            }

            return eStatus;
        }
        private EEvaluationStatus EvaluateCirclePtPt(CEvaluator Eval)
        {
            bool bOK;
            m_dX = Eval.EvaluateAndCheckExpression(m_sCenterX, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            m_dY = Eval.EvaluateAndCheckExpression(m_sCenterY, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            CGraphicObject Obj = Eval.GetObject(m_sCirclePt);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.RefPoint)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CReferencePoint RefPt = (CReferencePoint)Obj;

            // The radius is the distance from the given center to the point. A point at the center
            // gives zero and is rejected.
            m_dRadius = RefPt.GetPointDistance(m_dX, m_dY);

            if (m_dRadius < MacEditConst.ZeroEps)
                return EEvaluationStatus.Error;

            return EEvaluationStatus.Evaluated;
        }
        private EEvaluationStatus EvaluateCircle2PointsRadius(CEvaluator Eval)
        {
            // the given points first:
            bool bOK;
            CGraphicObject Obj = Eval.GetObject(m_sCirclePt);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.RefPoint)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CReferencePoint RefPt = (CReferencePoint)Obj;

            Obj = Eval.GetObject(m_sCirclePt2);
            if (Obj == null)
                return EEvaluationStatus.Error;

            if (Obj.m_eType != EElemType.RefPoint)
                return EEvaluationStatus.Error;

            if (Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;

            CReferencePoint RefPt2 = (CReferencePoint)Obj;

            // The given radius is attribute:
            m_dRadius = Eval.EvaluateAndCheckExpression(m_sRadius, MacEditConst.PredefUnitLength, out bOK);
            if (!bOK)
                return EEvaluationStatus.Error;

            // Check data
            double dDis = RefPt.GetDistance(new PointF((float)RefPt2.m_dX, (float)RefPt2.m_dY));
            // The chord between the two points must be non-zero and at most the diameter, within
            // ZeroEps. The distance is taken through float coordinates.
            if (dDis < MacEditConst.ZeroEps)
                return EEvaluationStatus.Error;

            if (dDis > (2 * m_dRadius + MacEditConst.ZeroEps))
                return EEvaluationStatus.Error;

            // Calc now
            m_dX = (RefPt.m_dX + RefPt2.m_dX) / 2;
            m_dY = (RefPt.m_dY + RefPt2.m_dY) / 2;

            double dLen;
            // This is the squared distance from the chord midpoint to the center, r² minus (d/2)².
            // It is clamped to zero because the tolerance above lets a chord marginally longer
            // than the diameter through.
            double dNom = m_dRadius * m_dRadius - dDis * dDis / 4;

            if (dNom <= 0)
                dLen = 0;
            else
                dLen = Math.Sqrt(dNom);

            double dAby, dBax;
            // The selector picks the side of the chord, and the offset runs along the chord's
            // perpendicular. For points (0,0) and (6,0) with r 5: midpoint (3,0), offset 4;
            // selector 1 gives (3,4) and selector 2 gives (3,-4).
            if (m_i2PointsPlaceNo == 2)
            {
                dAby = RefPt2.m_dY - RefPt.m_dY;
                dBax = -(RefPt2.m_dX - RefPt.m_dX);
            }
            else
            {
                dAby = -(RefPt2.m_dY - RefPt.m_dY);
                dBax = RefPt2.m_dX - RefPt.m_dX;
            }

            // Non-zero, because coincident points were rejected above.
            double dNorm = Math.Sqrt(dAby * dAby + dBax * dBax);

            m_dX = m_dX + dAby * dLen / dNorm;
            m_dY = m_dY + dBax * dLen / dNorm;

            return EEvaluationStatus.Evaluated;
        }
        public override EEvaluationStatus TryEvaluate(CEvaluator Eval)
        {
            // Handles cached results, cycles and evaluation of every dependency. When it returns
            // true, the status is already final.
            if (EvaluationBase(Eval) == true)
            {
                return m_eEvalStatus;
            }

			// The reset happens only when a fresh computation follows, so a cached result is left
			// alone.
			ResetEvalFlagForExpressions();

            switch (m_ePlacement)
            {
                case EPlacementType.CirclePtRadius:
                    m_eEvalStatus = EvaluateCirclePtRadius(Eval);
                    break;

                case EPlacementType.CirclePtLine:
                    m_eEvalStatus = EvaluateCirclePtLine(Eval);
                    break;

                case EPlacementType.CirclePtCircle:
                    m_eEvalStatus = EvaluateCirclePtCircle(Eval);
                    break;

                case EPlacementType.Circle2LinesRadius:
                    m_eEvalStatus = EvaluateCircle2LinesRadius(Eval);
                    break;

                case EPlacementType.Circle2CirclesRadius:
                    m_eEvalStatus = EvaluateCircle2CirclesRadius(Eval);
                    break;

                case EPlacementType.CirclePtPt:
                    m_eEvalStatus = EvaluateCirclePtPt(Eval);
                    break;

                case EPlacementType.Circle2PtsRadius:
                    m_eEvalStatus = EvaluateCircle2PointsRadius(Eval);
                    break;

                default:
                    m_eEvalStatus = EEvaluationStatus.Error;
                    break;
            }
            return m_eEvalStatus;
        }
        public override string GetDescription()
        {
            return String.Format(MacEditConst.GetString("_DescriptionCircle"), m_sName);
        }
        /// <summary>
        /// Measures distance to the circumference, not to the center. For center (0,0) and radius
        /// 5, the point (3,4) gives 0 and the center gives 5.
        /// </summary>
        public override double GetDistance(PointF Pt)
        {
            if (m_eEvalStatus != EEvaluationStatus.Evaluated)
                return double.MaxValue;

            double dx = Pt.X - m_dX;
            double dy = Pt.Y - m_dY;
            double dDis = Math.Sqrt(dx * dx + dy * dy);

            return Math.Abs(m_dRadius - dDis);
        }
        public override RectangleF GetExtent()
        {
            if (m_eEvalStatus != EEvaluationStatus.Evaluated)
                return CBaseElement.m_EmptyRect;

            // Bounding square of the circle in model coordinates.
            return new RectangleF((float)(m_dX - m_dRadius), (float)(m_dY - m_dRadius), (float)(2 * m_dRadius), (float)(2 * m_dRadius));
        }
        public override void Draw(CMacroDrawingContext MDC, EDrawingFlags eFlags)
        {
            // A hidden circle is still drawn while it is selected.
            if (!m_bVisible && !m_bSelected)
                return;

            if (m_eEvalStatus != EEvaluationStatus.Evaluated)
                return;

            // If highlighted or selected -> another pen
            Pen CurPen;
            if ((m_eFlags & EElemFlags.Highlighted) != 0x0)
                CurPen = CBaseElement.m_HighlightedElemPen;
            else
                CurPen = m_ObjectPen;

            // Selection overrides the highlight pen.
            if (m_bSelected)
                CurPen = m_SelObjectPen;

            // The shared helper path is reset so figures from earlier draws are not stroked again.
            // The transform is applied to the path itself.
            MDC.m_HelpGP.Reset();
            MDC.m_HelpGP.AddEllipse((float)(m_dX - m_dRadius), (float)(m_dY - m_dRadius), (float)(2 * m_dRadius), (float)(2 * m_dRadius));

            // Transform the object to device context:
            MDC.m_HelpGP.Transform(MDC.m_TransformM);

            MDC.m_Gr.DrawPath(CurPen, MDC.m_HelpGP);
        }
        // Save:
        public override void Save(System.Xml.XmlDocument XMLDoc, System.Xml.XmlNode Parent)
        {
            // Only the fields used by the current placement are written. Node names must stay in
            // step with Load.
            System.Xml.XmlNode MacroNode = XMLHelper.CXMLHelper.CreateChildNode(XMLDoc, Parent, System.Xml.XmlNodeType.Element, "Circle");
            base.Save(XMLDoc, MacroNode);

            if (m_ePlacement == EPlacementType.CirclePtRadius ||
                m_ePlacement == EPlacementType.CirclePtLine ||
                m_ePlacement == EPlacementType.CirclePtCircle ||
                m_ePlacement == EPlacementType.CirclePtPt)
            {
                XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "CenterX", m_sCenterX.m_sExpr);
                XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "CenterY", m_sCenterY.m_sExpr);
            }

            switch (m_ePlacement)
            {
                case EPlacementType.CirclePtRadius:
                    // save radius:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Radius", m_sRadius.m_sExpr);
                    break;

                case EPlacementType.CirclePtLine:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Tangent", m_sTangLine);
                    break;

                case EPlacementType.CirclePtCircle:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "TangentCircle", m_sTangCircle);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "TangentNo", Convert.ToString(m_iCenterCircleTangNo));
                    break;

                case EPlacementType.Circle2LinesRadius:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Line1", m_sTangLine);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Line2", m_sTangLine2);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Radius", m_sRadius.m_sExpr);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "PlacementNo", Convert.ToString(m_i2LinesTangNo));
                    break;

                case EPlacementType.Circle2CirclesRadius:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Circle1", m_sTangCircle);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Circle2", m_sTangCircle2);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Radius", m_sRadius.m_sExpr);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "PlacementNo", Convert.ToString(m_i2CirclesTangNo));
                    break;

                case EPlacementType.CirclePtPt:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "CirclePoint", m_sCirclePt);
                    break;

                case EPlacementType.Circle2PtsRadius:
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "CirclePoint", m_sCirclePt);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "CirclePoint2", m_sCirclePt2);
                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "Radius", m_sRadius.m_sExpr);

                    XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, MacroNode, "PlacementNo", Convert.ToString(m_i2PointsPlaceNo));
                    break;
            }
        }
        // Read:
        public override bool Load(System.Xml.XmlNode Parent)
        {
            // Set defaults first:
            base.Load(Parent);

            string sTemp;
            bool bMissing;
            bool bError;

            // The branches read m_ePlacement, so it must hold the saved placement by this point.
            // Nodes belonging to other placements are ignored.
            if (m_ePlacement == EPlacementType.CirclePtRadius ||
                m_ePlacement == EPlacementType.CirclePtLine ||
                m_ePlacement == EPlacementType.CirclePtCircle ||
                m_ePlacement == EPlacementType.CirclePtPt)
            {
                sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "CenterX", "", out bMissing);
                m_sCenterX = new CExpression(sTemp);
                sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "CenterY", "", out bMissing);
                m_sCenterY = new CExpression(sTemp);
            }

            switch (m_ePlacement)
            {
                case EPlacementType.CirclePtRadius:
                    sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Radius", "", out bMissing);
                    m_sRadius = new CExpression(sTemp);
                    break;

                case EPlacementType.CirclePtLine:
                    m_sTangLine = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Tangent", "", out bMissing);
                    break;

                case EPlacementType.CirclePtCircle:
                    m_sTangCircle = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "TangentCircle", "", out bMissing);
                    m_iCenterCircleTangNo = XMLHelper.CXMLHelper.GetXMLNodeAsInt(Parent, "TangentNo", 1, out bMissing, out bError);
                    break;

                case EPlacementType.Circle2LinesRadius:
                    m_sTangLine = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Line1", "", out bMissing);
                    m_sTangLine2 = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Line2", "", out bMissing);
                    sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Radius", "", out bMissing);
                    m_sRadius = new CExpression(sTemp);
                    m_i2LinesTangNo = XMLHelper.CXMLHelper.GetXMLNodeAsInt(Parent, "PlacementNo", 1, out bMissing, out bError);
                    break;

                case EPlacementType.Circle2CirclesRadius:
                    m_sTangCircle = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Circle1", "", out bMissing);
                    m_sTangCircle2 = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Circle2", "", out bMissing);
                    sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Radius", "", out bMissing);
                    m_sRadius = new CExpression(sTemp);
                    m_i2CirclesTangNo = XMLHelper.CXMLHelper.GetXMLNodeAsInt(Parent, "PlacementNo", 1, out bMissing, out bError);
                    break;

                case EPlacementType.CirclePtPt:
                    m_sCirclePt = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "CirclePoint", "", out bMissing);
                    break;

                case EPlacementType.Circle2PtsRadius:
                    m_sCirclePt = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "CirclePoint", "", out bMissing);
                    m_sCirclePt2 = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "CirclePoint2", "", out bMissing);
                    sTemp = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Radius", "", out bMissing);
                    m_sRadius = new CExpression(sTemp);

                    m_i2PointsPlaceNo = XMLHelper.CXMLHelper.GetXMLNodeAsInt(Parent, "PlacementNo", 1, out bMissing, out bError);
                    break;
            }
            // Always true: missing nodes fall back to empty text or 1, and a missing name does not
            // fail the load.
            return true;
        }

        // All attributes
        static EFieldID[] m_SupportedAttributes = new EFieldID[] {
            EFieldID.CircleCenterX,
            EFieldID.CircleCenterY,
            EFieldID.CircleRadius
        };
    }
}
