/*
 * Models an unbounded straight line in a macro drawing, which can be placed in one of six ways:
 * two points, a point and an angle, a point and an angle relative to another line, a tangent from
 * a point to a circle, a tangent to two circles, or a parallel at a distance from another line.
 * The editable inputs are stored as expression text and object names, and are edited through
 * Validate, SetValue and GetValue. Save and Load write and read them as XML. TryEvaluate
 * dispatches on m_ePlacement and reduces those inputs to a base point (m_dX, m_dY), a direction
 * vector (m_dAX, m_dAY) and a slope angle. Referenced lines and circles are evaluated first
 * through their own TryEvaluate. Distance, extent and drawing queries read those evaluated values
 * and return neutral results until the status is Evaluated.
 */
using System;
using System.Drawing;
using System.Xml;
using XMLHelper;

namespace MacroEvaluator
{
	/// <summary>
	/// Summary description for CLine.
	/// </summary>
	public class CLine : CGraphicObject
	{
		/// <summary>
		/// Coordinates of the first point, read by the Line2Pts, LinePtAngle, LinePtAngleLine and
		/// LinePtCircle placements.
		/// </summary>
		public  CExpression m_sXPos, m_sYPos;
		/// <summary>
		/// Second point, read only by the Line2Pts placement.
		/// </summary>
		public CExpression m_sX2Pos, m_sY2Pos;
		/// <summary>
		/// Name of another line. LinePtAngleLine adds m_sAngle to that line's slope, and
		/// LineDistLine builds a parallel to it.
		/// </summary>
		public string m_sRefLine;
		/// <summary>
		/// Absolute angle for LinePtAngle; for LinePtAngleLine it is the angle relative to the
		/// reference line.
		/// </summary>
		public  CExpression m_sAngle;
		/// <summary>
		/// Perpendicular offset from the reference line for LineDistLine, evaluated as a length.
		/// </summary>
		public  CExpression m_sDist;
		/// <summary>
		/// Circle names. The first is used by LinePtCircle and Line2Circles; the second only by
		/// Line2Circles.
		/// </summary>
		public  string m_sTangCircle,m_sTangCircle2;
		/// <summary>
		/// m_iTangentNo picks one of the two point-to-circle tangents (1, or any other value).
		/// m_iCircCircTangentNo picks a two-circle tangent: values up to 2 are external, 3 and
		/// above are internal. Validate limits these to 2 and 4.
		/// </summary>
		public  int m_iTangentNo, m_iCircCircTangentNo;
			
		// Evaluated Parameters
		public double m_dAX, m_dAY; // Axes of a vector pointing on the line
		/// <summary>
		/// Direction angle in radians, as produced by Math.Atan2 and consumed by Math.Cos/Math.Sin.
		/// It is exposed as the "Alpha" attribute.
		/// </summary>
		public double m_dSlope;


		/// <summary>
		/// Only the line angle is published as a named attribute; GetAttribList returns this same
		/// static array to every caller.
		/// </summary>
		private static EFieldID[] m_SupportedAttributes=new EFieldID[1] {EFieldID.LineAngle};

		public CLine()
		{
			// Defaults are placement Line2Pts, empty expressions and both tangent numbers 1;
			// nothing is evaluated yet.
			m_eType=EElemType.Line;
			m_ePlacement=EPlacementType.Line2Pts ; 
			m_dX=m_dY=0;
			m_sXPos=new CExpression("");
			m_sYPos=new CExpression("");
			m_sX2Pos=new CExpression("");
			m_sY2Pos=new CExpression("");
			m_sRefLine="";
			m_sAngle=new CExpression("");
			m_sDist=new CExpression("");
			m_sTangCircle="";
            m_sTangCircle2 = "";
			m_iTangentNo=1;
			m_iCircCircTangentNo=1;
		}

		public override void Assign(CBaseElement Src)
		{
			// The cast throws InvalidCastException if Src is not a CLine.
			CLine pSrc=(CLine)Src; 

			base. Assign(Src);
			// Expressions are rebuilt from their text, so this element gets its own CExpression
			// objects rather than the source's. Evaluated direction and slope are copied as well.
			m_sXPos=new CExpression(pSrc.m_sXPos.m_sExpr);
			m_sYPos=new CExpression(pSrc.m_sYPos.m_sExpr); 
			m_sX2Pos=new CExpression(pSrc.m_sX2Pos.m_sExpr);
			m_sY2Pos=new CExpression(pSrc.m_sY2Pos.m_sExpr);
			m_sRefLine=pSrc.m_sRefLine;
			m_sAngle=new CExpression(pSrc.m_sAngle.m_sExpr);
			m_sDist=new CExpression(pSrc.m_sDist.m_sExpr);
			m_sTangCircle=pSrc.m_sTangCircle;
            m_sTangCircle2 = pSrc.m_sTangCircle2;
            m_iTangentNo = pSrc.m_iTangentNo;
			m_iCircCircTangentNo=pSrc.m_iCircCircTangentNo;
			m_dAX=pSrc.m_dAX;
			m_dAY=pSrc.m_dAY;
			m_dSlope=pSrc.m_dSlope;
		}

