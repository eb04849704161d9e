/*
 * Models a path segment between two named reference points: a straight point-to-point piece, a
 * piece projected onto a base line, an arc on a base circle, or a virtual segment that keeps its
 * stored coordinates. TryEvaluate looks up the named objects through the evaluator, evaluates them
 * first, and fills the shared geometry fields (end points, path parameters, end tangent, and arc
 * center, radius and sweep). GetAttribValue, GetDistance, GetExtent, Draw and SaveWRykRys all read
 * those fields and return neutral values while the status is not Evaluated. Save and Load keep
 * only names, flame, direction and compensation, so the geometry has to be evaluated again after
 * loading.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;
using XMLHelper;

namespace MacroEvaluator
{
	public class CSegment : CBaseElement
	{
		/// <summary>
		/// An Unknown direction makes arc evaluation fail until a direction is set; flame starts
		/// on, and compensation starts at None.
		/// </summary>
		public CSegment()
		{
			m_sBaseObject		= "";
			m_sStartPt			= "";
			m_sEndPt			= "";
			m_eDirection		= EDirection.Unknown;
			m_bFlame			= true;
			m_eCompensation		= ECompensation.None;
			m_eType	= EElemType.Segment;
			m_dX1				= m_dY1				= 0.0;
			m_dX2				= m_dY2				= 0.0;
		}

		/// <summary>
		/// Inverse of Str2Direction: Positive gives "+", Negative gives "-", and Unknown gives "",
		/// which Save uses to leave the Direction node out.
		/// </summary>
		public static string Direction2Str(EDirection eDirection)
		{
			switch (eDirection)
			{
				case EDirection.Positive:		return "+";		break;
				case EDirection.Negative:		return "-";		break;
				default:						return "";		break;
			}
		}

		/// <summary>
		/// Any text other than "+" or "-", including the empty string read for a missing Direction
		/// node, maps to Unknown.
		/// </summary>
		public static EDirection Str2Direction(string sDir)
		{
			if (String.Compare(sDir, "+", true) == 0)
				return EDirection.Positive;
			else
			if (String.Compare(sDir, "-", true) == 0)
				return EDirection.Negative;
			else
				return EDirection.Unknown;
		}

		/// <summary>
		/// Produces the text Load parses back through Str2Compensation; an unlisted value gives "".
		/// </summary>
		public static string Compensation2Str(ECompensation eComp)
		{
			switch (eComp)
			{
				case ECompensation.None:	return "None";		break;
				case ECompensation.Left:	return "Left";		break;
				case ECompensation.Right:	return "Right";		break;
				default:					return "";			break;
			}
		}

		/// <summary>
		/// Matching ignores case, and any unrecognised or empty text falls back to None, so Load
		/// never fails on this field.
		/// </summary>
		public static ECompensation Str2Compensation(string sComp)
		{
			if (String.Compare(sComp, "Left", true) == 0)
				return ECompensation.Left;
			else
			if (String.Compare(sComp, "Right", true) == 0)
				return ECompensation.Right;
			else
				return ECompensation.None;
		}
		
		/// <summary>
		/// An empty value passes for every field, so clearing a reference is allowed. Base object,
		/// start, end and name must follow the name syntax, and any other field ID is rejected.
		/// </summary>
		public override bool Validate(EFieldID eFieldID, string sVal)
		{
			// All field validation status is OK 
			if (sVal == "")
				return true;
			
			// Then continue with the checking itself
			switch (eFieldID)
			{
				case EFieldID.SegmentStartPt:
				case EFieldID.SegmentEndPt:
				case EFieldID.SegmentBaseObject:
				case EFieldID.Name:
					return MacEditConst.CheckNameSyntax(sVal);
			}
			return false;
		}

		/// <summary>
		/// Only the name and the three object references are editable here; other field IDs are
		/// ignored without error.
		/// </summary>
		public override void SetValue(EFieldID eFieldID, string sVal)
		{
			switch (eFieldID)
			{
				case EFieldID.Name:
					m_sName = sVal;
					break;
				
				case EFieldID.SegmentBaseObject:
					m_sBaseObject = sVal;
					break;
				
				case EFieldID.SegmentStartPt:
					m_sStartPt = sVal;
					break;
				
				case EFieldID.SegmentEndPt:
					m_sEndPt = sVal;
					break;
			}
		}

		public override string GetValue(EFieldID eFieldID)
		{
			switch (eFieldID)
			{
				case EFieldID.Name:
					return m_sName;

				case EFieldID.SegmentBaseObject:
					return m_sBaseObject;
				
				case EFieldID.SegmentStartPt:
					return m_sStartPt;
				
				case EFieldID.SegmentEndPt:
					return m_sEndPt;
				
				default:
					return "";
			}
		}

		/// <summary>
		/// Registers the base object and both end points as names this segment depends on, in that
		/// order, so they can be handled before the segment.
		/// </summary>
		public override void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack)
		{
			ObjectNameDependencyListUpdate(Eval, DStack, m_sBaseObject);
			ObjectNameDependencyListUpdate(Eval, DStack, m_sStartPt);
			ObjectNameDependencyListUpdate(Eval, DStack, m_sEndPt);
		}

		/// <summary>
		/// Point2Point, Linear and Virtual share the six-entry straight list; arcs add center,
		/// radius and the start and end angles for eleven entries.
		/// </summary>
		public override EFieldID[] GetAttribList()
		{
			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				case ESegmentType.Virtual:
					return m_LinearSegAttributes;
				
				case ESegmentType.Arc:
					return m_ArcSegAttributes;

				default:
					return base.GetAttribList();
			}
		}
		
		/// <summary>
		/// Case-insensitive inverse of GetAttribName; note that "Alpha" names the segment angle,
		/// and unknown names give EFieldID.Unknown.
		/// </summary>
		public override EFieldID GetAttribID(string sAttrName)
		{
			if (String.Compare(sAttrName, "StartX", true) == 0)
				return EFieldID.SegmentStartX;
			else
			if (String.Compare(sAttrName, "StartY", true) == 0)
				return EFieldID.SegmentStartY;
			else
			if (String.Compare(sAttrName, "EndX", true) == 0)
				return EFieldID.SegmentEndX;
			else
			if (String.Compare(sAttrName, "EndY", true) == 0)
				return EFieldID.SegmentEndY;
			else
			if (String.Compare(sAttrName, "Length", true) == 0)
				return EFieldID.SegmentLength;
			else
			if (String.Compare(sAttrName, "Alpha", true) == 0)
				return EFieldID.SegmentAngle;
			else
			if (String.Compare(sAttrName, "Radius", true) == 0)
				return EFieldID.SegmentRadius;
			else
			if (String.Compare(sAttrName, "CenterX", true) == 0)
				return EFieldID.SegmentCenterX;
			else
			if (String.Compare(sAttrName, "CenterY", true) == 0)
				return EFieldID.SegmentCenterY;
			else
			if (String.Compare(sAttrName, "StartAlpha", true) == 0)
				return EFieldID.SegmentStartAngle;
			else
			if (String.Compare(sAttrName, "EndAlpha", true) == 0)
				return EFieldID.SegmentEndAngle;
			else
				return EFieldID.Unknown;
		}

		public override string GetAttribName(EFieldID eAttribID)
		{
			switch(eAttribID)
			{
				case EFieldID.SegmentStartX:
					return "StartX";
				
				case EFieldID.SegmentStartY:
					return "StartY";
				
				case EFieldID.SegmentEndX:
					return "EndX";
				
				case EFieldID.SegmentEndY:
					return "EndY";
				
				case EFieldID.SegmentLength:
					return "Length";
				
				case EFieldID.SegmentAngle:
					return "Alpha";
				
				case EFieldID.SegmentRadius:
					return "Radius";
				
				case EFieldID.SegmentCenterX:
					return "CenterX";
				
				case EFieldID.SegmentCenterY:
					return "CenterY";
				
				case EFieldID.SegmentStartAngle:
					return "StartAlpha";
				
				case EFieldID.SegmentEndAngle:
					return "EndAlpha";
				
				default:
					return "";
			}
		}
		
		/// <summary>
		/// bOK stays false and 0 is returned when the segment is not evaluated or when the field
		/// does not fit the segment type. End-point coordinates are answered for every type before
		/// the type switch is reached.
		/// </summary>
		public override double GetAttribValue(EFieldID eFieldID, out bool bOK)
		{
			double	dX, dY;

			bOK = false;

			if (m_eEvalStatus != EEvaluationStatus.Evaluated)
				return 0.0;

			switch (eFieldID)
			{

				case EFieldID.SegmentStartX:
						bOK = true;
						return m_dX1;
				
				case EFieldID.SegmentStartY:
					bOK = true;
					return m_dY1;
				
				case EFieldID.SegmentEndX:
					bOK = true;
					return m_dX2;
				
				case EFieldID.SegmentEndY:
					bOK = true;
					return m_dY2;
				
				default:
					break;
			}

			// For straight types the angle is the direction of the chord in radians, e.g. from
			// (0,0) to (3,4) the length is 5 and the angle is atan2(4,3), about 0.927.
			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				case ESegmentType.Virtual:
					dX = m_dX2 - m_dX1;
					dY = m_dY2 - m_dY1;
					switch (eFieldID)
					{
						case EFieldID.SegmentLength:
							bOK = true;
							return Math.Sqrt(dX*dX + dY*dY);
						
						case EFieldID.SegmentAngle:
							bOK = true;
							return Math.Atan2(dY, dX);
					}
					break;

				case ESegmentType.Arc:
					switch (eFieldID)
					{
						// Arc length is the radius times the unsigned sweep, e.g. radius 2 over a
						// sweep of -π/2 gives π. Alpha on an arc returns the signed sweep rather
						// than a chord direction.
						case EFieldID.SegmentLength:
							bOK = true;
							return m_dArcRadius * Math.Abs(m_dSweepAngle);
						
						case EFieldID.SegmentAngle:
							bOK = true;
							return m_dSweepAngle;
						
						case EFieldID.SegmentRadius:
							bOK = true;
							return m_dArcRadius;
						
						case EFieldID.SegmentCenterX:
							bOK = true;
							return m_dArcCenterX;
						
						case EFieldID.SegmentCenterY:
							bOK = true;
							return m_dArcCenterY;
						
						case EFieldID.SegmentStartAngle:
							bOK = true;
							return m_dT1;
						
						case EFieldID.SegmentEndAngle:
							bOK = true;
							return m_dT2;
					}
					break;
			}
			return 0.0;
		}

		/// <summary>
		/// Coordinates, length and radius are lengths; the chord angle, the sweep and the start and
		/// end angles are angles.
		/// </summary>
		public override SUnitDimension GetAttribDimension(EFieldID eFieldID)
		{
			switch(eFieldID)
			{
				case EFieldID.SegmentStartX:
				case EFieldID.SegmentStartY:
				case EFieldID.SegmentEndX:
				case EFieldID.SegmentEndY:
				case EFieldID.SegmentLength:
				case EFieldID.SegmentRadius:
				case EFieldID.SegmentCenterX:
				case  EFieldID.SegmentCenterY:
					return MacEditConst.PredefUnitLength;
				
				case EFieldID.SegmentAngle:
				case EFieldID.SegmentStartAngle:
				case EFieldID.SegmentEndAngle:
					return MacEditConst.PredefUnitAngle;
				
				default:
					return MacEditConst.PredefUnitUnknown;
			}
		}

		/// <summary>
		/// Takes the reference points unchanged as ends. Coincident ends (within ZeroEps on both
		/// axes) give Error, because the direction and the end tangent would be undefined.
		/// </summary>
		private EEvaluationStatus EvaluatePoint2PointSegment(CEvaluator Eval, CReferencePoint StartPt, CReferencePoint EndPt)
		{
			double		dDX, dDY;

			m_dX1 = StartPt.m_dX;
			m_dY1 = StartPt.m_dY;
			m_dX2 = EndPt.m_dX;
			m_dY2 = EndPt.m_dY;

			dDX = m_dX2 - m_dX1;
			dDY = m_dY2 - m_dY1;
			if ((Math.Abs(dDX) < MacEditConst.ZeroEps) && (Math.Abs(dDY) < MacEditConst.ZeroEps))
				return EEvaluationStatus.Error;

			// The end tangent is kept in degrees, unlike the radian angles elsewhere in this
			// class, because Draw rotates the arrowhead by it directly.
			m_dTanAngle = (180 / Math.PI) * Math.Atan2(dDY, dDX);
			return EEvaluationStatus.Evaluated;
		}
		
		/// <summary>
		/// Projects both reference points onto the line, storing their line parameters in
		/// m_dT1/m_dT2 and rebuilding the ends as base point plus parameter times the line's
		/// direction vector.
		/// </summary>
		private EEvaluationStatus EvaluateLinearSegment(CEvaluator Eval, CLine L, CReferencePoint StartPt, CReferencePoint EndPt)
		{
			m_dT1 = L.GetParamForPoint(StartPt.m_dX, StartPt.m_dY);
			m_dX1 = L.m_dAX * m_dT1 + L.m_dX;
			m_dY1 = L.m_dAY * m_dT1 + L.m_dY;

			m_dT2 = L.GetParamForPoint(EndPt.m_dX, EndPt.m_dY);
			m_dX2 = L.m_dAX * m_dT2 + L.m_dX;
			m_dY2 = L.m_dAY * m_dT2 + L.m_dY;

			// The line's slope is treated as a radian angle. When the start parameter exceeds the
			// end parameter the segment runs against the line's direction, so the tangent is
			// turned by 180 degrees.
			m_dTanAngle		= (180 / Math.PI) * L.m_dSlope;
			if (m_dT1 > m_dT2)
				m_dTanAngle	+= 180.0;

			return EEvaluationStatus.Evaluated;
		}

		/// <summary>
		/// Each reference point is projected radially onto the circle: its polar angle about the
		/// center becomes m_dT1/m_dT2, and the end is placed at that angle on the radius. A point
		/// on the center has no polar angle and gives Error.
		/// </summary>
		private EEvaluationStatus EvaluateArcSegment(CEvaluator Eval, CCircle C, CReferencePoint StartPt, CReferencePoint EndPt, EDirection eDir)
		{
			if ((eDir != EDirection.Positive) && (eDir != EDirection.Negative))
				return EEvaluationStatus.Error;

			// Evaluation of the start point
			if ((Math.Abs(StartPt.m_dX - C.m_dX) < MacEditConst.ZeroEps) && (Math.Abs(StartPt.m_dY - C.m_dY) < MacEditConst.ZeroEps))
				return EEvaluationStatus.Error;
			
			m_dT1		= Math.Atan2(StartPt.m_dY - C.m_dY, StartPt.m_dX - C.m_dX);
			m_dX1		= C.m_dX + C.m_dRadius * Math.Cos(m_dT1);
			m_dY1		= C.m_dY + C.m_dRadius * Math.Sin(m_dT1);

			// Evaluation of the end point
			if ((Math.Abs(EndPt.m_dX - C.m_dX) < MacEditConst.ZeroEps) && (Math.Abs(EndPt.m_dY - C.m_dY) < MacEditConst.ZeroEps))
				return EEvaluationStatus.Error;
			
			m_dT2		= Math.Atan2(EndPt.m_dY - C.m_dY, EndPt.m_dX - C.m_dX);
			m_dX2		= C.m_dX + C.m_dRadius * Math.Cos(m_dT2);
			m_dY2		= C.m_dY + C.m_dRadius * Math.Sin(m_dT2);

			// Tangent in the end of the contour
			m_dTanAngle		= (180 / Math.PI)*m_dT2 + 90.0;
			if (eDir == EDirection.Negative)
				m_dTanAngle	+= 180.0;

			m_dArcCenterX	= C.m_dX;
			m_dArcCenterY	= C.m_dY;
			m_dArcRadius	= C.m_dRadius;

			// Shifts the end angle by whole turns until it lies past the start in the direction of
			// travel. For example, start 0 and end π/2 give a sweep of π/2 when positive, while
			// negative moves the end to -3π/2, for a sweep of -3π/2.
			double	dT2Tmp;
			for(dT2Tmp = m_dT2; m_eDirection == EDirection.Positive ? (dT2Tmp < m_dT1) : dT2Tmp > m_dT1; dT2Tmp += m_eDirection == EDirection.Positive ? 2 * Math.PI : -2 * Math.PI);
			m_dSweepAngle	= dT2Tmp - m_dT1;
			// Ends that coincide on the circle would give a zero sweep, so they are taken as a
			// full circle in the direction of travel.
			if (Math.Abs(m_dSweepAngle) < 0.0001)
			{
				if (m_eDirection == EDirection.Positive)
					m_dSweepAngle = 2*Math.PI;
				else
					m_dSweepAngle = -2*Math.PI;
			}

			return EEvaluationStatus.Evaluated;
		}

		/// <summary>
		/// Uses the coordinates already stored in the object, without looking up any referenced
		/// objects; only coincident ends give Error.
		/// </summary>
		private EEvaluationStatus EvaluateVirtualSegment(CEvaluator Eval)
		{
			double	dX, dY;

			if ((Math.Abs(m_dX1 - m_dX2) < MacEditConst.ZeroEps) && (Math.Abs(m_dY1 - m_dY2) < MacEditConst.ZeroEps))
				return EEvaluationStatus.Error;

			dX = m_dX2 - m_dX1;
			dY = m_dY2 - m_dY1;
			m_dTanAngle		= (180 / Math.PI) * Math.Atan2(dY, dX);
			
			return EEvaluationStatus.Evaluated;
		}

		public override EEvaluationStatus TryEvaluate(CEvaluator Eval)
		{
			CReferencePoint	RefPt1, RefPt2;

			// When EvaluationBase reports it has handled the call, the status it left is returned
			// without re-evaluating.
			if (EvaluationBase(Eval))
				return m_eEvalStatus;

			if (m_eSegType == ESegmentType.Virtual)
			{
				m_eEvalStatus = EvaluateVirtualSegment(Eval);
				return m_eEvalStatus;
			}

			// The type is re-derived on every evaluation from the base object: a Line gives
			// Linear, a Circle gives Arc, no base name gives Point2Point, and any other object
			// type is an error.
			m_eSegType = ESegmentType.Unknown;
			CGraphicObject	BaseObj = null;
			if (m_sBaseObject != "")
			{
				BaseObj = Eval.GetObject(m_sBaseObject);
				if (BaseObj == null)
					return m_eEvalStatus = EEvaluationStatus.Error;

				switch (BaseObj.m_eType)
				{
					case EElemType.Line:
						m_eSegType = ESegmentType.Linear;
						break;
					
					case EElemType.Circle:
						m_eSegType = ESegmentType.Arc;
						break;

					default:
						return m_eEvalStatus = EEvaluationStatus.Error;
				}

				// The base object is evaluated before the points so the projections below read its
				// current geometry.
				if (BaseObj.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
					return m_eEvalStatus = EEvaluationStatus.Error;
			}
			else
				m_eSegType	= ESegmentType.Point2Point;

			// Both ends must name existing reference points that evaluate; every failure stores
			// Error so that readers of the status see the segment as unusable.
			CGraphicObject	Obj1, Obj2;
			Obj1 = Eval.GetObject(m_sStartPt);
			if (Obj1 == null)
				return m_eEvalStatus = EEvaluationStatus.Error;

			if (Obj1.m_eType != EElemType.RefPoint)
				return m_eEvalStatus = EEvaluationStatus.Error;

			if (Obj1.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
				return m_eEvalStatus = EEvaluationStatus.Error;

			RefPt1 = (CReferencePoint)Obj1;

			Obj2 = Eval.GetObject(m_sEndPt);
			if (Obj2 == null)
				return m_eEvalStatus = EEvaluationStatus.Error;

			if (Obj2.m_eType != EElemType.RefPoint)
				return m_eEvalStatus = EEvaluationStatus.Error;

			if (Obj2.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
				return m_eEvalStatus = EEvaluationStatus.Error;

			RefPt2 = (CReferencePoint)Obj2;

			// The casts are sound because the type was set from the base object's element type
			// above.
			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
					m_eEvalStatus = EvaluatePoint2PointSegment(Eval, RefPt1, RefPt2);
					break;

				case ESegmentType.Linear:
					m_eEvalStatus = EvaluateLinearSegment(Eval, (CLine)BaseObj, RefPt1, RefPt2);
					break;
				
				case ESegmentType.Arc:
					m_eEvalStatus = EvaluateArcSegment(Eval, (CCircle)BaseObj, RefPt1, RefPt2, m_eDirection);
					break;
				
				default:
					m_eEvalStatus = EEvaluationStatus.Error;
					break;
			}

			return m_eEvalStatus;
		}

		/// <summary>
		/// Distance from a point to the finite segment. The projection factor alpha picks the
		/// closest feature: at or below 0 the start, at or above 1 the end, otherwise the
		/// perpendicular distance from the cross product. For (0,0)-(10,0) and point (5,3), alpha
		/// is 0.5 and the distance is 30/10 = 3; for (-4,3), alpha is -0.4 and the distance to the
		/// start is 5.
		/// </summary>
		private double GetLinearSegmentDistance(PointF Pt)
		{
			double	dSegDistX, dSegDistY;
			double	dSegLengthSqr;
			double	dAlpha;
			double	x2_x1, y2_y1, x_x1, y_y1;
			double	dM;

			dSegDistX			= m_dX2 - m_dX1;
			dSegDistY			= m_dY2 - m_dY1;

			dSegLengthSqr		= dSegDistX*dSegDistX + dSegDistY*dSegDistY;
			x2_x1				= dSegDistX;
			y2_y1				= dSegDistY;
			x_x1				= Pt.X - m_dX1;
			y_y1				= Pt.Y - m_dY1;

			dAlpha				= (x_x1 * x2_x1 + y_y1 * y2_y1) / dSegLengthSqr;

			if (dAlpha <= 0)	// Vzdalenost je od prvniho bodu segmentu
			{
				return Math.Sqrt(x_x1*x_x1 + y_y1*y_y1);
			}
			else
			if (dAlpha >= 1)	// vzdalenost je od druheho bodu
			{
				double	x_x2, y_y2;
				x_x2		= Pt.X - m_dX2;
				y_y2		= Pt.Y - m_dY2;
				return Math.Sqrt(x_x2*x_x2 + y_y2*y_y2);
			}
			else	// Vzdalenost je od primky
			{
				dM					= x2_x1 * (y_y1) - y2_y1 * (x_x1);
				return Math.Abs(dM) / Math.Sqrt(dSegLengthSqr);
			}
		}

		/// <summary>
		/// Measures how far the angle lies from the start in the direction of travel, wrapped into
		/// one turn, and checks it against the unsigned sweep. For example, with a positive
		/// direction, start 3 and angle -3, the offset is 2π - 6, about 0.28.
		/// </summary>
		private bool IsAngleInSegment(double dAngle)
		{
			double	dAngle1;
			if (m_eDirection == EDirection.Positive)
			{
				if (dAngle >= m_dT1)
					dAngle1 = dAngle - m_dT1;
				else
					dAngle1 = 2*Math.PI - (m_dT1 - dAngle);
			}
			else
			{
				if (dAngle <= m_dT1)
					dAngle1 = m_dT1 - dAngle;
				else
					dAngle1 = 2*Math.PI - (dAngle - m_dT1);
			}
			
			return (dAngle1 <= Math.Abs(m_dSweepAngle));
		}

		/// <summary>
		/// A point inside the arc's angular span is measured radially to the circle; outside it, to
		/// the nearer end point. A point on the center has no angle, so the radius is returned.
		/// </summary>
		private double GetArcSegmentDistance(PointF Pt)
		{
			double	x_xc, y_yc;
			double	dCenterDist;		// distance from the arc center to measured point
			double	dAngle;
			double	dX1Dist, dY1Dist;	// distance from the first arc point to the selected point
			double	dX2Dist, dY2Dist;	// distance from the second arc point to the selected point
			double	dDist1, dDist2;

			x_xc		= Pt.X - m_dArcCenterX;
			y_yc		= Pt.Y - m_dArcCenterY;

			dCenterDist	= Math.Sqrt(x_xc*x_xc + y_yc*y_yc);

			if (dCenterDist < MacEditConst.ZeroEps)
				return m_dArcRadius;

			dAngle		= Math.Atan2((Pt.Y - m_dArcCenterY), (Pt.X - m_dArcCenterX));

			// Does the point lie in the segment?
			if (IsAngleInSegment(dAngle))
				return Math.Abs(m_dArcRadius - dCenterDist);

			// Distance is either from the 1st or the 2nd end point
			dX1Dist		= Pt.X - m_dX1;
			dY1Dist		= Pt.Y - m_dY1;
			dDist1		= Math.Sqrt(dX1Dist*dX1Dist + dY1Dist*dY1Dist);

			dX2Dist		= Pt.X - m_dX2;
			dY2Dist		= Pt.Y - m_dY2;
			dDist2		= Math.Sqrt(dX2Dist*dX2Dist + dY2Dist*dY2Dist);

			return Math.Min(dDist1, dDist2);
		}

		/// <summary>
		/// Point-to-point and linear segments share one text; a virtual segment is described by its
		/// coordinates instead of its name.
		/// </summary>
		public override string GetDescription()
		{
			switch (m_eSegType)
			{
				case ESegmentType.Point:
					return System.String.Format(MacEditConst.GetString("_DescriptionPointSeg"), m_sName);
				case ESegmentType.Point2Point:
					return System.String.Format(MacEditConst.GetString("_DescriptionLinearSeg"), m_sName);
				case ESegmentType.Linear:
					return System.String.Format(MacEditConst.GetString("_DescriptionLinearSeg"), m_sName);
				case ESegmentType.Arc:
					return System.String.Format(MacEditConst.GetString("_DescriptionArcSeg"), m_sName);
				case ESegmentType.Virtual:
					return System.String.Format(MacEditConst.GetString("_DescriptionVirtualSeg"), m_dX1, m_dY1, m_dX2, m_dY2);
				default:
					return m_sName;
			}
		}

		/// <summary>
		/// An unevaluated or untyped segment reports the largest double, so it ranks as farther
		/// than any evaluated element.
		/// </summary>
		public override double GetDistance(PointF Pt)
		{
			if (m_eEvalStatus != EEvaluationStatus.Evaluated)
				return double.MaxValue;

			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				case ESegmentType.Virtual:
					return GetLinearSegmentDistance(Pt);
				
				case ESegmentType.Arc:
					return GetArcSegmentDistance(Pt);
				
				default:
					return double.MaxValue;
			}
		}

		/// <summary>
		/// The arc case returns the bounding box of the whole circle, not only of the swept part.
		/// </summary>
		public override RectangleF GetExtent()
		{
			if (m_eEvalStatus != EEvaluationStatus.Evaluated)
				return m_EmptyRect;

			switch (m_eSegType)
			{
				case ESegmentType.Point:
					return new RectangleF((float)m_dX1, (float)m_dY1, 0, 0);
				
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				case ESegmentType.Virtual:
					return new RectangleF((float)Math.Min(m_dX1,m_dX2), (float)Math.Min(m_dY1,m_dY2),
										  (float)Math.Abs(m_dX2 - m_dX1), (float)Math.Abs(m_dY2 - m_dY1));
				
				case ESegmentType.Arc:
					return new RectangleF((float)(m_dArcCenterX-m_dArcRadius), (float)(m_dArcCenterY - m_dArcRadius),
										  (float)(2.0*m_dArcRadius), (float)(2.0*m_dArcRadius));
				
				default:
					return m_EmptyRect;
			}
		}

		/// <summary>
		/// The pens are static and shared by every segment, so any change made to them while
		/// drawing has to be undone afterwards.
		/// </summary>
		protected static Pen	m_SegmentPen		= new Pen(Color.Black, 2f);
		protected static Pen	m_SelSegmentPen		= new Pen(Color.DarkRed, 3f);
		protected static Pen	m_VirtSegPen		= new Pen(Color.LightGray, 1f);
		protected static Pen	m_VirtSelSegPen		= new Pen(Color.DarkRed, 3f);
		protected static float[] m_VirtSegLinePattern = {4.0F, 4.0F};

		protected static Pen	m_CompNonePen		= new Pen(Color.Silver, 6.0F);
		protected static Pen	m_CompLeftPen		= new Pen(Color.Red, 1.0F);
		protected static Pen	m_CompRightPen		= new Pen(Color.Cyan, 1.0F);

		/// <summary>
		/// Attribute lists returned by GetAttribList; the arc list extends the straight one with
		/// the circle data.
		/// </summary>
		private static EFieldID[] m_LinearSegAttributes =
		{
			EFieldID.SegmentStartX,	EFieldID.SegmentStartY,
			EFieldID.SegmentEndX,	EFieldID.SegmentEndY,
			EFieldID.SegmentLength,	EFieldID.SegmentAngle,
		};

		private static EFieldID[] m_ArcSegAttributes =
		{
			EFieldID.SegmentStartX,			EFieldID.SegmentStartY,
			EFieldID.SegmentEndX,			EFieldID.SegmentEndY,
			EFieldID.SegmentLength,			EFieldID.SegmentAngle,
			EFieldID.SegmentCenterX,	EFieldID.SegmentCenterY,
			EFieldID.SegmentRadius,			EFieldID.SegmentStartAngle,	EFieldID.SegmentEndAngle,
		};

		public string		m_sBaseObject;
		public string		m_sStartPt;
		public string		m_sEndPt;

		/// <summary>
		/// Direction of travel; it is required for arcs and also decides which side the
		/// compensation is drawn on.
		/// </summary>
		public EDirection	m_eDirection;

		/// <summary>
		/// Controls the binary record: with flame off, SaveWRykRys writes an all-neutral record.
		/// </summary>
		public bool			m_bFlame;
		public ECompensation m_eCompensation;
	
		public double		m_dX1, m_dY1;
		public double		m_dX2, m_dY2;

		public ESegmentType	m_eSegType;

		// The tangent angle of the segment in the end
		public double		m_dTanAngle;

		// Parameters along the path
		public double		m_dT1, m_dT2;

		/* Arc segment info */
		public double		m_dArcCenterX, m_dArcCenterY;
		public double		m_dArcRadius;
		/// <summary>
		/// Signed radians, positive for a positive direction; its magnitude never exceeds a full
		/// turn.
		/// </summary>
		public double		m_dSweepAngle;

		/// <summary>
		/// Hidden segments are still drawn while selected. Selection overrides highlighting when
		/// the pen is chosen.
		/// </summary>
		public override void Draw(CMacroDrawingContext MDC, EDrawingFlags eFlags)
		{
			if (!m_bVisible && !m_bSelected)
				return;

			if (m_eEvalStatus != EEvaluationStatus.Evaluated)
				return;

			Pen Pn = ((m_eFlags & EElemFlags.Highlighted) != 0) ? m_HighlightedElemPen : m_SegmentPen;
			if (m_bSelected)
				Pn = m_SelSegmentPen;

			// The context's helper path is shared, so it is cleared before use; the compensation
			// helpers clear it again after drawing, so their geometry is not drawn a second time
			// with the segment pen.
			MDC.m_HelpGP.Reset();
			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				if ((eFlags & EDrawingFlags.ShowCompensation) != 0)
					DrawLinearCompensation(MDC);

				MDC.m_HelpGP.AddLine((float)m_dX1, (float)m_dY1, (float)m_dX2, (float)m_dY2);
				MDC.m_HelpGP.Transform(MDC.m_TransformM);

				MDC.m_Gr.DrawPath(Pn, MDC.m_HelpGP);
				break;
			
			case ESegmentType.Arc:
				if ((eFlags & EDrawingFlags.ShowCompensation) != 0)
					DrawArcCompensation(MDC);

				// The arc is drawn on the circle's bounding square, with the start angle and
				// signed sweep converted from radians to degrees.
				MDC.m_HelpGP.AddArc((float)(m_dArcCenterX - m_dArcRadius), (float)(m_dArcCenterY - m_dArcRadius),
									(float)(2.0*m_dArcRadius), (float)(2.0*m_dArcRadius),
									(float)(180.0/Math.PI * m_dT1), (float)(180.0/Math.PI * m_dSweepAngle));
				MDC.m_HelpGP.Transform(MDC.m_TransformM);

				MDC.m_Gr.DrawPath(Pn, MDC.m_HelpGP);
				break;

			case ESegmentType.Virtual:
				// The dash settings are applied only for this draw and restored to solid after it,
				// because the pens are shared statics.
				Pn		= m_bSelected ? m_VirtSelSegPen : m_VirtSegPen;
				m_VirtSegPen.DashPattern = m_VirtSegLinePattern;
				m_VirtSelSegPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;

				MDC.m_HelpGP.AddLine((float)m_dX1, (float)m_dY1, (float)m_dX2, (float)m_dY2);
				MDC.m_HelpGP.Transform(MDC.m_TransformM);

				MDC.m_Gr.DrawPath(Pn, MDC.m_HelpGP);
				m_VirtSegPen.DashStyle	= System.Drawing.Drawing2D.DashStyle.Solid;
				m_VirtSelSegPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
				break;
			}

			// Draw an arrow at the end of the segment
			if ((Math.Abs(m_dX2 - m_dX1) > MacEditConst.ZeroEps) || (Math.Abs(m_dY2 - m_dY1) > MacEditConst.ZeroEps) || (m_eSegType == ESegmentType.Arc))
			{
				Matrix	TransMatrix = new Matrix();

				// Create the resulting transformation matrix
				PointF	Pt;
				// The arrow is built after mapping the end point to drawing coordinates, so its
				// size of 10 by 6 does not change with zoom.
				Pt = MDC.PhysCoord2MDC(new PointF((float)m_dX2, (float)m_dY2));
				TransMatrix.Translate(Pt.X, Pt.Y);
				TransMatrix.Rotate(-(float)m_dTanAngle);

				MDC.m_HelpGP.Reset();
				MDC.m_HelpGP.AddLine(0, 0, -10, 6);
				MDC.m_HelpGP.AddLine(0, 0, -10, -6);
				MDC.m_HelpGP.Transform(TransMatrix);
				TransMatrix.Dispose();

				MDC.m_Gr.DrawPath(Pn, MDC.m_HelpGP);
			}
		}

		/// <summary>
		/// Draws the band or the offset line under a straight segment in drawing coordinates. The
		/// shift is 4 units along the unit normal: for a drawn line from (0,0) to (10,0), Left
		/// moves it by (0,-4) and Right by (0,4).
		/// </summary>
		private void DrawLinearCompensation(CMacroDrawingContext MDC)
		{
			MDC.m_HelpGP.AddLine((float)m_dX1, (float)m_dY1, (float)m_dX2, (float)m_dY2);
			MDC.m_HelpGP.Transform(MDC.m_TransformM);

			switch (m_eCompensation)
			{
				case ECompensation.None:
					MDC.m_Gr.DrawPath(m_CompNonePen, MDC.m_HelpGP);
					break;
				
				case ECompensation.Left:
					PointF[]	P;
					float		a, b, c;

					P		= MDC.m_HelpGP.PathPoints;
					a		= P[1].Y - P[0].Y;
					b		= P[0].X - P[1].X;
					c		= (float)(Math.Sqrt(a*a + b*b));
					MDC.m_HelpGP.Transform(new Matrix(1, 0, 0, 1, 4*a/c, 4*b/c));
					MDC.m_Gr.DrawPath(m_CompLeftPen, MDC.m_HelpGP);
					break;
				
				case ECompensation.Right:
					P		= MDC.m_HelpGP.PathPoints;
					a		= -(P[1].Y - P[0].Y);
					b		= (P[1].X - P[0].X);
					c		= (float)(Math.Sqrt(a*a + b*b));
					MDC.m_HelpGP.Transform(new Matrix(1, 0, 0, 1, 4*a/c, 4*b/c));
					MDC.m_Gr.DrawPath(m_CompRightPen, MDC.m_HelpGP);
					break;
			}

			MDC.m_HelpGP.Reset();
		}

		/// <summary>
		/// Offsets the arc radius by 4 divided by the drawing scale, matching the 4-unit shift of
		/// straight segments. Left shrinks a positive arc and grows a negative one; Right does the
		/// opposite, and None draws the wide band on the arc itself.
		/// </summary>
		private void DrawArcCompensation(CMacroDrawingContext MDC)
		{
			double	dRadius;
			Pen		Pn;

			switch (m_eCompensation)
			{
				case ECompensation.Left:
					if (m_eDirection == EDirection.Positive)
						dRadius = (m_dArcRadius - 4 / MDC.m_dScale);
					else
						dRadius = (m_dArcRadius + 4 / MDC.m_dScale);
					Pn			= m_CompLeftPen;
					break;
				
				case ECompensation.Right:
					if (m_eDirection == EDirection.Positive)
						dRadius = (m_dArcRadius + 4 / MDC.m_dScale);
					else
						dRadius = (m_dArcRadius - 4 / MDC.m_dScale);
					Pn			= m_CompRightPen;
					break;
				
				default:
					dRadius = m_dArcRadius;
					Pn			= m_CompNonePen;
					break;
			}

			MDC.m_HelpGP.AddArc((float)(m_dArcCenterX - dRadius), (float)(m_dArcCenterY - dRadius),
								(float)(2.0*dRadius), (float)(2.0*dRadius),
								(float)(180.0/Math.PI * m_dT1), (float)(180.0/Math.PI * m_dSweepAngle));
			MDC.m_HelpGP.Transform(MDC.m_TransformM);

			MDC.m_Gr.DrawPath(Pn, MDC.m_HelpGP);
			MDC.m_HelpGP.Reset();
		}

		#region Load/Save Functions

		/// <summary>
		/// Stores references by name rather than geometry; Direction is written only when known,
		/// and Flame is written as On or Off.
		/// </summary>
		public override void Save(XmlDocument XMLDoc, XmlNode Parent)
		{
			XmlNode	XMLIns;

			XMLIns			= CXMLHelper.CreateChildNode(XMLDoc, Parent, XmlNodeType.Element, "Segment");
			CXMLHelper.SetXMLAttribute(XMLDoc, XMLIns, "Name", m_sName);

			CXMLHelper.CreateAndSetChildNode(XMLDoc, XMLIns, "BaseObject", m_sBaseObject);
			CXMLHelper.CreateAndSetChildNode(XMLDoc, XMLIns, "StartPoint", m_sStartPt);
			CXMLHelper.CreateAndSetChildNode(XMLDoc, XMLIns, "EndPoint", m_sEndPt);

			XmlNode	XMLChild;
			XMLChild			= CXMLHelper.CreateChildNode(XMLDoc, XMLIns, XmlNodeType.Element, "Flame");
			XMLChild.InnerText	= m_bFlame ? "On" : "Off";

			if (m_eDirection != EDirection.Unknown)
			{
				XMLChild			= CXMLHelper.CreateChildNode(XMLDoc, XMLIns, XmlNodeType.Element, "Direction");
				XMLChild.InnerText	= Direction2Str(m_eDirection);
			}

			XMLChild			= CXMLHelper.CreateChildNode(XMLDoc, XMLIns, XmlNodeType.Element, "Compensation");
			XMLChild.InnerText	= Compensation2Str(m_eCompensation);
		}

		/// <summary>
		/// Flame must read on or off ignoring case, or loading fails after the references have
		/// already been set. A missing Direction or Compensation falls back to Unknown or None.
		/// </summary>
		public override bool Load(XmlNode Parent)
		{
			if (!base.Load(Parent))
				return false;

			bool bMissing;

			m_sBaseObject	= CXMLHelper.GetXMLNodeAsString(Parent, "BaseObject", "", out bMissing);
			m_sStartPt		= CXMLHelper.GetXMLNodeAsString(Parent, "StartPoint", "", out bMissing);
			m_sEndPt		= CXMLHelper.GetXMLNodeAsString(Parent, "EndPoint", "", out bMissing);

			string	sVal;
			
			sVal			= CXMLHelper.GetXMLNodeAsString(Parent, "Flame", "", out bMissing);
			if (String.Compare(sVal, "on", true) == 0)
				m_bFlame = true;
			else
			if (String.Compare(sVal, "off", true) == 0)
				m_bFlame = false;
			else
				return false;

			sVal			= CXMLHelper.GetXMLNodeAsString(Parent, "Direction", "", out bMissing);
			m_eDirection	= Str2Direction(sVal);
			
			sVal			= CXMLHelper.GetXMLNodeAsString(Parent, "Compensation", "", out bMissing);
			m_eCompensation	= Str2Compensation(sVal);

			return true;
		}

		#endregion

		/// <summary>
		/// Writes one fixed-layout record: seven doubles, two ints and two uints. A segment with
		/// flame off, or a virtual one, writes zeros with 1e30 as the seventh double.
		/// </summary>
		public void SaveWRykRys(BinaryWriter Wr)
		{
			if (!m_bFlame || m_eSegType == ESegmentType.Virtual)
			{
				Wr.Write((double)0);
				Wr.Write((double)0);

				for (int i = 0; i < 4; i++)
					Wr.Write((double)0);

				Wr.Write((double)1e30);
				Wr.Write((int)0);
				Wr.Write((int)0);

				Wr.Write((uint)0);
				Wr.Write((uint)0);
				return;
			}

			// Start point, then the end given relative to the start.
			Wr.Write(m_dX1);
			Wr.Write(m_dY1);

			Wr.Write(m_dX2 - m_dX1);
			Wr.Write(m_dY2 - m_dY1);

			switch (m_eSegType)
			{
				case ESegmentType.Point2Point:
				case ESegmentType.Linear:
				case ESegmentType.Virtual:
					Wr.Write((double)0);
					Wr.Write((double)0);
					
					if (m_bFlame)
						Wr.Write((double)0);
					else
						Wr.Write((double)1e30);
					break;
				
				// Arc center relative to the start, followed by +1 for a positive direction and -1
				// otherwise.
				case ESegmentType.Arc:
					Wr.Write(m_dArcCenterX - m_dX1);
					Wr.Write(m_dArcCenterY - m_dY1);
					
					if (m_bFlame)
					{
						if (m_eDirection == EDirection.Positive)
							Wr.Write((double)1);
						else
							Wr.Write((double)-1);
					}
					else
						Wr.Write((double)1e30);
					break;
			}

			// Compensation is encoded as -1 for Left, 1 for Right and 0 for None.
			switch (m_eCompensation)
			{
				case ECompensation.Left:
					Wr.Write((int)-1);
					break;
				case ECompensation.Right:
					Wr.Write((int)1);
					break;
				default:
				Wr.Write((int)0);
				break;
			}

			Wr.Write((int)0);

			Wr.Write((uint)0);
			Wr.Write((uint)0);
		}
	}
}
