/*
 * Models a reference point in a macro drawing and computes its coordinates in one of eight
 * placement modes. The modes are direct coordinates, a cartesian or polar offset from a base
 * position, the crossing of two lines, of a line and a circle or of two circles, a distance along
 * a line from another point, and an arc angle around a circle from another point. Editors read and
 * write each input as a string through Validate, SetValue and GetValue, and UpdateDependencyList
 * reports what the current mode refers to. TryEvaluate resets the expression flags and dispatches
 * on m_ePlacement to one evaluator, which writes m_dX and m_dY; the attribute, hit-test, extent
 * and drawing methods only use those coordinates once the status is Evaluated. Save and Load write
 * and read only the XML children of the current placement.
 */
using System;
using System.Text;
using System.Xml;
using System.Resources;
using System.Globalization;

using System.Drawing;

using XMLHelper;

namespace MacroEvaluator
{
    /// <summary>
    /// Inputs are kept as text: expressions in CExpression fields and referenced objects by name,
    /// resolved through the evaluator at evaluation time. The result lives in the inherited m_dX
    /// and m_dY, which the drawing code converts as physical coordinates, and m_eEvalStatus tells
    /// whether they are current.
    /// </summary>
    public class CReferencePoint : CGraphicObject
    {
        /// <summary>
        /// Half length of each cross arm and radius of the small circle for an unselected point, in
        /// drawing-context units after PhysCoord2MDC; selected and highlighted points use the
        /// larger pair below.
        /// </summary>
        static private int m_iPtCrossSize = 8;
        static private int m_iPtCircSize = 4;
        static private int m_iSelPtCrossSize = 10;
        static private int m_iSelPtCircSize = 5;
        /// <summary>
        /// Same colour as the selection pen but width 1, so the circle around a selected point is
        /// drawn thinner than its cross.
        /// </summary>
        static private Pen m_RefPtSelCircPen = new Pen(m_SelObjectPen.Color, 1); 
        /// <summary>
        /// Thin circle pen for highlighted points, taking its colour from the highlight pen.
        /// </summary>
        static private Pen m_RefPtHighlightCircPen = new Pen(m_HighlightedElemPen.Color, 1); 

        /// <summary>
        /// Only X and Y are published as readable attributes; GetAttribList hands out this same
        /// array instance on every call, so changing its contents changes it for all reference
        /// points.
        /// </summary>
        static private EFieldID[] m_SupportedAttributes = new EFieldID[] { EFieldID.RefPtXPos, EFieldID.RefPtYPos };

        /// <summary>
        /// Base position: in RefPtCoord mode this is the point itself, in the two offset modes it
        /// is the position the offset is added to.
        /// </summary>
        public CExpression m_sXPos;
        public CExpression m_sYPos;
        /// <summary>
        /// Name of another reference point; used as the start point by RefPtLinePtDist and
        /// RefPtCirclePtArc.
        /// </summary>
        public string m_sBasePtName;

        /// <summary>
        /// Cartesian offsets, evaluated as lengths and added to the base position in RefPtCarthOfs
        /// mode.
        /// </summary>
        public CExpression m_sXOfs;
        public CExpression m_sYOfs;
        /// <summary>
        /// Polar offset: the angle is evaluated in the angle unit and passed directly to Math.Cos
        /// and Math.Sin, the distance in the length unit.
        /// </summary>
        public CExpression m_sAngleOfs;
        public CExpression m_sDistOfs;
        /// <summary>
        /// The four object names are looked up with Eval.GetObject during evaluation, and
        /// evaluation fails if the object is missing or of the wrong element type.
        /// </summary>
        public string m_sBaseLine;
        public string m_sIntersectLine;
        public string m_sBaseCircle;
        public string m_sIntersectCircle;
        /// <summary>
        /// Selects one of the two candidate intersections: 1 takes the smaller line parameter or
        /// the first circle-circle point, any other value takes the other one.
        /// </summary>
        public int m_iIntersectNo;
        /// <summary>
        /// Converted into a line parameter step by dividing by the line's GetMetric.
        /// </summary>
        public CExpression m_sBaseDistance;    // in the direction of the line
        /// <summary>
        /// Angle added to the direction of the base point seen from the circle centre.
        /// </summary>
        public CExpression m_sAngleDistance;   // on the circle

        /// <summary>
        /// New points start in coordinate mode at the origin with every expression empty, which
        /// Validate accepts; the intersection number starts at 1, the same default SetValue and
        /// Load use.
        /// </summary>
        public CReferencePoint()
        {
            m_eType = EElemType.RefPoint;
            m_ePlacement = EPlacementType.RefPtCoord;
            // m_dX and m_dY are inherited and hold the evaluated result, not user input.
            m_dX = m_dY = 0;

            m_sXPos = new CExpression("");
            m_sYPos = new CExpression("");
            m_sBasePtName = "";
            
            m_sXOfs = new CExpression("");
            m_sYOfs = new CExpression("");
            m_sAngleOfs = new CExpression("");
            m_sDistOfs = new CExpression("");
            m_sBaseLine = "";
            m_sIntersectLine = "";
            m_sBaseCircle = "";
            m_sIntersectCircle = "";
            m_iIntersectNo = 1;
            m_sBaseDistance = new CExpression("");
            m_sAngleDistance = new CExpression("");
        }
    	