		public override CBaseElement Clone()
		{
			// Builds a fresh line and copies every field through Assign.
			CBaseElement NewElem=new CLine();
			NewElem.Assign(this);
			return NewElem;
		}

		/// <summary>
		/// Projects the point onto the line and returns T measured in direction-vector lengths.
		/// Example: base (0,0), direction (2,0), point (4,3) gives T=8/4=2, and GetPointForParam(2)
		/// yields (4,0).
		/// </summary>
		public double GetParamForPoint(double dX,double dY) // Returns T for SelObjT
		{
			double dDX,dDY,dT;
			dDX=dX-m_dX; dDY=dY-m_dY;

			dT=(dDX*m_dAX+dDY*m_dAY)/(m_dAX*m_dAX+m_dAY*m_dAY);
			return dT;
		}

		public void GetPointForParam(double dT,out double dX,out double dY)
		{
			// T=0 is the base point. T=1 is one whole direction vector away, which equals one
			// length unit only when the vector is unit length.
			dX=m_dAX*dT+m_dX;
			dY=m_dAY*dT+m_dY;
		}

		public double GetPointDistance(double dX,double dY)
		{
			double dDX,dDY,dDist;
			dDX=dX-m_dX; dDY=dY-m_dY;

			// The 2D cross product of direction and offset equals the perpendicular distance times
			// the vector length. Example: direction (2,0), point (4,3) gives 2*3-0*4=6, and 6/2=3.
			dDist=m_dAX*dDY-m_dAY*dDX;
			return Math.Abs (dDist)/GetMetric() ;
		}

		public double GetMetric()
		{
			// Is 1 for the angle-based placements, which use cos/sin. For Line2Pts it is the
			// distance between the two points.
			return  Math.Sqrt(m_dAX*m_dAX+m_dAY*m_dAY);
		}


		public double NormalizeSlope()
		{
			// Stores the wrapped angle back into m_dSlope as well as returning it.
			m_dSlope=MacEditConst.NormalizeAngle(m_dSlope);
			return m_dSlope;
		}


		//	Validation
		public override bool Validate(EFieldID eFieldID,string sVal)
		{
			// An empty value passes for every field; any field not listed below is rejected.
			if (sVal=="") return true;
			switch (eFieldID)
			{
				case EFieldID.LineXPos: case EFieldID.LineYPos:
				case EFieldID.LineX2Pos: case EFieldID.LineY2Pos:
					return MacEditConst.CheckCoordinateSyntax(sVal);
				case EFieldID.LineRefLine:
				case EFieldID.LineTangCircle:case EFieldID.LineTangCircle2:
					return MacEditConst.CheckNameSyntax(sVal);
				case EFieldID.LineAngle:
				case EFieldID.LineParLineDist:
					return MacEditConst.CheckOffsetSyntax(sVal);
				case EFieldID.LineCircleTangNo:
					// Point-to-circle tangents accept up to 2 choices; two-circle tangents accept
					// up to 4.
					return MacEditConst.CheckIntersectNo(sVal,2);
				case EFieldID.LineCircCircTangNo:
					return MacEditConst.CheckIntersectNo(sVal,4);
			}
			return false;
		}
	    
		// Getting / Setting of Attributes
		public override void SetValue(EFieldID eFieldID,string sVal)
		{
			// No check is done here. Convert.ToInt32 throws on non-numeric text, so values are
			// expected to pass Validate first. An empty tangent number resets to 1, and unknown
			// fields are ignored.
			switch (eFieldID)
			{
				case EFieldID.LineXPos:
					m_sXPos=new CExpression(sVal);
					break;
				case EFieldID.LineYPos:
					m_sYPos=new CExpression(sVal);
					break;
				case EFieldID.LineX2Pos:
					m_sX2Pos=new CExpression(sVal);
					break;
				case EFieldID.LineY2Pos:
					m_sY2Pos=new CExpression(sVal);
					break;
				case EFieldID.LineRefLine:
					m_sRefLine=sVal;
					break;
				case EFieldID.LineTangCircle:
					m_sTangCircle=sVal;
					break;
                case EFieldID.LineTangCircle2:
                    m_sTangCircle2 = sVal;
                    break;
				case EFieldID.LineAngle:
					m_sAngle=new CExpression(sVal);
					break;
				case EFieldID.LineCircleTangNo:
					m_iTangentNo=(sVal=="") ? 1 : Convert.ToInt32(sVal);
					break;
				case EFieldID.LineCircCircTangNo:
					m_iCircCircTangentNo=(sVal=="") ? 1 : Convert.ToInt32(sVal);
					break;
				case EFieldID.LineParLineDist:
					m_sDist=new CExpression(sVal);
					break;
			}
		}

