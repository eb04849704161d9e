/*
 * Base class for geometric elements (points, lines, circles) that holds a placement kind, a
 * reference position and a visibility flag. Placement kinds are read from and written to XML as
 * fixed text names through Placement2Str and Str2Placement, so the two must stay exact inverses of
 * each other. LoadGraphicObject picks a concrete element from the XML node name and hands the node
 * to that element's Load. That Load relies on the base Load for the name before reading placement
 * and visibility here. Assign and Clone copy the shared fields, and Move shifts the position along
 * a direction.
 */
using System;
using System.Xml;
using System.Drawing;

namespace MacroEvaluator {
  public class CGraphicObject: CBaseElement {
    /// <summary>
    /// Starts as Unknown; Load rejects the element if the stored placement text does not map back
    /// to a known kind.
    /// </summary>
    public EPlacementType m_ePlacement;
    public double m_dX;
    public double m_dY;

  /// <summary>
  /// Static, so one pen of each kind is shared by every graphic object instance.
  /// </summary>
  protected static Pen m_ObjectPen = new Pen(Color.LightGray, 1.0f);
  protected static Pen m_SelObjectPen = new Pen(Color.Maroon, 3.0f);

    public CGraphicObject () {
      this.m_eType = EElemType.GraphicObject;
      m_ePlacement = EPlacementType.Unknown;
      m_dX = m_dY = 0.0;
    }

    /// <summary>
    /// Kinds without a case here, such as Unknown, become an empty string, which Str2Placement maps
    /// back to Unknown.
    /// </summary>
    public static string Placement2Str (EPlacementType ePlacement) {
      switch (ePlacement) {
      case EPlacementType.RefPtCoord: return "Coordinates";
      case EPlacementType.RefPtCarthOfs: return "CarthesianOffset";
      case EPlacementType.RefPtPolarOfs: return "PolarOffset";
      case EPlacementType.RefPtLineLine: return "2LinesIntersection";
      case EPlacementType.RefPtLineCircle: return "CircleLineIntersection";
      case EPlacementType.RefPtLinePtDist: return "DistanceOnLine";
      case EPlacementType.RefPtCircleCircle: return "2CirclesIntersection";
      case EPlacementType.RefPtCirclePtArc: return "AngleDistanceOnCircle";
      case EPlacementType.Line2Pts: return "2Points";
      case EPlacementType.LinePtAngle: return "PointAndSlope";
      case EPlacementType.LinePtAngleLine: return "PointAndAngleToLine";
      case EPlacementType.LinePtCircle: return "PointAndCircle";
      case EPlacementType.Line2Circles: return "2Circles";
      case EPlacementType.LineDistLine: return "DistanceFromParallelLine";
      case EPlacementType.CirclePtRadius: return "CenterAndRadius";
      case EPlacementType.CirclePtLine: return "CenterAndTangent";
      case EPlacementType.CirclePtCircle: return "CenterAndTangentCircle";
      case EPlacementType.Circle2LinesRadius: return "2LinesAndRadius";
      case EPlacementType.Circle2CirclesRadius: return "2CirclesAndRadius";
      case EPlacementType.CirclePtPt: return "CenterAndPoint";
      case EPlacementType.Circle2PtsRadius: return "2PointsAndRadius";
      }
      return "";
    }

    /// <summary>
    /// Comparison is exact and case-sensitive, so "coordinates" in lower case yields Unknown.
    /// </summary>
    public static  EPlacementType Str2Placement (string sPlacement) {
      if (sPlacement == "Coordinates") {return EPlacementType.RefPtCoord;}
      if (sPlacement == "CarthesianOffset") {return EPlacementType.RefPtCarthOfs;}
      if (sPlacement == "PolarOffset") {return EPlacementType.RefPtPolarOfs;}
      if (sPlacement == "2LinesIntersection") {return EPlacementType.RefPtLineLine;}
      if (sPlacement == "CircleLineIntersection") {return EPlacementType.RefPtLineCircle;}
      if (sPlacement == "DistanceOnLine") {return EPlacementType.RefPtLinePtDist;}
      if (sPlacement == "2CirclesIntersection") {return EPlacementType.RefPtCircleCircle;}
      if (sPlacement == "AngleDistanceOnCircle") {return EPlacementType.RefPtCirclePtArc;}
      if (sPlacement == "2Points") {return EPlacementType.Line2Pts;}
      if (sPlacement == "PointAndSlope") {return EPlacementType.LinePtAngle;}
      if (sPlacement == "PointAndAngleToLine") {return EPlacementType.LinePtAngleLine;}
      if (sPlacement == "PointAndCircle") {return EPlacementType.LinePtCircle;}
      if (sPlacement == "2Circles") {return EPlacementType.Line2Circles;}
      if (sPlacement == "DistanceFromParallelLine") {return EPlacementType.LineDistLine;}
      if (sPlacement == "CenterAndRadius") {return EPlacementType.CirclePtRadius;}
      if (sPlacement == "CenterAndTangent") {return EPlacementType.CirclePtLine;}
      if (sPlacement == "CenterAndTangentCircle") {return EPlacementType.CirclePtCircle;}
      if (sPlacement == "2LinesAndRadius") {return EPlacementType.Circle2LinesRadius;}
      if (sPlacement == "2CirclesAndRadius") {return EPlacementType.Circle2CirclesRadius;}
      if (sPlacement == "CenterAndPoint") {return EPlacementType.CirclePtPt;}
      if (sPlacement == "2PointsAndRadius") {return EPlacementType.Circle2PtsRadius;}
      return EPlacementType.Unknown;
    }