        /// <summary>
        /// The cast throws if Src is not a CReferencePoint. Each expression is rebuilt from the
        /// source's text, so the copy gets its own CExpression objects and its evaluation flags are
        /// independent of the source's.
        /// </summary>
        public override void Assign(CBaseElement Src)
        { 
            CReferencePoint A = (CReferencePoint)Src;

            base.Assign(Src);
            m_sXPos = new CExpression(A.m_sXPos.m_sExpr);
            m_sYPos = new CExpression(A.m_sYPos.m_sExpr);
            m_sBasePtName = A.m_sBasePtName;
            m_sXOfs = new CExpression(A.m_sXOfs.m_sExpr);
            m_sYOfs = new CExpression(A.m_sYOfs.m_sExpr);
            m_sAngleOfs = new CExpression(A.m_sAngleOfs.m_sExpr);
            m_sDistOfs = new CExpression(A.m_sDistOfs.m_sExpr);
            m_sBaseLine = A.m_sBaseLine;
            m_sIntersectLine = A.m_sIntersectLine;
            m_sBaseCircle = A.m_sBaseCircle;
            m_sIntersectCircle = A.m_sIntersectCircle;
            m_iIntersectNo = A.m_iIntersectNo;
            m_sBaseDistance = new CExpression(A.m_sBaseDistance.m_sExpr);
            m_sAngleDistance = new CExpression(A.m_sAngleDistance.m_sExpr);
        }

        /// <summary>
        /// Builds a default point and overwrites all of it with Assign, so every copy rule lives in
        /// Assign.
        /// </summary>
        public override CBaseElement Clone()
        {
            CBaseElement NewClone = new CReferencePoint();

            NewClone.Assign(this);
            return NewClone;
        }


        /// <summary>
        /// Euclidean distance from (dX, dY) to the stored coordinates, for example 5 from (3, 4) to
        /// a point at the origin; unlike GetDistance it does not check whether the point has been
        /// evaluated.
        /// </summary>
        public double GetPointDistance(double dX, double dY)
        {
            double dXDist = dX-m_dX;
            double dYDist = dY-m_dY;
	
            return Math.Sqrt(dXDist*dXDist + dYDist*dYDist);
        }

        /// <summary>
        /// Selective Validation of a given string before it's assigned a field
        /// </summary>
        public override bool Validate(EFieldID eFieldID, string sVal)
        {
            // Stays false for any field ID not listed below, so fields of other element types are
            // rejected.
            bool bRes = false;

            if(sVal == "")  // empty strings are always valid, because we can just put something in later
                return true;
            // Base positions use the coordinate syntax, offsets and distances the offset syntax,
            // object names the name syntax; both intersection-number fields share one check.
            switch(eFieldID)
            {
                case EFieldID.RefPtXPos:
                case EFieldID.RefPtYPos:
                    bRes = MacEditConst.CheckCoordinateSyntax(sVal);
                    break;

                case EFieldID.RefPtXOfs:
                case EFieldID.RefPtYOfs:
                case EFieldID.RefPtAngleOfs:
                case EFieldID.RefPtDistOfs:
                case EFieldID.RefPtBaseDistance:
                case EFieldID.RefPtAngleDistance:
                    bRes = MacEditConst.CheckOffsetSyntax(sVal);
                    break;

                case EFieldID.RefPtBasePtName:
                case EFieldID.RefPtIntersectLine:
                case EFieldID.RefPtIntersectCircle:
                case EFieldID.RefPtBaseLine:
                case EFieldID.RefPtBaseCircle:

                    bRes = MacEditConst.CheckNameSyntax(sVal);
                    break;

                case EFieldID.RefPtLineCircIntersectNo:
                case EFieldID.RefPtCircCircIntersectNo:
                    // Both kinds of intersection have two candidate points, matching the two roots
                    // chosen during evaluation, so 2 is passed as the second argument.
                    bRes = MacEditConst.CheckIntersectNo(sVal, 2);
                    break;
            }
            return bRes;
        }

        /// <summary>
        /// Stores without checking, so callers run Validate first; field IDs not handled here are
        /// silently ignored.
        /// </summary>
        public override void SetValue(EFieldID eFieldID, string sVal)
        {
            switch(eFieldID)
            {
                case EFieldID.RefPtXPos:
                    m_sXPos = new CExpression(sVal);
                    break;
                case EFieldID.RefPtYPos:
                    m_sYPos = new CExpression(sVal);
                    break;

                case EFieldID.RefPtXOfs:
                    m_sXOfs = new CExpression(sVal);
                    break;
                case EFieldID.RefPtYOfs:
                    m_sYOfs = new CExpression(sVal);
                    break;
                case EFieldID.RefPtAngleOfs:
                    m_sAngleOfs = new CExpression(sVal);
                    break;
                case EFieldID.RefPtDistOfs:
                    m_sDistOfs = new CExpression(sVal);
                    break;
                case EFieldID.RefPtBaseDistance:
                    m_sBaseDistance = new CExpression(sVal);
                    break;
                case EFieldID.RefPtAngleDistance:
                    m_sAngleDistance = new CExpression(sVal);
                    break;
                case EFieldID.RefPtBasePtName:
                    m_sBasePtName = sVal;
                    break;
                case EFieldID.RefPtBaseLine:
                    m_sBaseLine = sVal;
                    break;
                case EFieldID.RefPtIntersectLine:
                    m_sIntersectLine = sVal;
                    break;
                case EFieldID.RefPtBaseCircle:
                    m_sBaseCircle = sVal;
                    break;
                case EFieldID.RefPtIntersectCircle:
                    m_sIntersectCircle = sVal;
                    break;
                case EFieldID.RefPtLineCircIntersectNo:
                case EFieldID.RefPtCircCircIntersectNo:
                    // Empty text falls back to 1; any other text goes through Convert.ToInt32,
                    // which throws on non-numeric input.
                    m_iIntersectNo = (sVal == "") ? 1 : Convert.ToInt32(sVal);
                    break;
            }
        }

