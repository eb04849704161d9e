/*
 * Defines macro parameters: named values given by an expression and a unit. TryEvaluate evaluates
 * the default-value expression and checks that its dimension fits the unit. When the expression's
 * dimension is adaptive, it converts the result into internal units: millimeters for lengths,
 * radians for angles and fractions for percents. The converted value is then offered to other
 * elements as the single Value attribute through the attribute lookup methods. Save and Load store
 * the name, the unit shortcut text and the expression text.
 */
using System;
using System.Xml;

namespace MacroEvaluator {
  public class CVarBase : CBaseElement {
    /// <summary>
    /// Cleared on construction; CParameter sets it from its unit on each evaluation.
    /// </summary>
    public SUnitDimension m_Dimension;

    public CVarBase () {
      m_Dimension.Clear();
    }
  }

  public class CParameter: CVarBase {
    /// <summary>
    /// Value is the only attribute a parameter offers to other elements.
    /// </summary>
    private static EFieldID[] m_SupportedAttributes = new EFieldID[] 
      {EFieldID.Value};

    public EUnitType m_eUnit;
    /// <summary>
    /// Holds the expression text; Load replaces the instance and TryEvaluate evaluates it.
    /// </summary>
    public CExpression m_sDefVal;
    /// <summary>
    /// Result in internal units; valid only while the status is Evaluated.
    /// </summary>
    public double m_dValue;

    public CParameter () {
      m_eType = EElemType.Parameter;
      m_eUnit = EUnitType.Meters;
      m_sDefVal = new CExpression("");
    }

    /// <summary>
    /// The shortcuts here must match Str2Unit exactly so a saved unit loads back; Unknown becomes
    /// an empty string, which Str2Unit turns back into Unknown.
    /// </summary>
    public static string GetUnitShortCut (EUnitType eUnit) {
      switch (eUnit) {
      case EUnitType.Unknown: return "";
      case EUnitType.None: return "[]";
      case EUnitType.Percents: return "[%]";
      case EUnitType.Meters: return "[m]";
      case EUnitType.Milimeters: return "[mm]";
      case EUnitType.Inches: return "[\"]";
      case EUnitType.Degrees: return "[°]";
      case EUnitType.Radians: return "[rad]";
      }
      return "";
    }

    public static EUnitType Str2Unit (string sUnit) {
      if (sUnit == "[]") return EUnitType.None;
      if (sUnit == "[%]") return EUnitType.Percents;
      if (sUnit == "[m]") return EUnitType.Meters;
      if (sUnit == "[mm]") return EUnitType.Milimeters;
      if (sUnit == "[\"]") return EUnitType.Inches;
      if (sUnit == "[°]") return EUnitType.Degrees;
      if (sUnit == "[rad]") return EUnitType.Radians;
      return EUnitType.Unknown;
    }   
 
    /// <summary>
    /// Units of one kind share a dimension, so millimeters and inches both count as length; Unknown
    /// and unlisted units get the unknown dimension.
    /// </summary>
    public static SUnitDimension GetUnitDimension (EUnitType eUnit) {
      switch (eUnit) {
      case EUnitType.None: 
      case EUnitType.Percents: return MacEditConst.PredefUnitNone;
      case EUnitType.Meters: 
      case EUnitType.Milimeters:
      case EUnitType.Inches: return MacEditConst.PredefUnitLength;
      case EUnitType.Degrees: 
      case EUnitType.Radians: return MacEditConst.PredefUnitAngle;
      }
      return MacEditConst.PredefUnitUnknown; 
    }

