/*
 * Supplies the unit-dimension type used by expression evaluation, shared constants and syntax
 * checks, and a name set for dependency tracking. SUnitDimension stores exponents of length and
 * angle together with a type that decides conformity. MacEditConst holds predefined dimensions and
 * static helpers that validate names, attributes, coordinates and offsets, sort input into kinds,
 * normalise angles and find the focused control. CDependencyStack keeps upper-cased names in a
 * sorted list used as a set.
 */
namespace MacroEvaluator
{
	using System;
	using System.Text;
	using System.Xml.Serialization;
	using System.Resources;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing.Drawing2D;

	//--------------------------------------

	public struct SUnitDimension		// Unit dimension: exponents of length and angle
	{
		/// <summary>
		/// Unknown conforms to nothing, Adaptive conforms to anything, and Custom compares the
		/// exponents.
		/// </summary>
		public EDimensionType m_eType;
		public int m_iDist;
		public int m_iAngle;

		public SUnitDimension(EDimensionType eType, int iDist, int iAngle)
		{
			m_eType = eType;
			m_iDist = iDist;
			m_iAngle = iAngle;
		}

		public void Set(EDimensionType eType, int iDist, int iAngle)
		{
			m_eType = eType;
			m_iDist = iDist;
			m_iAngle = iAngle;
		}

		public void Clear()
		{
			Set(EDimensionType.Unknown, 0, 0);
		}

		/// <summary>
		/// Unknown is tested before Adaptive, so Unknown against Adaptive is false, and Custom
		/// (1,0) against Custom (0,1) is false.
		/// </summary>
		public bool CheckConformity(SUnitDimension Dim)
		{
			if (m_eType == EDimensionType.Unknown || Dim.m_eType == EDimensionType.Unknown)
				return false;	// unknown conforms to nothing

			if (m_eType == EDimensionType.Adaptive || Dim.m_eType == EDimensionType.Adaptive)
				return true;	// adaptive conforms to any dimension

			return (m_iDist == Dim.m_iDist && m_iAngle == Dim.m_iAngle);
		}

		/// <summary>
		/// This is stricter than conformity because the type counts too, so Adaptive (0,0) and
		/// PredefUnitNone differ.
		/// </summary>
		public bool Equal(SUnitDimension Dim)
		{
			return (m_eType == Dim.m_eType && m_iDist == Dim.m_iDist && m_iAngle == Dim.m_iAngle);
		}
	}

	//--------------------------------------

	public class MacEditConst		// Macro Editor Constants
	{
			// for ADAPTIVE
		public static SUnitDimension PredefUnitUnknown = new SUnitDimension(EDimensionType.Unknown, 0, 0);		// not a designation
		/// <summary>
		/// Assignment copies these structs, so calling Set on the copy leaves the field unchanged.
		/// </summary>
		public static SUnitDimension PredefUnitAdaptive = new SUnitDimension(EDimensionType.Adaptive, 0, 0);	// any dimension (adaptive decision)
		public static SUnitDimension PredefUnitNone = new SUnitDimension(EDimensionType.Custom, 0, 0);			// unity, 1.0
		public static SUnitDimension PredefUnitLength = new SUnitDimension(EDimensionType.Custom, 1, 0);		// length
		public static SUnitDimension PredefUnitAngle = new SUnitDimension(EDimensionType.Custom, 0, 1);			// rad

		public const double ZeroEps = 1e-4;				// Zero epsilon, for length tests

		public const double Sqrt2 = 1.4142135623730951;	// Square root of 2.0
		public const double Sin45 = 0.7071067811865476;	// Sin(45), also cos(45)

		/// <summary>
		/// Must be assigned before GetString is called, or that call throws NullReferenceException.
		/// </summary>
		public static ResourceManager m_ResMgr;

		[DllImport("user32.dll")]
		static extern IntPtr GetFocus();

		/// <summary>
		/// Allows only ASCII letters, digits and '_', with no leading digit: "P1" passes, while
		/// "1P" and "P.1" fail. The empty string passes.
		/// </summary>
		public static bool CheckNameSyntax(string sName)
		{
			for (int I = 0; I < sName.Length; I++)
			{
				char c = sName[I];
				if ((c < 'A' || c > 'Z') &&
				    (c < 'a' || c > 'z') &&
				    (c < '0' || c > '9') &&
				    (c != '_'))
					return false;
			}
			if (sName.Length > 0)
			{	// first char must not be numeric
				char c = sName[0];
				if (c >= '0' && c <= '9') 
					return false;
			}
			return true;	// valid name syntax
		}

		/// <summary>
		/// Needs exactly one dot with a valid name before it: "P1.X" passes, while ".X" and "A.B.C"
		/// fail. CheckNameSyntax accepts "", so "P1." passes too.
		/// </summary>
		public static bool CheckAttributeSyntax(string sAttrib)
		{
			int iDot = sAttrib.IndexOf('.');
			if (iDot <= 0) return false;		// no dot or empty first name
			if (iDot != sAttrib.LastIndexOf('.')) return false;	// more than just one dot

			if (!CheckNameSyntax(sAttrib.Substring(0, iDot))) return false;
			if (!CheckNameSyntax(sAttrib.Substring(iDot+1))) return false;

			return true;	// syntax is ok
		}

		public static bool CheckCoordinateSyntax(string sCoord)
		{
			if (sCoord == "") return true;
			try
			{
				Convert.ToDouble(sCoord);
				return true;
			} catch (Exception) {}

			if (sCoord.EndsWith(".X") || sCoord.EndsWith(".Y"))
				sCoord = sCoord.Remove(sCoord.Length - 2);

			return CheckNameSyntax(sCoord);
		}