        /// <summary>
        /// Inverse of SetValue, returning the stored expression text or name; unknown field IDs
        /// give an empty string.
        /// </summary>
        public override string GetValue(EFieldID eFieldID)
        {
            switch(eFieldID)
            {
                case EFieldID.RefPtXPos:
                    return m_sXPos.m_sExpr;
                case EFieldID.RefPtYPos:
                    return m_sYPos.m_sExpr;
                case EFieldID.RefPtXOfs:
                    return m_sXOfs.m_sExpr;
                case EFieldID.RefPtYOfs:
                    return m_sYOfs.m_sExpr;
                case EFieldID.RefPtAngleOfs:
                    return m_sAngleOfs.m_sExpr;
                case EFieldID.RefPtDistOfs:
                    return m_sDistOfs.m_sExpr;
                case EFieldID.RefPtBaseDistance:
                    return m_sBaseDistance.m_sExpr;
                case EFieldID.RefPtAngleDistance:
                    return m_sAngleDistance.m_sExpr;
                case EFieldID.RefPtBasePtName:
                    return m_sBasePtName;
                case EFieldID.RefPtBaseLine:
                    return m_sBaseLine;
                case EFieldID.RefPtIntersectLine:
                    return m_sIntersectLine;
                case EFieldID.RefPtBaseCircle:
                    return m_sBaseCircle;
                case EFieldID.RefPtIntersectCircle:
                    return m_sIntersectCircle;
                case EFieldID.RefPtLineCircIntersectNo:
                case EFieldID.RefPtCircCircIntersectNo:
                    // Both intersection-number fields read the same integer, so they cannot hold
                    // different values.
                    return Convert.ToString(m_iIntersectNo);
            }
            return "";
        }