		public override string GetValue(EFieldID eFieldID)
		{
			// Returns the stored text, not evaluated numbers; tangent numbers are formatted as
			// decimal strings. Unknown fields give "".
			switch (eFieldID)
			{
				case EFieldID.LineXPos:
					return m_sXPos.m_sExpr;
				case EFieldID.LineYPos:
					return m_sYPos.m_sExpr;
				case EFieldID.LineX2Pos:
					return m_sX2Pos.m_sExpr;
				case EFieldID.LineY2Pos:
					return m_sY2Pos.m_sExpr;
				case EFieldID.LineRefLine:
					return m_sRefLine;
				case EFieldID.LineTangCircle:
					return m_sTangCircle;
                case EFieldID.LineTangCircle2:
                    return m_sTangCircle2;
				case EFieldID.LineAngle:
					return m_sAngle.m_sExpr;
				case EFieldID.LineCircleTangNo:
					return Convert.ToString(m_iTangentNo);
				case EFieldID.LineCircCircTangNo:
					return Convert.ToString(m_iCircCircTangentNo);
				case EFieldID.LineParLineDist:
					return m_sDist.m_sExpr;
			}
			return "";
		}

		public override void UpdateDependencyList(CEvaluator Eval,CDependencyStack DStack)
		{
			// Registers only the inputs the current placement's evaluation reads, so the
			// dependency list matches the fields TryEvaluate uses.
			if (m_ePlacement == EPlacementType.Line2Pts ||
				m_ePlacement == EPlacementType.LinePtAngle ||
				m_ePlacement == EPlacementType.LinePtAngleLine ||
				m_ePlacement == EPlacementType.LinePtCircle)
			{
				m_sXPos.UpdateDependencyList(Eval,DStack) ; 
				m_sYPos.UpdateDependencyList(Eval,DStack) ; 
			}

			switch (m_ePlacement)
			{				       
				case EPlacementType.Line2Pts:
					m_sX2Pos.UpdateDependencyList(Eval,DStack) ; 
					m_sY2Pos.UpdateDependencyList(Eval,DStack) ; 
					break;
				case EPlacementType.LinePtAngle:
					m_sAngle.UpdateDependencyList(Eval,DStack) ; 
					break;
                case EPlacementType.LinePtAngleLine:
				    ObjectNameDependencyListUpdate(Eval,DStack,m_sRefLine); 
					m_sAngle.UpdateDependencyList(Eval,DStack) ; 
					break;
                case EPlacementType.LinePtCircle:
				    ObjectNameDependencyListUpdate(Eval,DStack,m_sTangCircle); 
					break;
				case EPlacementType.Line2Circles:
				    ObjectNameDependencyListUpdate(Eval,DStack,m_sTangCircle); 
				    ObjectNameDependencyListUpdate(Eval,DStack,m_sTangCircle2); 
					break;
				case EPlacementType.LineDistLine:
				    ObjectNameDependencyListUpdate(Eval,DStack,m_sRefLine); 
					m_sDist.UpdateDependencyList(Eval,DStack) ; 
					break;
			}
		}

		// Attribute handling methods
		public override EFieldID[] GetAttribList() 
		{
			return m_SupportedAttributes;
		}

		public override EFieldID GetAttribID(string sAttrName)
		{
			// The comparison ignores case, so "alpha" and "ALPHA" also map to the angle.
			if (String.Compare(sAttrName,"Alpha",true)==0) return EFieldID.LineAngle;
			return EFieldID.Unknown;
		}

		public override string GetAttribName(EFieldID eAttribID)
		{
			switch (eAttribID)
			{
				case EFieldID.LineAngle:
					return "Alpha";
			}
			return "";
		}

		public override double GetAttribValue(EFieldID eFieldID,out bool bOK)
		{
			bOK=false;
			// Before a successful evaluation, this returns 0 with bOK false so the caller can tell
			// it apart from a real zero angle.
			if (m_eEvalStatus!=EEvaluationStatus.Evaluated) return 0;
			switch(eFieldID)
			{
				case EFieldID.LineAngle:
					bOK=true;
					return m_dSlope ;
			}
			return 0;
		}

		public override SUnitDimension GetAttribDimension(EFieldID eFieldID)
		{
			switch(eFieldID)
			{
				case EFieldID.LineAngle:
					// The angle attribute carries the predefined angle unit.
					return MacEditConst.PredefUnitAngle;
			}
			return MacEditConst.PredefUnitUnknown;
		}