		public static bool CheckOffsetSyntax(string sOfs)
		{
			if (sOfs == "") return true;
			try
			{
				Convert.ToDouble(sOfs);
				return true;
			} catch (Exception) {}

			return CheckNameSyntax(sOfs) || CheckAttributeSyntax(sOfs);
		}

		/// <summary>
		/// True only for an integer in the range 1 to iMax inclusive.
		/// </summary>
		public static bool CheckIntersectNo(string sVal, int iMax)
		{
			bool bOK = false;
			int iIntersectNo;

			if (Int32.TryParse(sVal, out iIntersectNo))
			{
				if (iIntersectNo > 0 && iIntersectNo <= iMax)
					bOK = true;
			}

			return bOK;
		}

		/// <summary>
		/// Splits at the first dot and needs at least one character on each side: "A.B.C" gives "A"
		/// and "B.C", and "A." fails.
		/// </summary>
		public static bool SplitAttributeExpression(string sExpr, out string sElem, out string sAttrib)
		{
			int iDot = sExpr.IndexOf('.');
			if (iDot < 1 || iDot >= sExpr.Length - 1)
			{
				sElem = "";
				sAttrib = "";
				return false;
			}
			sElem = sExpr.Substring(0, iDot);
			sAttrib = sExpr.Substring(iDot + 1);
			return true;
		}

		/// <summary>
		/// The order matters. Integers are tried before floats, so "12" is Integer and "1.5" is
		/// Float. A value too large for Int32 throws there and falls through to Float.
		/// </summary>
		public static EInputType GetInputType(string sStr)
		{
			if (sStr == "")
				return EInputType.Empty;

			try
			{
				Convert.ToInt32(sStr);
				return EInputType.Integer;
			}
			catch (Exception) { }

			try
			{
				Convert.ToDouble(sStr);
				return EInputType.Float;
			}
			catch (Exception) { }

			if (CheckNameSyntax(sStr))
				return EInputType.Name;

			if (CheckAttributeSyntax(sStr))
				return EInputType.Attribute;

			return EInputType.Invalid;
		}

		public static double NormalizeAngle(double dA)
		{
			int I;

			if (dA <= -Math.PI)
			{
				I = (int)(-dA / Math.PI);
				I = (I+1) / 2;
				dA += (2 * I)*Math.PI;
			}
			if (dA > Math.PI)
			{
				I = (int)(dA / Math.PI);
				I = (I+1) / 2;
				dA -= (2 * I)*Math.PI;
			}
			return dA;
		}

		/// <summary>
		/// Win32 GetFocus gives the focused window of the calling thread, and FromChildHandle
		/// returns null when no managed control owns it.
		/// </summary>
		public static Control GetFocusedControl()
		{
			IntPtr focusedHandle = GetFocus();
			if (focusedHandle != IntPtr.Zero)
				return Control.FromChildHandle(focusedHandle);
			return null;
		}

		public static String GetString(string szResID)
		{
			return m_ResMgr.GetString(szResID);
		}
	}  

	//-------------------------------------------------------

	public class CDependencyStack
	{
		/// <summary>
		/// Used as a set, with names as keys and null values. Add and Contains upper-case the name,
		/// so lookups ignore case.
		/// </summary>
		public SortedList m_ElemList;

		public CDependencyStack()
		{
			m_ElemList = new SortedList(Comparer.DefaultInvariant);
		}

		public CDependencyStack(CDependencyStack SrcStack)
		{
			m_ElemList = new SortedList(Comparer.DefaultInvariant);
			for (int I = 0; I < SrcStack.m_ElemList.Count; I++)
			{
				// Keys are copied as stored, already upper-cased by Add.
				String sKey = Convert.ToString(SrcStack.m_ElemList.GetKey(I));
				if (!m_ElemList.Contains(sKey)) m_ElemList.Add(sKey, null);
			}
		}

		public void Assign(CDependencyStack SrcStack)
		{
			m_ElemList.Clear();
			// Sizes the list for the incoming keys; Count is zero after Clear, so any capacity is
			// allowed.
			m_ElemList.Capacity = SrcStack.m_ElemList.Count;
			for (int I = 0; I < SrcStack.m_ElemList.Count; I++)
			{
				String sKey = Convert.ToString(SrcStack.m_ElemList.GetKey(I));
				if (!m_ElemList.Contains(sKey)) m_ElemList.Add(sKey, null);
			}
		}

		public void Merge(CDependencyStack SrcStack)
		{
			for (int I = 0; I < SrcStack.m_ElemList.Count; I++)
			{
				String sKey = Convert.ToString(SrcStack.m_ElemList.GetKey(I));
				if (!m_ElemList.Contains(sKey)) m_ElemList.Add(sKey, null);
			}
		}

		public void Clear()
		{
			m_ElemList.Clear();
		}

		/// <summary>
		/// Returns false when the name is already present, in any letter case.
		/// </summary>
		public bool Add(String sName)
		{
			String sUpp = sName.ToUpperInvariant();
			if (m_ElemList.Contains(sUpp)) return false;
			m_ElemList.Add(sUpp, null);
			return true;
		}

		/// <summary>
		/// The index follows sorted key order, not insertion order.
		/// </summary>
		public String Get(int iInd)
		{
			return Convert.ToString(m_ElemList.GetKey(iInd));
		}

		public bool Contains(String sName)
		{
			return m_ElemList.Contains(sName.ToUpperInvariant());
		}
	}
}