        /// <summary>
        /// Registers only what the current placement mode will read when evaluated, so inputs left
        /// over from other modes create no dependencies.
        /// </summary>
        public override void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack)
        {
            // The base position expressions are used by the coordinate mode and both offset modes,
            // and by none of the intersection or along-shape modes.
            if(m_ePlacement == EPlacementType.RefPtCoord || 
                m_ePlacement == EPlacementType.RefPtCarthOfs ||
                m_ePlacement == EPlacementType.RefPtPolarOfs)
            {
                m_sXPos.UpdateDependencyList(Eval, DStack);
                m_sYPos.UpdateDependencyList(Eval, DStack);
            }
            switch(m_ePlacement)
            {
                case EPlacementType.RefPtCarthOfs:
                    m_sXOfs.UpdateDependencyList(Eval, DStack);
                    m_sYOfs.UpdateDependencyList(Eval, DStack);
                    break;
                case EPlacementType.RefPtPolarOfs:
                    m_sAngleOfs.UpdateDependencyList(Eval, DStack);
                    m_sDistOfs.UpdateDependencyList(Eval, DStack);
                    break;
                case EPlacementType.RefPtLineLine:
                    // Intersections depend on the named objects only; the intersection number is a
                    // plain integer and adds nothing.
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseLine);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sIntersectLine);
                    break;
                case EPlacementType.RefPtLineCircle:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseLine);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sIntersectCircle);
                    break;
                case EPlacementType.RefPtLinePtDist:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseLine);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBasePtName);
                    m_sBaseDistance.UpdateDependencyList(Eval, DStack);
                    break;
                case EPlacementType.RefPtCircleCircle:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseCircle);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sIntersectCircle);
                    break;
                case EPlacementType.RefPtCirclePtArc:
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseCircle);
                    ObjectNameDependencyListUpdate(Eval, DStack, m_sBasePtName);
                    m_sAngleDistance.UpdateDependencyList(Eval, DStack);
                    break;
            }
        }

        // get attributes from fieldid and vice versa
        public override EFieldID[] GetAttribList()
        {
            return m_SupportedAttributes;
        }

        /// <summary>
        /// Names are matched case-insensitively, so "x" and "X" both give RefPtXPos.
        /// </summary>
        public override EFieldID GetAttribID(string sAttrName)
        {
            if(String.Compare(sAttrName, "X", true) == 0)
                return EFieldID.RefPtXPos;
            else if(String.Compare(sAttrName, "Y", true) == 0)
                return EFieldID.RefPtYPos;
            return EFieldID.Unknown;
        }
    		
        public override string GetAttribName(EFieldID eAttribID)
        {
            switch(eAttribID)
            {
                case EFieldID.RefPtXPos:
                    return "X";
                case EFieldID.RefPtYPos:
                    return "Y";
            }
            return "";
        }

        /// <summary>
        /// Returns 0.0 with bOK false unless the point is evaluated and the field is X or Y, so
        /// callers must check bOK rather than the value.
        /// </summary>
        public override double GetAttribValue(EFieldID eFieldID, out bool bOK)
        {
            bOK = false;
            if(m_eEvalStatus == EEvaluationStatus.Evaluated)
            {
                switch(eFieldID)
                {
                    case EFieldID.RefPtXPos:
                        bOK = true;
                        return m_dX;
                    case EFieldID.RefPtYPos:
                        bOK = true;
                        return m_dY;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// X and Y are lengths; any other field reports the unknown dimension.
        /// </summary>
        public override SUnitDimension GetAttribDimension(EFieldID eFieldID)
        {
            switch(eFieldID)
            {
                case EFieldID.RefPtXPos:
                case EFieldID.RefPtYPos:
                    return MacEditConst.PredefUnitLength;
            }
            return MacEditConst.PredefUnitUnknown;
        }


        /*********************************  EVALUATION **************************/

        private void ResetEvalFlagForExpressions()
        {
            // Every expression is marked NotEvaluated, including those the current mode does not
            // use, so a new TryEvaluate computes them again.
            m_sXPos.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sYPos.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sXOfs.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sYOfs.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sAngleOfs.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sDistOfs.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sBaseDistance.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_sAngleDistance.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
        }


        /// <summary>
        /// Each coordinate must evaluate as a length; the first failure returns Error, possibly
        /// after m_dX has already been overwritten.
        /// </summary>
        EEvaluationStatus EvaluateRefPtCoord(CEvaluator Eval)
        {
            bool bRet;
	
            m_dX = Eval.EvaluateAndCheckExpression(m_sXPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            m_dY = Eval.EvaluateAndCheckExpression(m_sYPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Adds the evaluated deltas to the base position; for example base (10, 5) with deltas (2,
        /// -3) gives (12, 2).
        /// </summary>
        EEvaluationStatus EvaluateRefPtCarthOfs(CEvaluator Eval)
        {
            double dXOfs, dYOfs;
            bool bRet;
	
            m_dX = Eval.EvaluateAndCheckExpression(m_sXPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            m_dY = Eval.EvaluateAndCheckExpression(m_sYPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            dXOfs = Eval.EvaluateAndCheckExpression(m_sXOfs, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            dYOfs = Eval.EvaluateAndCheckExpression(m_sYOfs, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            // The offsets are added only after all four expressions have succeeded.
            m_dX+= dXOfs;
            m_dY+= dYOfs;
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Moves from the base position by a distance along an angle; for example base (0, 0),
        /// distance 2 and angle π/2 give about (0, 2).
        /// </summary>
        EEvaluationStatus EvaluateRefPtPolarOfs(CEvaluator Eval)
        {
            double dDist, dAngle;
            bool bRet;
	
            m_dX = Eval.EvaluateAndCheckExpression(m_sXPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            m_dY = Eval.EvaluateAndCheckExpression(m_sYPos, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            dDist = Eval.EvaluateAndCheckExpression(m_sDistOfs, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            // The result is used as radians, since it goes straight into Math.Cos and Math.Sin.
            dAngle = Eval.EvaluateAndCheckExpression(m_sAngleOfs, MacEditConst.PredefUnitAngle, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
            m_dX+= dDist*Math.Cos(dAngle);
            m_dY+= dDist*Math.Sin(dAngle);
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Lines are stored as a point (m_dX, m_dY) and a direction (m_dAX, m_dAY). The result
        /// comes from solving P1 + t·A1 = P2 + s·A2 for s with 2D cross products, and the point is
        /// then placed on the second line.
        /// </summary>
        EEvaluationStatus EvaluateRefPtLineLine(CEvaluator Eval)
        {
            CGraphicObject Obj;

            Obj = Eval.GetObject(m_sBaseLine);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;
            // TryEvaluate on the referenced line evaluates it first if needed, so the point never
            // reads stale line data.
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CLine Line1 = (CLine)Obj;
	
            Obj = Eval.GetObject(m_sIntersectLine);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CLine Line2 = (CLine)Obj;
	    
            double dDetA = Line2.m_dAX*Line1.m_dAY - Line2.m_dAY*Line1.m_dAX;
            if(Math.Abs(dDetA) < 0.0001)  // lines are parallel
                return EEvaluationStatus.Error;
	    
            double dDetB = Line1.m_dAX*(Line2.m_dY-Line1.m_dY) - Line1.m_dAY*(Line2.m_dX-Line1.m_dX);
            double dParam2 = dDetB/dDetA;
	    
            m_dX = Line2.m_dAX * dParam2 + Line2.m_dX;
            m_dY = Line2.m_dAY * dParam2 + Line2.m_dY;
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Substitutes P + t·A into the circle equation, giving the quadratic dA·t² + dB·t + dC = 0
        /// in the line parameter t.
        /// </summary>
        EEvaluationStatus EvaluateRefPtLineCircle(CEvaluator Eval)
        {
            CGraphicObject Obj;
	
            Obj = Eval.GetObject(m_sBaseLine);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CLine Line = (CLine)Obj;
	    
            Obj = Eval.GetObject(m_sIntersectCircle);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CCircle Circle = (CCircle)Obj;
	    
            // Example: line through (-5, 0) with direction (1, 0) and a circle at the origin with
            // radius 3 give dA = 1, dB = -10, dC = 16, discriminant 36, roots 8 and 2.
            double dA = Line.m_dAX * Line.m_dAX + Line.m_dAY*Line.m_dAY;
            double dB = 2.0*Line.m_dAX * (Line.m_dX-Circle.m_dX) + 2.0*Line.m_dAY * (Line.m_dY-Circle.m_dY);
            double dC = (Line.m_dX-Circle.m_dX) * (Line.m_dX-Circle.m_dX) +
            	(Line.m_dY-Circle.m_dY) * (Line.m_dY-Circle.m_dY) - Circle.m_dRadius*Circle.m_dRadius;
	    
            double dDet = dB*dB - 4.0*dA*dC;
            // A discriminant slightly below zero, within a tolerance scaled by dA, is treated as a
            // tangent so rounding does not reject a touching line.
            if(dDet < 0 && dDet > -0.0001*4.0*dA)
                dDet = 0;
            if(dDet < 0)
                return EEvaluationStatus.Error;
            double dDetSqrt = Math.Sqrt(dDet);
            double dTA = (-dB + dDetSqrt)/(2.0*dA);
            double dTB = (-dB - dDetSqrt)/(2.0*dA);
            double dParam;
            // Intersection number 1 takes the smaller parameter, the crossing met first along the
            // line direction: t = 2, that is (-3, 0), in the example above, and any other number
            // takes t = 8, that is (3, 0).
            if(m_iIntersectNo == 1)
               dParam = Math.Min(dTA, dTB);
            else
               dParam = Math.Max(dTA, dTB);
	    
            m_dX = Line.m_dAX * dParam + Line.m_dX;
            m_dY = Line.m_dAY * dParam + Line.m_dY;
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Projects the base point onto the base line as a parameter, then moves along the line by
        /// the evaluated distance.
        /// </summary>
        EEvaluationStatus EvaluateRefPtLinePtDist(CEvaluator Eval)
        {
            CGraphicObject Obj;
	
            Obj = Eval.GetObject(m_sBaseLine);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Line)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CLine Line = (CLine)Obj;
	    
            Obj = Eval.GetObject(m_sBasePtName);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.RefPoint)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CReferencePoint BasePt = (CReferencePoint)Obj;
	    
            bool bRet;
            double dDist = Eval.EvaluateAndCheckExpression(m_sBaseDistance, MacEditConst.PredefUnitLength, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
	    
            // The base point need not lie on the line; only its parameter on the line is used.
            double dParam = Line.GetParamForPoint(BasePt.m_dX, BasePt.m_dY);
            // Dividing by the line's metric turns a length into a parameter step; with a metric of
            // 2, a distance of 4 moves the parameter by 2. Negative distances move backwards along
            // the direction.
            dParam+= dDist/Line.GetMetric();
	    
            m_dX = Line.m_dAX * dParam + Line.m_dX;
            m_dY = Line.m_dAY * dParam + Line.m_dY;
	
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Public helper that intersects two already evaluated circles. a is the distance from C1's
        /// centre along the line of centres to the common chord, and h is half the chord's length.
        /// m_dX and m_dY are written only when a result exists.
        /// </summary>
        public EEvaluationStatus Evaluate2CirclesIntersection(CCircle C1, CCircle C2, int iIntersectNo)
        {
            // d is the distance between the centres; it becomes a divisor below, which is why the
            // concentric case is rejected first.
            double d = Math.Sqrt((C2.m_dX-C1.m_dX) * (C2.m_dX-C1.m_dX) + (C2.m_dY-C1.m_dY) * (C2.m_dY-C1.m_dY));
	    
            if(d < MacEditConst.ZeroEps)   // circles are concentric
                return EEvaluationStatus.Error;
            if(d > (C1.m_dRadius + C2.m_dRadius + MacEditConst.ZeroEps))   // circles don't intersect
                return EEvaluationStatus.Error;
            // One circle lies inside the other without touching; as with the checks above, ZeroEps
            // tolerance lets tangent circles through.
            if(d < Math.Abs(C1.m_dRadius-C2.m_dRadius) - MacEditConst.ZeroEps)
                return EEvaluationStatus.Error;

            // Example: C1 at (0, 0) and C2 at (6, 0), both with radius 5, give d = 6, a = 3 and h
            // = 4.
            double a = (C1.m_dRadius*C1.m_dRadius - C2.m_dRadius*C2.m_dRadius + d*d)/(2.0*d);
            double h;
            double dSqrt = C1.m_dRadius*C1.m_dRadius - a*a;
            if(dSqrt < 0)		// for numerical reasons, if two circles are tangential
                dSqrt = 0;
            h = Math.Sqrt(dSqrt);
	    
            // (xA, yA) is the midpoint of the common chord on the line of centres, (3, 0) in the
            // example.
            double xA = C1.m_dX + a/d * (C2.m_dX - C1.m_dX);
            double yA = C1.m_dY + a/d * (C2.m_dY - C1.m_dY);
            // Number 1 steps from the chord midpoint along the centre direction rotated by +90
            // degrees, giving (3, 4) in the example; any other number gives (3, -4).
            if(iIntersectNo == 1)
            {
                m_dX = xA - h/d * (C2.m_dY - C1.m_dY);
                m_dY = yA + h/d * (C2.m_dX - C1.m_dX);
            }
            else
            {
                m_dX = xA + h/d * (C2.m_dY - C1.m_dY);
                m_dY = yA - h/d * (C2.m_dX - C1.m_dX);
            }
            return EEvaluationStatus.Evaluated;
        }

        /// <summary>
        /// Resolves both named circles, evaluating them if needed, and hands the geometry to
        /// Evaluate2CirclesIntersection with the stored intersection number.
        /// </summary>
        EEvaluationStatus EvaluateRefPtCircleCircle(CEvaluator Eval)
        {
            CGraphicObject Obj;

            Obj = Eval.GetObject(m_sBaseCircle);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CCircle Circle1 = (CCircle)Obj;
	    
            Obj = Eval.GetObject(m_sIntersectCircle);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CCircle Circle2 = (CCircle)Obj;

            return Evaluate2CirclesIntersection(Circle1, Circle2, m_iIntersectNo);
        }

        /// <summary>
        /// Places the point on the circle at the angle of the base point seen from the centre plus
        /// the evaluated angle distance. The base point need not lie on the circle; only its
        /// direction matters.
        /// </summary>
        EEvaluationStatus EvaluateRefPtCirclePtArc(CEvaluator Eval)
        {
            CGraphicObject Obj;

            Obj = Eval.GetObject(m_sBaseCircle);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.Circle)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CCircle Circle = (CCircle)Obj;
	    
            Obj = Eval.GetObject(m_sBasePtName);
            if(Obj == null)
                return EEvaluationStatus.Error;
	    
            if(Obj.m_eType != EElemType.RefPoint)
                return EEvaluationStatus.Error;
            if(Obj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                return EEvaluationStatus.Error;
            CReferencePoint BasePt = (CReferencePoint)Obj;
	    
            bool bRet;
            // Evaluated in the angle unit and used as radians by Math.Cos and Math.Sin below.
            double dAngleDist = Eval.EvaluateAndCheckExpression(m_sAngleDistance, MacEditConst.PredefUnitAngle, out bRet);
            if(!bRet)
                return EEvaluationStatus.Error;
	    
            if(Math.Abs(BasePt.m_dX-Circle.m_dX) < MacEditConst.ZeroEps &&
                Math.Abs(BasePt.m_dY-Circle.m_dY) < MacEditConst.ZeroEps)   // base point lies on the circle centre
                return EEvaluationStatus.Error;
	    
            // Example: centre (0, 0), radius 2, base point (5, 0) and an angle distance of π/2
            // give an angle of π/2 and the point (0, 2).
            double dAngle = Math.Atan2(BasePt.m_dY-Circle.m_dY, BasePt.m_dX-Circle.m_dX);
            dAngleDist+= dAngle;
	    
            m_dX = Circle.m_dX + Circle.m_dRadius * Math.Cos(dAngleDist);
            m_dY = Circle.m_dY + Circle.m_dRadius * Math.Sin(dAngleDist);
	
            return EEvaluationStatus.Evaluated;
        }


        /// <summary>
        /// When EvaluationBase returns true, the stored status is returned without recomputing.
        /// Otherwise the expression flags are reset and exactly one evaluator runs for the current
        /// placement, and its status becomes the point's status.
        /// </summary>
        public override EEvaluationStatus TryEvaluate(CEvaluator Eval)
        {
            if(EvaluationBase(Eval))
                return m_eEvalStatus;
	
            ResetEvalFlagForExpressions();
            switch(m_ePlacement)
            {
                case EPlacementType.RefPtCoord:
                    m_eEvalStatus = EvaluateRefPtCoord(Eval);
                    break;
                case EPlacementType.RefPtCarthOfs:
                    m_eEvalStatus = EvaluateRefPtCarthOfs(Eval);
                    break;
                case EPlacementType.RefPtPolarOfs:
                    m_eEvalStatus = EvaluateRefPtPolarOfs(Eval);
                    break;
                case EPlacementType.RefPtLineLine:
                    m_eEvalStatus = EvaluateRefPtLineLine(Eval);
                    break;
                case EPlacementType.RefPtLineCircle:
                    m_eEvalStatus = EvaluateRefPtLineCircle(Eval);
                    break;
                case EPlacementType.RefPtLinePtDist:
                    m_eEvalStatus = EvaluateRefPtLinePtDist(Eval);
                    break;
                case EPlacementType.RefPtCircleCircle:
                    m_eEvalStatus = EvaluateRefPtCircleCircle(Eval);
                    break;
                case EPlacementType.RefPtCirclePtArc:
                    m_eEvalStatus = EvaluateRefPtCirclePtArc(Eval);
                    break;
                // A placement value not handled by any evaluator marks the point as failed.
                default:
                    m_eEvalStatus = EEvaluationStatus.Error;
                    break;
            }
	    
            return m_eEvalStatus;
        }

        /// <summary>
        /// Formats a localized template with the point's name, using the current culture.
        /// </summary>
        public override string GetDescription()
        {
            return String.Format(CultureInfo.CurrentCulture, MacEditConst.GetString("_DescriptionPoint"), m_sName);
        }

        /// <summary>
        /// Pt is compared directly with m_dX and m_dY, so it must be in the same physical
        /// coordinates, not in drawing-context units.
        /// </summary>
        public override double GetDistance(PointF Pt)
        {
            if(m_eEvalStatus != EEvaluationStatus.Evaluated)     // not evaluated
                return double.MaxValue;		// this should rule it out

            double dXDist = Pt.X-m_dX;
            double dYDist = Pt.Y-m_dY;

            return Math.Sqrt(dXDist*dXDist + dYDist*dYDist);
        }

        /// <summary>
        /// A point has no area, so its extent is a zero-size rectangle at its position, narrowed to
        /// float.
        /// </summary>
        public override RectangleF GetExtent()
        {
            if(m_eEvalStatus != EEvaluationStatus.Evaluated)     // not evaluated
                return m_EmptyRect;		// this should rule it out

            return new RectangleF((float)m_dX, (float)m_dY, 0, 0);
        }

        /// <summary>
        /// A hidden point is still drawn while it is selected. Selection takes priority over
        /// highlighting, which takes priority over the normal style; highlighted points use the
        /// larger selection sizes.
        /// </summary>
        public override void Draw(CMacroDrawingContext MDC, EDrawingFlags eFlags)
        {
            if(!m_bVisible && !m_bSelected)
                return;
	
            if(m_eEvalStatus != EEvaluationStatus.Evaluated)     // not evaluated
                return;
		
            // Converted once to drawing-context coordinates; the cross and circle sizes are added
            // in those units, so the marker keeps its size on screen at any zoom.
            Point PtL = MDC.PhysCoord2MDC(new PointF((float)m_dX, (float)m_dY));

            if(m_bSelected)
            {
                MDC.m_Gr.DrawLine(m_SelObjectPen, PtL.X-m_iSelPtCrossSize, PtL.Y, PtL.X+m_iSelPtCrossSize, PtL.Y);
                MDC.m_Gr.DrawLine(m_SelObjectPen, PtL.X, PtL.Y-m_iSelPtCrossSize, PtL.X, PtL.Y+m_iSelPtCrossSize);
                // DrawEllipse takes a bounding box, so the corner is the centre minus the radius
                // and the size is twice the radius.
                MDC.m_Gr.DrawEllipse(m_RefPtSelCircPen, PtL.X-m_iSelPtCircSize, PtL.Y-m_iSelPtCircSize, 
                    2*m_iSelPtCircSize, 2*m_iSelPtCircSize);
            }
            else if((m_eFlags & EElemFlags.Highlighted) != 0)
            {
                MDC.m_Gr.DrawLine(m_HighlightedElemPen, PtL.X-m_iSelPtCrossSize, PtL.Y, PtL.X+m_iSelPtCrossSize, PtL.Y);
                MDC.m_Gr.DrawLine(m_HighlightedElemPen, PtL.X, PtL.Y-m_iSelPtCrossSize, PtL.X, PtL.Y+m_iSelPtCrossSize);
                MDC.m_Gr.DrawEllipse(m_RefPtHighlightCircPen, PtL.X-m_iSelPtCircSize, PtL.Y-m_iSelPtCircSize, 
                    2*m_iSelPtCircSize, 2*m_iSelPtCircSize);
            }
            else
            {
                MDC.m_Gr.DrawLine(m_ObjectPen, PtL.X-m_iPtCrossSize, PtL.Y, PtL.X+m_iPtCrossSize, PtL.Y);
                MDC.m_Gr.DrawLine(m_ObjectPen, PtL.X, PtL.Y-m_iPtCrossSize, PtL.X, PtL.Y+m_iPtCrossSize);
                MDC.m_Gr.DrawEllipse(m_ObjectPen, PtL.X-m_iPtCircSize, PtL.Y-m_iPtCircSize, 2*m_iPtCircSize, 2*m_iPtCircSize);
            }
        }

        /// <summary>
        /// Writes a "Point" element, lets the base class fill in its common content, then adds only
        /// the children of the current placement, so inputs kept for other modes are not written.
        /// "Distance" holds the polar distance in one mode and the base distance in another.
        /// </summary>
        public override void Save(XmlDocument XMLDoc, XmlNode Parent)
        {
            XmlNode X = CXMLHelper.CreateChildNode(XMLDoc, Parent, XmlNodeType.Element, "Point");
	    
            base.Save(XMLDoc, X);
	    
            switch(m_ePlacement)
            {
                case EPlacementType.RefPtCoord:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "X", m_sXPos.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "Y", m_sYPos.m_sExpr);
                    break;

                case EPlacementType.RefPtCarthOfs:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePointX", m_sXPos.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePointY", m_sYPos.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "DeltaX", m_sXOfs.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "DeltaY", m_sYOfs.m_sExpr);
                    break;

                case EPlacementType.RefPtPolarOfs:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePointX", m_sXPos.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePointY", m_sYPos.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "Angle", m_sAngleOfs.m_sExpr);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "Distance", m_sDistOfs.m_sExpr);
                    break;

                case EPlacementType.RefPtLineLine:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BaseLine", m_sBaseLine);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "IntersectingLine", m_sIntersectLine);
                    break;

                case EPlacementType.RefPtLineCircle:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BaseLine", m_sBaseLine);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "IntersectingCircle", m_sIntersectCircle);
                    // The intersection number is written only for the two modes that choose
                    // between two intersections.
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "IntersectNo", Convert.ToString(m_iIntersectNo));
                    break;

                case EPlacementType.RefPtLinePtDist:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BaseLine", m_sBaseLine);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePoint", m_sBasePtName);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "Distance", m_sBaseDistance.m_sExpr);
                    break;

                case EPlacementType.RefPtCircleCircle:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BaseCircle", m_sBaseCircle);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "IntersectingCircle", m_sIntersectCircle);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "IntersectNo", Convert.ToString(m_iIntersectNo));
                    break;

                case EPlacementType.RefPtCirclePtArc:
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BaseCircle", m_sBaseCircle);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "BasePoint", m_sBasePtName);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, X, "AngleDistance", m_sAngleDistance.m_sExpr);
                    break;
            }
        }

        /// <summary>
        /// Reads the children of Parent itself, the element Save created, after the base class has
        /// loaded the common part. Load switches on m_ePlacement after that call, so the placement
        /// must be known by then.
        /// </summary>
        public override bool Load(XmlNode Parent)
        {
            if(!base.Load(Parent))
                return false;
	    
            // bMissing is never checked: a missing child falls back to an empty expression or
            // name, or to intersection number 1.
            bool bMissing, bInvalidFormat;
            switch(m_ePlacement)
            {
                case EPlacementType.RefPtCoord:
                    // Only the current mode's fields are replaced; fields of other modes keep the
                    // values they had before Load.
                    m_sXPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "X", "", out bMissing));
                    m_sYPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "Y", "", out bMissing));
                    break;

                case EPlacementType.RefPtCarthOfs:
                    m_sXPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "BasePointX", "", out bMissing));
                    m_sYPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "BasePointY", "", out bMissing));
                    m_sXOfs = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "DeltaX", "", out bMissing));
                    m_sYOfs = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "DeltaY", "", out bMissing));
                    break;

                case EPlacementType.RefPtPolarOfs:
                    m_sXPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "BasePointX", "", out bMissing));
                    m_sYPos = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "BasePointY", "", out bMissing));
                    m_sAngleOfs = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "Angle", "", out bMissing));
                    m_sDistOfs = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "Distance", "", out bMissing));
                    break;

                case EPlacementType.RefPtLineLine:
                    m_sBaseLine = CXMLHelper.GetXMLNodeAsString(Parent, "BaseLine", "", out bMissing);
                    m_sIntersectLine = CXMLHelper.GetXMLNodeAsString(Parent, "IntersectingLine", "", out bMissing);
                    break;

                case EPlacementType.RefPtLineCircle:
                    m_sBaseLine = CXMLHelper.GetXMLNodeAsString(Parent, "BaseLine", "", out bMissing);
                    m_sIntersectCircle = CXMLHelper.GetXMLNodeAsString(Parent, "IntersectingCircle", "", out bMissing);
                    m_iIntersectNo = CXMLHelper.GetXMLNodeAsInt(Parent, "IntersectNo", 1, out bMissing, out bInvalidFormat);
                    // A present but non-numeric intersection number fails the whole load, the only
                    // format check here.
                    if(bInvalidFormat)
                        return false;
                    break;

                case EPlacementType.RefPtLinePtDist:
                    m_sBaseLine = CXMLHelper.GetXMLNodeAsString(Parent, "BaseLine", "", out bMissing);
                    m_sBasePtName = CXMLHelper.GetXMLNodeAsString(Parent, "BasePoint", "", out bMissing);
                    m_sBaseDistance = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "Distance", "", out bMissing));
                    break;

                case EPlacementType.RefPtCircleCircle:
                    m_sBaseCircle = CXMLHelper.GetXMLNodeAsString(Parent, "BaseCircle", "", out bMissing);
                    m_sIntersectCircle = CXMLHelper.GetXMLNodeAsString(Parent, "IntersectingCircle", "", out bMissing);
                    m_iIntersectNo = CXMLHelper.GetXMLNodeAsInt(Parent, "IntersectNo", 1, out bMissing, out bInvalidFormat);
                    if(bInvalidFormat)
                        return false;
                    break;

                case EPlacementType.RefPtCirclePtArc:
                    m_sBaseCircle = CXMLHelper.GetXMLNodeAsString(Parent, "BaseCircle", "", out bMissing);
                    m_sBasePtName = CXMLHelper.GetXMLNodeAsString(Parent, "BasePoint", "", out bMissing);
                    m_sAngleDistance = new CExpression(CXMLHelper.GetXMLNodeAsString(Parent, "AngleDistance", "", out bMissing));
                    break;
            }
            return true;
        }

    }
}