    /// <summary>
    /// Moves the position by dDist along the direction of (dVecX, dVecY); the vector's length is
    /// divided out, so only its direction matters. Example: vector (3, 4) has length 5, so dDist 10
    /// adds 6 to X and 8 to Y.
    /// </summary>
    public void Move(double dVecX, double dVecY, double dDist) {
      double dVecLength = Math.Sqrt(dVecX*dVecX + dVecY*dVecY);
      m_dX += dDist*(dVecX/dVecLength);
      m_dY += dDist*(dVecY/dVecLength);
    }

    /// <summary>
    /// Node names other than Point, Line or Circle give null without loading anything. The created
    /// element is returned even when its Load reports false.
    /// </summary>
    public static CGraphicObject LoadGraphicObject (XmlNode Node) {
      CGraphicObject ElemRet = null;
      if (Node.Name == "Point") {
        ElemRet = new CReferencePoint();
      }
      if (Node.Name == "Line") {
        ElemRet = new CLine();
      }
      if (Node.Name == "Circle") {
        ElemRet = new CCircle();
      }
      if (ElemRet != null) {
        ElemRet.Load(Node);
      }
      return ElemRet;
    }


    public override void Assign (CBaseElement Src) {
      // A source that is not a CGraphicObject makes this cast throw before anything is copied.
      CGraphicObject GrSrc = (CGraphicObject)Src;
      // Base fields are copied first, then the placement and position.
      base.Assign(Src);
      m_ePlacement = GrSrc.m_ePlacement;
      m_dX = GrSrc.m_dX;
      m_dY = GrSrc.m_dY;
    }

    public override CBaseElement Clone () {
      // Builds a plain CGraphicObject whatever the runtime type of this, so only the fields Assign
      // handles are carried over.
      CBaseElement El = new CGraphicObject();
      El.Assign(this);
      return El;
    }

    public override void Save(XmlDocument XMLDoc, XmlNode Parent) {
      // Attributes go onto Parent itself rather than onto a new child element; visibility is
      // stored as yes or no.
      XMLHelper.CXMLHelper.SetXMLAttribute(XMLDoc, Parent, "Name", m_sName);
      XMLHelper.CXMLHelper.SetXMLAttribute(XMLDoc, Parent, "Placement", Placement2Str(m_ePlacement));
      XMLHelper.CXMLHelper.SetXMLAttribute(XMLDoc, Parent, "Visible", m_bVisible?"yes":"no");
    }

    public override bool Load(XmlNode Parent) {
      // Load Name
      if (! base.Load(Parent)) {
        return false;
      }
      // Load Placement type
      bool bAnyError;
      string sPlacement;
      // A missing Placement attribute reads as an empty string, which maps to Unknown and makes
      // this Load return false.
      sPlacement = XMLHelper.CXMLHelper.GetXMLAttribAsString(Parent, "Placement", "", out bAnyError);
      m_ePlacement = Str2Placement(sPlacement);
      // Load visibility
      bool bAnyWarning;
      // Visibility defaults to true; a value that raises a warning also makes the load fail.
      m_bVisible = XMLHelper.CXMLHelper.GetXMLAttribAsBool(Parent, "Visible", true, out bAnyError, out bAnyWarning);
      // Succeeds only with a known placement kind and no visibility warning; the name has already
      // loaded by this point.
      return ((m_ePlacement != EPlacementType.Unknown) && (! bAnyWarning));
    }
  }
}