		/****************** Evaluation method ******************/
		private void ResetEvalFlagForExpressions()
		{
			// Marks all six expressions unevaluated at the start of each TryEvaluate, including
			// those the current placement does not use.
			m_sXPos.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
			m_sYPos.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
			m_sX2Pos.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
			m_sY2Pos.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
			m_sAngle.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
			m_sDist.m_eEvalStatus=EEvaluationStatus.NotEvaluated;
		}


		private EEvaluationStatus EvaluateLine2Pts(CEvaluator Eval)
		{
			double dX1,dY1,dX2,dY2,dDX,dDY;
			bool bOK;

			// All four coordinates must evaluate as lengths; the first failure makes the whole
			// line an Error.
			dX1=Eval.EvaluateAndCheckExpression(m_sXPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dY1=Eval.EvaluateAndCheckExpression(m_sYPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dX2=Eval.EvaluateAndCheckExpression(m_sX2Pos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dY2=Eval.EvaluateAndCheckExpression(m_sY2Pos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			// Determine points on the line
			dDX=dX2-dX1; dDY=dY2-dY1;
			// Coincident points give no direction, so this case is rejected rather than producing
			// a zero direction vector.
			if (Math.Abs(dDX)<MacEditConst.ZeroEps && Math.Abs(dDY)<MacEditConst.ZeroEps) return EEvaluationStatus.Error;

			// The direction is left unnormalised. Example: (0,0) to (3,4) gives slope
			// atan2(4,3)≈0.927, direction (3,4) and GetMetric 5.
			m_dSlope=Math.Atan2(dDY,dDX);
			m_dAX=dDX; m_dAY=dDY;
			m_dX=dX1; m_dY=dY1;
			return EEvaluationStatus.Evaluated ;
		}


		private EEvaluationStatus EvaluateLinePtAngle(CEvaluator Eval)
		{
			double dX1,dY1;
			bool bOK;

			// Position
			dX1=Eval.EvaluateAndCheckExpression(m_sXPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dY1=Eval.EvaluateAndCheckExpression(m_sYPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;


			// Angle
			m_dSlope=Eval.EvaluateAndCheckExpression(m_sAngle,MacEditConst.PredefUnitAngle,out bOK);
			if (!bOK) return EEvaluationStatus.Error;

			NormalizeSlope(); // m_dSlope may be 180 deg

			// Determine points on the line
			m_dAX=Math.Cos(m_dSlope);
			m_dX=dX1; 
			m_dAY=Math.Sin(m_dSlope); 
			m_dY=dY1;

			return EEvaluationStatus.Evaluated ;	
		}

		private EEvaluationStatus EvaluateLinePtAngleLine(CEvaluator Eval)
		{
			double dX1,dY1,dAngle;
			CLine pLine;
			CGraphicObject pObj;
			bool bOK;

			// Position
			dX1=Eval.EvaluateAndCheckExpression(m_sXPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dY1=Eval.EvaluateAndCheckExpression(m_sYPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;


			// Reference Line
			pObj=Eval.GetObject(m_sRefLine);
			if (pObj==null) return EEvaluationStatus.Error;
			if (pObj.m_eType!=EElemType.Line) return EEvaluationStatus.Error;
			if (pObj.TryEvaluate(Eval)!=EEvaluationStatus.Evaluated) return EEvaluationStatus.Error;
			pLine=(CLine)pObj;

			// Angle
			dAngle=Eval.EvaluateAndCheckExpression(m_sAngle,MacEditConst.PredefUnitAngle,out bOK);
			if (!bOK) return EEvaluationStatus.Error;

			// Example: a reference slope of 0.5 rad plus an angle of 0.2 rad gives 0.7 rad.
			m_dSlope=pLine.m_dSlope+dAngle;
			NormalizeSlope(); // m_dSlope may be 180 deg

			// Determine points on the line
			m_dAX=Math.Cos(m_dSlope);
			m_dX=dX1; 
			m_dAY=Math.Sin(m_dSlope); 
			m_dY=dY1;

			return EEvaluationStatus.Evaluated ;
		}

		private EEvaluationStatus EvaluateLinePtCircle(CEvaluator Eval)
		{
			double dX,dY;
			CGraphicObject pObj;
			CCircle pC;
			bool bOK;
			double dXC,dYC,dDist, dAngleC,dAngleLT; 


			dX=Eval.EvaluateAndCheckExpression(m_sXPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			
			dY=Eval.EvaluateAndCheckExpression(m_sYPos,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;

			// First Circle
			pObj=Eval.GetObject(m_sTangCircle);
			if (pObj==null) return EEvaluationStatus.Error;
			if (pObj.m_eType!=EElemType.Circle) return EEvaluationStatus.Error;
			if (pObj.TryEvaluate(Eval)!=EEvaluationStatus.Evaluated) return EEvaluationStatus.Error;
			pC=(CCircle)pObj;

			// Vector from the given point to the circle centre.
			dXC=pC.m_dX -dX; dYC=pC.m_dY -dY;
			dDist=Math.Sqrt(dXC*dXC+dYC*dYC);
			// A point inside the circle by more than ZeroEps has no tangent.
			if (dDist+MacEditConst.ZeroEps < pC.m_dRadius) return EEvaluationStatus.Error;
            
			if (dDist<pC.m_dRadius) dDist=pC.m_dRadius; // To enbale touching for the strange cases

			// sin of the angle between the centre direction and the tangent is radius/distance.
			// Example: point (0,0), centre (10,0), radius 5 gives asin(0.5)=30°.
			dAngleLT=Math.Asin(pC.m_dRadius/dDist);

			dAngleC=Math.Atan2(dYC,dXC);

			// Tangent number 1 turns counter-clockwise from the centre direction (+30° in the
			// example); any other number turns the other way (−30°).
			if (m_iTangentNo==1) 
				m_dSlope=dAngleC+dAngleLT ;
			else
				m_dSlope=dAngleC-dAngleLT ;

			// Determine points on the line
			m_dAX=Math.Cos(m_dSlope);
			m_dX=dX; 
			m_dAY=Math.Sin(m_dSlope); 
			m_dY=dY;

			return EEvaluationStatus.Evaluated;
		}

		private EEvaluationStatus EvaluateLine2Circles(CEvaluator Eval)
		{
			CGraphicObject pObj;

			// First Circle
			pObj=Eval.GetObject(m_sTangCircle);
			if (pObj==null) return EEvaluationStatus.Error;
			if (pObj.m_eType!=EElemType.Circle) return EEvaluationStatus.Error;
			if (pObj.TryEvaluate(Eval)!=EEvaluationStatus.Evaluated) return EEvaluationStatus.Error;
			CCircle pC1=(CCircle)pObj;

			// Second Circle 
			pObj=Eval.GetObject(m_sTangCircle2);
			if (pObj==null) return EEvaluationStatus.Error;
			if (pObj.m_eType!=EElemType.Circle) return EEvaluationStatus.Error;
			if (pObj.TryEvaluate(Eval)!=EEvaluationStatus.Evaluated) return EEvaluationStatus.Error;
			CCircle pC2=(CCircle)pObj;

			// The iTanNo argument is passed, but both helpers read m_iCircCircTangentNo directly.
			if (m_iCircCircTangentNo<=2) 
				return EvaluateExternalTangent2Circ(pC1,pC2,m_iCircCircTangentNo) ;
			else
				return EvaluateInternalTangent2Circ(pC1,pC2,m_iCircCircTangentNo) ;
		}

		private EEvaluationStatus EvaluateExternalTangent2Circ(CCircle C1,CCircle C2,int iTanNo)
		{
			double dCX1,dCY1,dCX2,dCY2,dDist;
			double dAngleLT,dDistA,dAngleCCA;

			dCX1=C1.m_dX; dCY1=C1.m_dY;
			dCX2=C2.m_dX; dCY2=C2.m_dY;
			dDist=Math.Sqrt((dCX2-dCX1)*(dCX2-dCX1)+(dCY2-dCY1)*(dCY2-dCY1));
			// Concentric circles give no usable centre line, so both helpers reject them.
			if (dDist<MacEditConst.ZeroEps) return EEvaluationStatus.Error ; // Two identical circles

			double dR1=C1.m_dRadius; double dR2=C2.m_dRadius;
			double dRAbsMax=Math.Abs(dR2-dR1);
			// When one circle lies inside the other, no external tangent exists.
			if (dDist+MacEditConst.ZeroEps<dRAbsMax) return EEvaluationStatus.Error; // No Solutions

			// With equal radii the external tangents are parallel to the centre line, and the
			// homothety centre below would divide by r1−r2≈0.
			if (dRAbsMax<MacEditConst.ZeroEps)
			{
				// Both Circles of the same radius => take the simple solution
				double dDXC,dDYC;
				dDXC=dCX2-dCX1; dDYC=dCY2-dCY1; 
				
				// Starts as the line through both centres; Move is then given the perpendicular
				// (−AY, AX) and +radius for tangent 1 or −radius otherwise.
				m_dSlope=Math.Atan2(dDYC,dDXC);
				m_dAX=dDXC; m_dAY=dDYC;
				m_dX=C1.m_dX; m_dY=C1.m_dY;

				if (m_iCircCircTangentNo==1) 
					Move(-m_dAY,m_dAX,C1.m_dRadius);
				else
					Move(-m_dAY,m_dAX ,-C1.m_dRadius);										
			}
			else
			{
				// X and Y offsets to get the virtual Circle threough which the Line should pass
				double dXOff=(dR1*dCX2-dR2*dCX1)/(dR1-dR2); double dYOff=(dR1*dCY2-dR2*dCY1)/(dR1-dR2); 
				double dDX2=dCX2-dXOff; double dDY2=dCY2-dYOff;

				dAngleCCA=Math.Atan2(dDY2,dDX2);

				dDistA=Math.Sqrt(dDX2*dDX2+dDY2*dDY2);
				// Clamped so that Math.Asin never gets an argument above 1.
				if (dDistA<C2.m_dRadius) dDistA=C2.m_dRadius;

				// From here on this is the point-to-circle tangent construction, using the
				// homothety centre as the point and C2 as the circle.
				dAngleLT=Math.Asin(C2.m_dRadius/dDistA);

				// When r1>r2 the homothety centre lies beyond C2, and replacing the angle with π
				// minus it swaps which tangent number 1 selects. In the example, tangent 1 touches
				// C2 at y=+1 instead of −1.
				if (dR1>dR2) dAngleLT=Math.PI-dAngleLT;

				if (m_iCircCircTangentNo==1)
					m_dSlope=dAngleCCA+dAngleLT; 
				else
					m_dSlope=dAngleCCA-dAngleLT; 

				// Set the values for calculating points on the line
				m_dAX=Math.Cos(m_dSlope);
				// The base point is the homothety centre, which lies on both external tangents.
				m_dX=dXOff;
				m_dAY=Math.Sin(m_dSlope);
				m_dY=dYOff;
			}

			return EEvaluationStatus.Evaluated ;
		}

		private EEvaluationStatus EvaluateInternalTangent2Circ(CCircle C1,CCircle C2,int iTanNo)
		{
			double dCX1,dCY1,dCX2,dCY2,dDist;
			double dAngleLT,dDistA,dAngleCCA;

			dCX1=C1.m_dX; dCY1=C1.m_dY;
			dCX2=C2.m_dX; dCY2=C2.m_dY;
			dDist=Math.Sqrt((dCX2-dCX1)*(dCX2-dCX1)+(dCY2-dCY1)*(dCY2-dCY1));
			if (dDist<MacEditConst.ZeroEps) return EEvaluationStatus.Error ; // Two identical circles

			double dR1=C1.m_dRadius; double dR2=C2.m_dRadius;
			// Overlapping circles (r1+r2 exceeding the centre distance beyond ZeroEps) have no
			// internal tangent.
			if ((dR1+dR2)>(dDist+MacEditConst.ZeroEps)) return EEvaluationStatus.Error; // No Solutions

            // X and Y offsets to get the virtual Circle threough which the Line should pass
			double dXOff=(dR1*dCX2+dR2*dCX1)/(dR1+dR2); double dYOff=(dR1*dCY2+dR2*dCY1)/(dR1+dR2); 
			double dDX2=dCX2-dXOff; double dDY2=dCY2-dYOff;

			dAngleCCA=Math.Atan2(dDY2,dDX2);

			dDistA=Math.Sqrt(dDX2*dDX2+dDY2*dDY2);
			if (dDistA<C2.m_dRadius) dDistA=C2.m_dRadius;

			dAngleLT=Math.Asin(C2.m_dRadius/dDistA);

			// Tangent 3 takes the + angle (+30° in the example); 4, or any other value reaching
			// here, takes −30°.
			if (m_iCircCircTangentNo==3)
				m_dSlope=dAngleCCA+dAngleLT; 
			else
				m_dSlope=dAngleCCA-dAngleLT; 


			// Set the values for calculating points on the line
			m_dAX=Math.Cos(m_dSlope);
			m_dX=dXOff;
			m_dAY=Math.Sin(m_dSlope);
			m_dY=dYOff;

			return EEvaluationStatus.Evaluated ;
		}

		private EEvaluationStatus EvaluateLineDistFromParallelLine(CEvaluator Eval)
		{
			CGraphicObject pObj;

			pObj=Eval.GetObject(m_sRefLine);
			if (pObj==null) return EEvaluationStatus.Error;
			if (pObj.m_eType!=EElemType.Line) return EEvaluationStatus.Error;
			if (pObj.TryEvaluate(Eval)!=EEvaluationStatus.Evaluated) return EEvaluationStatus.Error;
			CLine pLine=(CLine)pObj;

			double dDist;
			bool bOK;

			dDist=Eval.EvaluateAndCheckExpression(m_sDist,MacEditConst.PredefUnitLength,out bOK);
			if (!bOK) return EEvaluationStatus.Error;
			// The parallel keeps the reference's slope and its exact direction vector, so
			// GetMetric matches the reference.
			m_dSlope=pLine.m_dSlope;
			m_dAX=pLine.m_dAX;
			m_dAY=pLine.m_dAY;
			
			// Scaling by 1/length makes the perpendicular (AY, −AX) step exactly dDist long.
			// Example: direction (3,4), distance 10 gives 2, offset (8,−6), length 10. Negative
			// distances shift the line to the other side.
			dDist/=pLine.GetMetric();
			m_dX=pLine.m_dX +pLine.m_dAY*dDist;
			m_dY=pLine.m_dY -pLine.m_dAX*dDist;

			return EEvaluationStatus.Evaluated ;
		}

		public override EEvaluationStatus TryEvaluate(CEvaluator Eval)
		{
			// When EvaluationBase returns true, the stored status is returned without recomputing
			// any geometry.
			if (EvaluationBase(Eval)) return m_eEvalStatus ; // Check Dependency stacks
			ResetEvalFlagForExpressions() ;

			// A placement not listed leaves m_eEvalStatus as it was after EvaluationBase.
			switch (m_ePlacement)
			{
				case EPlacementType.Line2Pts:
					m_eEvalStatus=EvaluateLine2Pts(Eval);
					break;
				case EPlacementType.LinePtAngle:
					m_eEvalStatus=EvaluateLinePtAngle(Eval);
					break;
				case EPlacementType.LinePtAngleLine:
					m_eEvalStatus=EvaluateLinePtAngleLine(Eval);
					break;
				case EPlacementType.LinePtCircle:
					m_eEvalStatus=EvaluateLinePtCircle(Eval);
					break;
				case EPlacementType.Line2Circles:
					m_eEvalStatus=EvaluateLine2Circles(Eval);
					break;
				case EPlacementType.LineDistLine:
					m_eEvalStatus=EvaluateLineDistFromParallelLine(Eval);
					break;
			}
			return m_eEvalStatus ;
		}



		/****************** Drawing Related Methods ******************/
		public override String GetDescription()
		{
			return String.Format(MacEditConst.GetString("_DescriptionLine"),m_sName);
		
		}

		public override double GetDistance(PointF Pt)
		{
			// An unevaluated line reports Double.MaxValue, so it compares as farther than any
			// evaluated object.
			if (m_eEvalStatus!=EEvaluationStatus.Evaluated) return Double.MaxValue;
			return GetPointDistance(Pt.X,Pt.Y );
		}

		public override  RectangleF GetExtent()
		{
			// An unbounded line has no finite box; the zero-size rectangle sits at the foot of the
			// perpendicular from the origin.
			if (m_eEvalStatus!=EEvaluationStatus.Evaluated) return m_EmptyRect;

			double dT=GetParamForPoint(0,0);
			double dX,dY;
			GetPointForParam(dT,out dX,out dY);
			
			return new RectangleF((float)dX,(float)dY,0,0);
		}

		public override void Draw(CMacroDrawingContext MDC,EDrawingFlags eFlags )
		{
			if (!m_bVisible && !m_bSelected ) return;
			if (m_eEvalStatus !=EEvaluationStatus.Evaluated ) return;

			Pen ObjPen=m_ObjectPen;
			if ((m_eFlags & EElemFlags.Highlighted)!=0) ObjPen=m_HighlightedElemPen;
			// The selected pen overrides the highlighted pen, which overrides the default.
			if (m_bSelected ) ObjPen=m_SelObjectPen;

			// Compute the points for the intersection of the 
			// line and the Macro View Rectangle
			double dV1X,dV1Y,dV2X,dV2Y,dT1,dT2;

			// The line is clipped against whichever view edges cross it more steeply. This keeps
			// the divisor AX or AY at least sin 45° times the vector length, away from zero.
			if ((Math.Abs(Math.Sin(m_dSlope))<MacEditConst.Sin45)  ) // The Line is more horizontal
			{
				dT1=(MDC.m_ViewRect.Left -m_dX)/m_dAX ;
				dT2=(MDC.m_ViewRect.Right -m_dX)/m_dAX ;
			}
			else // The Line is more vertical
			{
				dT1=(MDC.m_ViewRect.Top -m_dY)/m_dAY ;
				dT2=(MDC.m_ViewRect.Bottom -m_dY)/m_dAY ;
			}
			dV1X=m_dAX*dT1+m_dX;
			dV1Y=m_dAY*dT1+m_dY;
			dV2X=m_dAX*dT2+m_dX;
			dV2Y=m_dAY*dT2+m_dY;
			
			// The segment is built in model coordinates, then mapped to the screen by
			// m_TransformM.
			MDC.m_HelpGP.Reset();
			MDC.m_HelpGP.AddLine((float)dV1X,(float)dV1Y,(float)dV2X,(float)dV2Y);
			MDC.m_HelpGP.Transform(MDC.m_TransformM);
			MDC.m_Gr.DrawPath(ObjPen,MDC.m_HelpGP);
		}
	
	    /****************** I/O Related Methods ******************/
		public override void Save(XmlDocument XMLDoc, XmlNode Parent)
		{
			XmlNode pNew=CXMLHelper.CreateChildNode(XMLDoc,Parent,XmlNodeType.Element,"Line");
			// Base attributes go inside the new "Line" element, followed only by the children for
			// the current placement.
			base.Save(XMLDoc,pNew);
			
			if (m_ePlacement==EPlacementType.Line2Pts ||
				m_ePlacement==EPlacementType.LinePtAngle ||
				m_ePlacement==EPlacementType.LinePtAngleLine||
				m_ePlacement==EPlacementType.LinePtCircle)
			{
				CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"X",m_sXPos.m_sExpr);
				CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"Y",m_sYPos.m_sExpr);
			}

			switch (m_ePlacement)
			{		       
				case EPlacementType.Line2Pts:			
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"X2",m_sX2Pos.m_sExpr);
					CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"Y2",m_sY2Pos.m_sExpr);
					break;
				case EPlacementType.LinePtAngle:
				    // The same m_sAngle field is stored under "Slope" here and under "Angle" for
				    // LinePtAngleLine; Load uses the same names.
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"Slope",m_sAngle.m_sExpr);
					break;
				case EPlacementType.LinePtAngleLine:
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"ReferenceLine",m_sRefLine);
					CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"Angle",m_sAngle.m_sExpr);
					break;
				case EPlacementType.LinePtCircle:
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"TangentCircle",m_sTangCircle);
                    CXMLHelper.CreateAndSetChildNode(XMLDoc, pNew, "TangentNo", Convert.ToString(m_iTangentNo));
					break;
				case EPlacementType.Line2Circles:
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"TangentCircle",m_sTangCircle);
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"TangentCircle2",m_sTangCircle2);
					CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"TangentNo",Convert.ToString(m_iCircCircTangentNo));
					break;
				case EPlacementType.LineDistLine:
				    CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"ReferenceLine",m_sRefLine);
					CXMLHelper.CreateAndSetChildNode(XMLDoc,pNew,"Distance",m_sDist.m_sExpr);
					break;
			}
		}

		public override bool Load(XmlNode Parent)
		{
			bool bMissing;
			// m_ePlacement is tested only after base.Load returns, so which children are read
			// depends on its value at that point.
			if (!base.Load(Parent)) 
			{
				return false;
			}

			if (m_ePlacement==EPlacementType.Line2Pts ||
				m_ePlacement==EPlacementType.LinePtAngle ||
				m_ePlacement==EPlacementType.LinePtAngleLine||
				m_ePlacement==EPlacementType.LinePtCircle)
			{
				// Missing nodes are not errors: strings default to "" and tangent numbers to 1.
				m_sXPos=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"X","",out bMissing));
				m_sYPos=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"Y","",out bMissing));
			}
			bool bInvalidFormat;

			switch (m_ePlacement)
			{
				case EPlacementType.Line2Pts:			
				    m_sX2Pos=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"X2","",out bMissing));
					m_sY2Pos=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"Y2","",out bMissing));
					break;
				case EPlacementType.LinePtAngle:
				    m_sAngle=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"Slope","",out bMissing));
					break;
				case EPlacementType.LinePtAngleLine:
				    m_sRefLine=CXMLHelper.GetXMLNodeAsString(Parent,"ReferenceLine","",out bMissing);
					m_sAngle=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"Angle","",out bMissing));
					break;
				case EPlacementType.LinePtCircle:
				    m_sTangCircle=CXMLHelper.GetXMLNodeAsString(Parent,"TangentCircle","",out bMissing);
				    m_iTangentNo=CXMLHelper.GetXMLNodeAsInt(Parent,"TangentNo",1,out bMissing,out bInvalidFormat);
					// Only tangent-number text that cannot be parsed as an integer makes the load
					// fail.
					if (bInvalidFormat) {return false;}

					break;
				case EPlacementType.Line2Circles:
				    m_sTangCircle=CXMLHelper.GetXMLNodeAsString(Parent,"TangentCircle","",out bMissing);
				    m_sTangCircle2=CXMLHelper.GetXMLNodeAsString(Parent,"TangentCircle2","",out bMissing);
					m_iCircCircTangentNo=CXMLHelper.GetXMLNodeAsInt(Parent,"TangentNo",1,out bMissing,out bInvalidFormat);
					if (bInvalidFormat) {return false;}

					break;
				case EPlacementType.LineDistLine:
				    m_sRefLine=CXMLHelper.GetXMLNodeAsString(Parent,"ReferenceLine","",out bMissing);
					m_sDist=new CExpression(CXMLHelper.GetXMLNodeAsString(Parent,"Distance","",out bMissing));
					break;
			}
			return true ;
		}
	}
}