    public override EEvaluationStatus TryEvaluate(CEvaluator Eval) {
		// When EvaluationBase reports true, the stored status is returned as is.
		if (EvaluationBase(Eval)) {
      return m_eEvalStatus;
		}
      // Forcing NotEvaluated makes the expression evaluate again even if it was evaluated before.
      m_sDefVal.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
      m_eEvalStatus = m_sDefVal.TryEvaluate(Eval);
      if (m_eEvalStatus != EEvaluationStatus.Evaluated) {
        return m_eEvalStatus;
      }

      SUnitDimension UnitDim = GetUnitDimension(m_eUnit);
      // The parameter's dimension follows its unit even when the check below fails.
      m_Dimension.Set(UnitDim.m_eType, UnitDim.m_iDist, UnitDim.m_iAngle);
      if (! m_sDefVal.m_Dimension.CheckConformity(UnitDim)) {
        m_eEvalStatus = EEvaluationStatus.Error;
      } else {
        m_eEvalStatus = EEvaluationStatus.Evaluated;
        // An adaptive expression value is read in the declared unit and converted: 2 in meters
        // gives 2000, 1 in inches gives 25.4, 50 in percents gives 0.5 and 180 in degrees gives
        // pi. Other dimensions keep the value as given.
        if (m_sDefVal.m_Dimension.m_eType == EDimensionType.Adaptive) {
          switch (m_eUnit) {
          case EUnitType.None: m_dValue = m_sDefVal.m_dValue; break;
          case EUnitType.Milimeters: m_dValue = m_sDefVal.m_dValue; break;
          case EUnitType.Radians: m_dValue = m_sDefVal.m_dValue; break;
          case EUnitType.Percents: m_dValue = m_sDefVal.m_dValue/100.0; break;
          case EUnitType.Meters: m_dValue = 1000.0*m_sDefVal.m_dValue; break;
          case EUnitType.Inches: m_dValue = 25.4*m_sDefVal.m_dValue; break;
          case EUnitType.Degrees: m_dValue = m_sDefVal.m_dValue*(Math.PI/180.0); break;
          // Reached for a unit with no conversion, such as Unknown; the value becomes 0 and the
          // status Error.
          default: {
              m_dValue = 0.0;
              m_eEvalStatus = EEvaluationStatus.Error;
              break;
            }
          }
        } else {
          m_dValue = m_sDefVal.m_dValue;
        }
      }
      return m_eEvalStatus;
    }

    /// <summary>
    /// Adds dependecy on expression.
    /// </summary>
    /// <param name="Eval"></param>
    public override void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack) {
      m_sDefVal.UpdateDependencyList(Eval, DStack);
    }

    public override EFieldID[] GetAttribList () {
      return m_SupportedAttributes;
    }

    public override EFieldID GetAttribID (string sAttrName) {
      if (sAttrName == "Value") {return EFieldID.Value;}
      return EFieldID.Unknown;
    }

    public override string GetAttribName (EFieldID eAttribID) {
      if (eAttribID == EFieldID.Value) {return "Value";}
      return "";
    }

    public override double GetAttribValue (EFieldID eFieldID, out bool bOK) {
      // Gives the value only once evaluation succeeded; otherwise bOK is false and 0 is returned.
      if ((eFieldID == EFieldID.Value) && (m_eEvalStatus == EEvaluationStatus.Evaluated)) {
        bOK = true;
        return m_dValue;
      } else {
        bOK = false;
        return 0.0;
      }
    }

    /// <summary>
    /// Uses the same unit grouping as GetUnitDimension.
    /// </summary>
    public override SUnitDimension GetAttribDimension (EFieldID eFieldID) {
      if (eFieldID == EFieldID.Value) {
        switch(m_eUnit) {
        case EUnitType.None:
        case EUnitType.Percents: return MacEditConst.PredefUnitNone;
        case EUnitType.Meters:
        case EUnitType.Milimeters:
        case EUnitType.Inches: return MacEditConst.PredefUnitLength;
        case EUnitType.Degrees:
        case EUnitType.Radians: return MacEditConst.PredefUnitAngle;
        }
      }
      return MacEditConst.PredefUnitUnknown;
    }


    public override void Save(XmlDocument XMLDoc, XmlNode Parent) {
      XmlNode Node;
      // Creates a new Parameter child of Parent, storing the name as an attribute and the unit and
      // expression as child elements.
      Node = XMLHelper.CXMLHelper.CreateChildNode(XMLDoc, Parent, System.Xml.XmlNodeType.Element, "Parameter");
      XMLHelper.CXMLHelper.SetXMLAttribute(XMLDoc, Node, "Name", m_sName);
      string sUnit = GetUnitShortCut(m_eUnit);
      XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, Node, "Unit", sUnit);
      XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, Node, "DefaultValue", m_sDefVal.m_sExpr);
    }

    public override bool Load(XmlNode Parent) {
      // Load Name
      if (! base.Load(Parent)) {
        return false;
      }
      bool bAnyError;
      // Load Unit
      string sUnit = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Unit", "", out bAnyError);
      // An unrecognized or missing unit becomes Unknown, which has no conversion in TryEvaluate.
      m_eUnit = Str2Unit(sUnit);
      // Load Value expression
      m_sDefVal = new CExpression(XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "DefaultValue", "", out bAnyError));
      // Returns true once the name has loaded, even if Unit or DefaultValue are missing.
      return true;
    }
  }
}
