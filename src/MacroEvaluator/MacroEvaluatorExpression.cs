/*
 * Parses a text formula into a tree of CExpression nodes and evaluates it with unit dimensions.
 * TryEvaluate dispatches on the node kind. A Generic node rebuilds its tree from m_sExpr through
 * ParseGenericExpression, whose stages must run in a set order: tokens, leading minus, function
 * calls, then * and /, then + and -. It then takes its value from the single root. A Variable node
 * asks the evaluator for a simple term, and a Function node evaluates all its children and
 * combines their values and dimensions. UpdateDependencyList walks the same tree to report the
 * names it reads, and Save and Load keep only the text.
 */
namespace MacroEvaluator
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Serialization;

	//--------------------------------------

	public class CExpression : CVarBase								// Evaluation
	{                                    
		/// <summary>
		/// Only Value is exposed; GetAttribID and GetAttribName map it to and from the string
		/// "Value".
		/// </summary>
		static EFieldID[] m_SupportedAttributes = {												// list of supported attributes
			EFieldID.Value											// expression value
		};

		public string m_sExpr;										// expression text
		public double m_dValue;										// evaluated value
		/// <summary>
		/// Decides how TryEvaluate treats this node: Generic is reparsed from text, Variable is
		/// looked up, Function combines m_Terms; Operator and NPFunction are interim kinds used
		/// while parsing and, like Unknown, evaluate to Error.
		/// </summary>
		private EExpressionType m_eExprType;
		/// <summary>
		/// Set on Function nodes from the name text; stays Unknown for an unrecognised name, which
		/// makes evaluation fail.
		/// </summary>
		private EFunction m_eFunction;
		/// <summary>
		/// While parsing, a flat list of tokens that the stages fold in place until one root
		/// remains; on a Function node, its operands in order.
		/// </summary>
		private List<CExpression> m_Terms;							// sub-terms

		/// <summary>
		/// The kind starts as Unknown, so such a node evaluates to Error until it is given another
		/// kind.
		/// </summary>
		public CExpression()
			: base()
		{ 
			m_eType = EElemType.Variable;
			m_sExpr = "";
			m_eExprType = EExpressionType.Unknown;
			m_eFunction = EFunction.Unknown;
			m_Terms = new List<CExpression>(); 
		}

		/// <summary>
		/// A node built from text alone is Generic, so it is parsed when evaluated.
		/// </summary>
		public CExpression(string sExpr)
			: base()
		{ 
			m_eType = EElemType.Variable;
			m_sExpr = sExpr;
			m_eExprType = EExpressionType.Generic;
			m_eFunction = EFunction.Unknown;
			m_Terms = new List<CExpression>(); 
		}

		public CExpression(string sExpr, EExpressionType eType)
			: base()
		{ 
			m_eType = EElemType.Variable;
			m_sExpr = sExpr;
			m_eExprType = eType;
			m_eFunction = EFunction.Unknown;
			m_Terms = new List<CExpression>(); 
		}

		private bool IsExprChar(char c)
		{
			// '.' and ',' count as token characters, so a number such as 1.5 or a dotted name such
			// as P1.X stays a single token.
			if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c == '_' || c =='.') || (c == ','))
				return true;
			return false;
		}

		/// <summary>
		/// Returns the index of the ')' matching the '(' at iOpenInd, or -1. Nested pairs are
		/// counted: in "(a*(b+c))" with iOpenInd 0, the ')' at 7 closes the inner pair and the one
		/// at 8 is returned.
		/// </summary>
		private int FindEndingBracket(string S, int iOpenInd)
		{
			int I;
			int iBrackCnt;

			iBrackCnt = 0;
			for (I = iOpenInd + 1; I < S.Length; I++)
			{
				if (S[I] == '(') iBrackCnt += 1;
				if (S[I] == ')')
				{
					if (iBrackCnt == 0)
						return I;	// found !

					iBrackCnt -= 1;
				}
			}
			return -1;		// not found
		}

		/// <summary>
		/// Adaptive angles are read as degrees and scaled by this, so 180 becomes π.
		/// </summary>
		const double deg2rad = Math.PI / 180.0;
		
		/// <summary>
		/// Splits m_sExpr into a flat list of tokens, operators and bracketed parts. A bracketed
		/// part becomes one Generic term holding the text between the brackets, parsed only when it
		/// is evaluated. A name directly followed by '(' becomes an NPFunction, while with a space
		/// before '(' it is a Variable. "2*SIN(a+1)" yields 2, *, SIN and Generic "a+1". Any other
		/// character, including an unmatched ')', fails.
		/// </summary>
		private bool BreakIntoTerms()
		{
			int I;
			int iTokenStart;
			int iEndInd;
			bool bInToken;
			CExpression newElem;
        
			// Clearing first lets the parse run again on the same node and rebuild the list from
			// the text.
			m_Terms.Clear();
			iTokenStart = 0;
			bInToken = false;
			for (I = 0; I < m_sExpr.Length; I++)
			{
				if (IsExprChar(m_sExpr[I]))
				{
					if (!bInToken)
					{
						bInToken = true;
						iTokenStart = I;
					}
				}
				else
				{
					if (bInToken)
					{
						EExpressionType eType = (m_sExpr[I] != '(') ? EExpressionType.Variable : EExpressionType.NPFunction;
						newElem = new CExpression(m_sExpr.Substring(iTokenStart, I - iTokenStart), eType );
						m_Terms.Add(newElem);
						bInToken = false;
					}

					switch (m_sExpr[I])
					{
						case '\t':
						case ' ':
							// Skips to the next character; whitespace only serves to end a token.
							continue;
						case '*':
						case '+':
						case '-':
						case '/':
							newElem = new CExpression(m_sExpr.Substring(I, 1), EExpressionType.Operator);
							m_Terms.Add(newElem);
							break;
						case '(':
							iEndInd = FindEndingBracket(m_sExpr, I);
							if (iEndInd < 0)
								return false;

							newElem = new CExpression(m_sExpr.Substring(I + 1, iEndInd - I - 1), EExpressionType.Generic);
							m_Terms.Add(newElem);
							// Jumps to the closing bracket; the loop increment then moves past it.
							I = iEndInd;
							break;
						default:
							return false;
					}
				}
			}

			// A token that runs to the end of the text is still open here; no '(' follows it, so
			// it is a Variable.
			if (bInToken) {
				newElem = new CExpression(m_sExpr.Substring(iTokenStart, I - iTokenStart), EExpressionType.Variable);
				m_Terms.Add(newElem);
				bInToken = false;
			}
			return true;
		}

		/// <summary>
		/// Only a '-' at the very start becomes a NEG prefix function, which EncapsulateFunctions
		/// then binds to the next term, so "-2*3" becomes MUL(NEG(2), 3). A '-' right after another
		/// operator stays an operator, leaves extra terms and makes the parse return Error.
		/// </summary>
		private bool FindUnaryMinus()
		{
			if (m_Terms.Count > 0)
			{
				CExpression cExpr = m_Terms[0];

				if (cExpr.m_sExpr == "-")
				{
					cExpr.m_sExpr = "NEG";
					cExpr.m_eFunction = EFunction.NEG;
					cExpr.m_eExprType = EExpressionType.NPFunction;
				}
			}
			return true;
		}

		/// <summary>
		/// Turns each NPFunction into a Function whose one child is the term right after it, and
		/// removes that term from the list; a function with nothing after it fails. The name is
		/// matched case-insensitively. Because this runs before the operator stages, a call binds
		/// tighter than any operator.
		/// </summary>
		private bool EncapsulateFunctions()
		{
			int I;
			CExpression cExpr;
        
			for (I = 0; I < m_Terms.Count; I++)
			{
				cExpr = m_Terms[I];
				if (cExpr.m_eExprType == EExpressionType.NPFunction)
				{
					cExpr.m_eExprType = EExpressionType.Function;
					if (I+1 >= m_Terms.Count) return false;
					cExpr.m_Terms.Add(m_Terms[I + 1]);
					m_Terms.RemoveAt(I + 1);
					
					// A NEG set by FindUnaryMinus is reset here and found again by its name.
					cExpr.m_eFunction = EFunction.Unknown;
					if (string.Compare(cExpr.m_sExpr, "NEG", true) == 0)
						cExpr.m_eFunction = EFunction.NEG;
					if (string.Compare(cExpr.m_sExpr, "ADD", true) == 0)
						cExpr.m_eFunction = EFunction.ADD;
					if (string.Compare(cExpr.m_sExpr, "SUB", true) == 0)
						cExpr.m_eFunction = EFunction.SUB;
					if (string.Compare(cExpr.m_sExpr, "MUL", true) == 0)
						cExpr.m_eFunction = EFunction.MUL;
					if (string.Compare(cExpr.m_sExpr, "DIV", true) == 0)
						cExpr.m_eFunction = EFunction.DIV;
					if (string.Compare(cExpr.m_sExpr, "ABS", true) == 0)
						cExpr.m_eFunction = EFunction.ABS;
					if (string.Compare(cExpr.m_sExpr, "SQR", true) == 0)
						cExpr.m_eFunction = EFunction.SQR;
					if (string.Compare(cExpr.m_sExpr, "SQRT", true) == 0)
						cExpr.m_eFunction = EFunction.SQRT;
					if (string.Compare(cExpr.m_sExpr, "LOG", true) == 0)
						cExpr.m_eFunction = EFunction.LOG;
					if (string.Compare(cExpr.m_sExpr, "LN", true) == 0)
						cExpr.m_eFunction = EFunction.LN;
					if (string.Compare(cExpr.m_sExpr, "SIN", true) == 0)
						cExpr.m_eFunction = EFunction.SIN;
					if (string.Compare(cExpr.m_sExpr, "COS", true) == 0)
						cExpr.m_eFunction = EFunction.COS;
					if (string.Compare(cExpr.m_sExpr, "TAN", true) == 0)
						cExpr.m_eFunction = EFunction.TAN;
					if (string.Compare(cExpr.m_sExpr, "COTG", true) == 0)
						cExpr.m_eFunction = EFunction.COTG;
					if (string.Compare(cExpr.m_sExpr, "ARCSIN", true) == 0)
						cExpr.m_eFunction = EFunction.ARCSIN;
					if (string.Compare(cExpr.m_sExpr, "ARCCOS", true) == 0)
						cExpr.m_eFunction = EFunction.ARCCOS;
					if (string.Compare(cExpr.m_sExpr, "ARCTAN", true) == 0)
						cExpr.m_eFunction = EFunction.ARCTAN;
				}
			}
			return true;
		}

		/// <summary>
		/// Folds each * or / and its two neighbours into a MUL or DIV node, scanning left to right.
		/// A run of the same operator extends the previous node instead of nesting, so "a*b*c"
		/// gives MUL(a,b,c) and "a/b/c" gives DIV(a,b,c), while "a*b/c" gives DIV(MUL(a,b),c). An
		/// operator at either end of the list fails.
		/// </summary>
		private bool TransformMulDivOperators()
		{
			int I;
			CExpression cExpr, cPrev, cNext;
			bool bAddToPrev;
        
			for (I = 0; I < m_Terms.Count; I++)
			{
				cExpr = m_Terms[I];
				if (cExpr.m_eExprType == EExpressionType.Operator)
				{
					if (cExpr.m_sExpr == "*" || cExpr.m_sExpr == "/")
					{
						if (I < 1 || I + 1 >= m_Terms.Count) return false;

						cPrev = m_Terms[I - 1];
						cNext = m_Terms[I + 1];

						bAddToPrev = false;
						if (cPrev.m_eExprType == EExpressionType.Function && cPrev.m_eFunction == EFunction.MUL && cExpr.m_sExpr == "*")
							bAddToPrev = true;
						if (cPrev.m_eExprType == EExpressionType.Function && cPrev.m_eFunction == EFunction.DIV && cExpr.m_sExpr == "/")
							bAddToPrev = true;
						if (bAddToPrev)
						{
							cPrev.m_Terms.Add(cNext);
							m_Terms.RemoveAt(I);
							m_Terms.RemoveAt(I);
							// The operator and the right operand are both removed at index I;
							// after I-- and the loop's I++, the scan resumes at the term that
							// followed them.
							I--; 
						} else {
							cExpr.m_eExprType = EExpressionType.Function;
							if (cExpr.m_sExpr == "*")
							{
								cExpr.m_sExpr = "MUL";
								cExpr.m_eFunction = EFunction.MUL;
							}
							if (cExpr.m_sExpr == "/")
							{
								cExpr.m_sExpr = "DIV";
								cExpr.m_eFunction = EFunction.DIV;
							}
							cExpr.m_Terms.Add(cPrev);
							cExpr.m_Terms.Add(cNext);
							// The right operand is removed first so that I-1 still points at the
							// left one; the new node then sits at I-1 and the scan resumes after
							// it.
							m_Terms.RemoveAt(I + 1);
							m_Terms.RemoveAt(I - 1);
							I--;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Does the same folding for + and -, run after the * and / pass so that they bind looser:
		/// "a-b-c" becomes SUB(a,b,c) and "a+b*c" becomes ADD(a, MUL(b,c)).
		/// </summary>
		private bool TransformAddSubOperators()
		{
			int I;
			CExpression cExpr, cPrev, cNext;
			bool bAddToPrev;
        
			for (I = 0; I < m_Terms.Count; I++)
			{
				cExpr = m_Terms[I];
				if (cExpr.m_eExprType == EExpressionType.Operator)
				{
					if (cExpr.m_sExpr == "+" || cExpr.m_sExpr == "-")
					{
						if (I < 1 || I + 1 >= m_Terms.Count) return false;

						cPrev = m_Terms[I - 1];
						cNext = m_Terms[I + 1];

						bAddToPrev = false;
						if (cPrev.m_eExprType == EExpressionType.Function && cPrev.m_eFunction == EFunction.ADD && cExpr.m_sExpr == "+")
							bAddToPrev = true;
						if (cPrev.m_eExprType == EExpressionType.Function && cPrev.m_eFunction == EFunction.SUB && cExpr.m_sExpr == "-")
							bAddToPrev = true;
						if (bAddToPrev)
						{
							cPrev.m_Terms.Add(cNext);
							m_Terms.RemoveAt(I);
							m_Terms.RemoveAt(I);
							I--; 
						} else {
							cExpr.m_eExprType = EExpressionType.Function;
							if (cExpr.m_sExpr == "+")
							{
								cExpr.m_sExpr = "ADD";
								cExpr.m_eFunction = EFunction.ADD;
							}
							if (cExpr.m_sExpr == "-")
							{
								cExpr.m_sExpr = "SUB";
								cExpr.m_eFunction = EFunction.SUB;
							}
							cExpr.m_Terms.Add(cPrev);
							cExpr.m_Terms.Add(cNext);
							m_Terms.RemoveAt(I + 1);
							m_Terms.RemoveAt(I - 1);
							I--;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Builds the tree, with the stage order setting precedence. It succeeds only if exactly
		/// one root is left, so "a b" leaves two terms and gives Error.
		/// </summary>
		EEvaluationStatus ParseGenericExpression(CEvaluator Eval)
		{
			if (!BreakIntoTerms()) return EEvaluationStatus.Error;
			if (!FindUnaryMinus()) return EEvaluationStatus.Error;
			if (!EncapsulateFunctions()) return EEvaluationStatus.Error;
			if (!TransformMulDivOperators()) return EEvaluationStatus.Error;
			if (!TransformAddSubOperators()) return EEvaluationStatus.Error;
			if (m_Terms.Count != 1) return EEvaluationStatus.Error;

			return EEvaluationStatus.Evaluated;
		}

		EEvaluationStatus EvaluateGenericExpression(CEvaluator Eval)
		{
			if (ParseGenericExpression(Eval) != EEvaluationStatus.Evaluated)
				return EEvaluationStatus.Error;

			// The root's status, value and dimension become this node's.
			EEvaluationStatus eEvalStatus = m_Terms[0].TryEvaluate(Eval);
			m_dValue = m_Terms[0].m_dValue;
			m_Dimension = m_Terms[0].m_Dimension;
			return eEvalStatus;
		}

		EEvaluationStatus EvaluateVarExpression(CEvaluator Eval)
		{
			// The whole text goes to the evaluator, which returns the value and fills the success
			// flag and the dimension.
			m_dValue = Eval.EvaluateSimpleTerm(m_sExpr, out bool bSuccess, out m_Dimension);
			if (bSuccess)
				return EEvaluationStatus.Evaluated;

			return EEvaluationStatus.Error;
		}

		EEvaluationStatus EvaluateFunctionExpression(CEvaluator Eval)
		{
			int I;
			CExpression cExpr = null;

			// Every child is evaluated before any function logic runs, and one failing child fails
			// the node.
			foreach (CExpression cTerm in m_Terms)
				if (cTerm.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
					return EEvaluationStatus.Error;

			switch (m_eFunction)
			{
				case EFunction.NEG:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					m_dValue = -m_Terms[0].m_dValue;
					m_Dimension = m_Terms[0].m_Dimension;
					return EEvaluationStatus.Evaluated;
				case EFunction.ADD:
					if (m_Terms.Count < 1)
						return EEvaluationStatus.Error;
					
					// The running dimension starts Adaptive and the first Custom term fixes it, so
					// each later Custom term must have the same exponents. Adding a length to an
					// angle fails, while an adaptive term fits anything.
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					foreach (CExpression cTerm in m_Terms)
					{
						if (!m_Dimension.CheckConformity(cTerm.m_Dimension))
							return EEvaluationStatus.Error;
						if (cTerm.m_Dimension.m_eType == EDimensionType.Custom)
							m_Dimension = cTerm.m_Dimension;
					}

					m_dValue = 0.0;
					foreach (CExpression cTerm in m_Terms)
					{
						// In an angle sum an adaptive term is read as degrees, so 1 rad plus an
						// adaptive 90 gives 1 + 1.5708. The child's own value and dimension are
						// overwritten with the radian form.
						if (cTerm.m_Dimension.m_eType == EDimensionType.Adaptive && m_Dimension.Equal(MacEditConst.PredefUnitAngle))
						{ 	// convert adaptive angle to rad
							cTerm.m_dValue *= deg2rad;
							cTerm.m_Dimension.Set(EDimensionType.Custom, 0, 1);
						}
						m_dValue += cTerm.m_dValue;
					}
					return EEvaluationStatus.Evaluated;
				case EFunction.SUB:
					if (m_Terms.Count < 1)
						return EEvaluationStatus.Error;
					
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					foreach (CExpression cTerm in m_Terms)
					{
						if (!m_Dimension.CheckConformity(cTerm.m_Dimension))
							return EEvaluationStatus.Error;
						if (cTerm.m_Dimension.m_eType == EDimensionType.Custom)
							m_Dimension = cTerm.m_Dimension;
					}

					// The result is the first term minus each later one, and a single-term SUB
					// yields that term.
					cExpr = m_Terms[0];
					if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive && m_Dimension.Equal(MacEditConst.PredefUnitAngle))
					{ 	// convert adaptive angle to rad
						cExpr.m_dValue *= deg2rad;
						cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
					}
					m_dValue = cExpr.m_dValue;
					for (I = 1; I < m_Terms.Count; I++)
					{
						cExpr = m_Terms[I];
						if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive && m_Dimension.Equal(MacEditConst.PredefUnitAngle))
						{ 	// convert adaptive angle to rad
							cExpr.m_dValue *= deg2rad;
							cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
						}
						m_dValue -= cExpr.m_dValue;
					}
					return EEvaluationStatus.Evaluated;
				case EFunction.MUL:
					if (m_Terms.Count < 1)
						return EEvaluationStatus.Error;
					m_dValue = 1.0;
					
					// The exponents of Custom terms add up, while adaptive terms leave the
					// dimension alone: length times length gives Custom (2,0), and all-adaptive
					// input stays Adaptive. SUnitDimension is a struct, so Set here changes only
					// this node's copy and not PredefUnitAdaptive.
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					foreach (CExpression cTerm in m_Terms)
					{
						m_dValue *= cTerm.m_dValue;
						if (cTerm.m_Dimension.m_eType == EDimensionType.Custom)
						{
							if (m_Dimension.m_eType != EDimensionType.Custom)
								m_Dimension.Set(EDimensionType.Custom, 0, 0);
							m_Dimension.m_iAngle += cTerm.m_Dimension.m_iAngle;
							m_Dimension.m_iDist += cTerm.m_Dimension.m_iDist;
						}
					}
					return EEvaluationStatus.Evaluated;
				case EFunction.DIV:
					if (m_Terms.Count < 1)
						return EEvaluationStatus.Error;
					m_dValue = m_Terms[0].m_dValue;
					
					// Starts from the first term's dimension and subtracts the exponents of each
					// Custom divisor, so an adaptive 10 over a length gives Custom (-1,0).
					// Division by zero follows double rules and gives infinity or NaN without
					// throwing.
					m_Dimension = m_Terms[0].m_Dimension;
					for (I = 1; I < m_Terms.Count; I++)
					{
						cExpr = m_Terms[I];
						m_dValue /= cExpr.m_dValue;
						if (cExpr.m_Dimension.m_eType == EDimensionType.Custom)
						{
							if (m_Dimension.m_eType != EDimensionType.Custom)
								m_Dimension.Set(EDimensionType.Custom, 0, 0);
							m_Dimension.m_iAngle -= cExpr.m_Dimension.m_iAngle;
							m_Dimension.m_iDist -= cExpr.m_Dimension.m_iDist;
						}
					}
					return EEvaluationStatus.Evaluated;
				case EFunction.ABS:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					m_dValue = Math.Abs(m_Terms[0].m_dValue);
					m_Dimension = m_Terms[0].m_Dimension;
					return EEvaluationStatus.Evaluated;
				case EFunction.SQR:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					m_dValue = m_Terms[0].m_dValue * m_Terms[0].m_dValue;
					// Squaring doubles both exponents and keeps the type, so a length gives (2,0).
					m_Dimension.Set(m_Terms[0].m_Dimension.m_eType, 2* m_Terms[0].m_Dimension.m_iDist, 2 * m_Terms[0].m_Dimension.m_iAngle);
					return EEvaluationStatus.Evaluated;
				case EFunction.SQRT:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					// For Custom the exponents must be even to halve: (2,0) becomes (1,0), but a
					// plain length (1,0) fails, and m_Dimension is already overwritten when that
					// happens.
					SUnitDimension Dim = m_Terms[0].m_Dimension;
					m_Dimension.Set(Dim.m_eType, Dim.m_iDist/2, Dim.m_iAngle/2);
					if (Dim.m_eType == EDimensionType.Custom)
					{	
						if (Dim.m_iDist % 2 != 0)
							return EEvaluationStatus.Error;
						if (Dim.m_iAngle % 2 != 0)
							return EEvaluationStatus.Error;
					}
					m_dValue = Math.Sqrt(m_Terms[0].m_dValue);
					return EEvaluationStatus.Evaluated;
				case EFunction.LOG:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					m_dValue = Math.Log10(m_Terms[0].m_dValue);
					m_Dimension = m_Terms[0].m_Dimension;
					return EEvaluationStatus.Evaluated;
				case EFunction.LN:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					m_dValue = Math.Log(m_Terms[0].m_dValue);
					m_Dimension = m_Terms[0].m_Dimension;
					return EEvaluationStatus.Evaluated;
				case EFunction.SIN:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					// The operand must be an angle or adaptive, and adaptive is read as degrees,
					// so an adaptive 30 gives 0.5, the same as 0.5236 rad. The result is Adaptive.
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitAngle))
						return EEvaluationStatus.Error;
					if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive)
					{ 	// convert adaptive angle to rad
						cExpr.m_dValue *= deg2rad;
						cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
					}
					m_dValue = Math.Sin(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					return EEvaluationStatus.Evaluated;
				case EFunction.COS:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitAngle))
						return EEvaluationStatus.Error;
					if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive)
					{ 	// convert adaptive angle to rad
						cExpr.m_dValue *= deg2rad;
						cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
					}
					m_dValue = Math.Cos(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					return EEvaluationStatus.Evaluated;
				case EFunction.TAN:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitAngle))
						return EEvaluationStatus.Error;
					if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive)
					{ 	// convert adaptive angle to rad
						cExpr.m_dValue *= deg2rad;
						cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
					}
					m_dValue = Math.Tan(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					return EEvaluationStatus.Evaluated;
				case EFunction.COTG:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitAngle))
						return EEvaluationStatus.Error;
					if (cExpr.m_Dimension.m_eType == EDimensionType.Adaptive)
					{ 	// convert adaptive angle to rad
						cExpr.m_dValue *= deg2rad;
						cExpr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
					}
					// Computed as 1/tan, so an operand of 0 gives infinity.
					m_dValue = 1.0 / Math.Tan(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAdaptive;
					return EEvaluationStatus.Evaluated;
				case EFunction.ARCSIN:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					// The inverse functions take a dimensionless or adaptive operand and return a
					// Custom angle in radians: ARCSIN(0.5) gives 0.5236.
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitNone))
						return EEvaluationStatus.Error;
					m_dValue = Math.Asin(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAngle;
					return EEvaluationStatus.Evaluated;
				case EFunction.ARCCOS:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitNone))
						return EEvaluationStatus.Error;
					m_dValue = Math.Acos(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAngle;
					return EEvaluationStatus.Evaluated;
				case EFunction.ARCTAN:
					if (m_Terms.Count != 1)
						return EEvaluationStatus.Error;
					cExpr = m_Terms[0];
					if (!cExpr.m_Dimension.CheckConformity(MacEditConst.PredefUnitNone))
						return EEvaluationStatus.Error;
					m_dValue = Math.Atan(cExpr.m_dValue);
					m_Dimension = MacEditConst.PredefUnitAngle;
					return EEvaluationStatus.Evaluated;
				// An unrecognised function name ends up here.
				default:
					return EEvaluationStatus.Error;
			}
		}

		/// <summary>
		/// When EvaluationBase returns true, the stored status is returned without evaluating
		/// again; otherwise the result is computed and kept in m_eEvalStatus.
		/// </summary>
		public override EEvaluationStatus TryEvaluate(CEvaluator Eval)
		{
			if (EvaluationBase(Eval))
				return m_eEvalStatus;

			switch (m_eExprType)
			{
				case EExpressionType.Generic:
					m_eEvalStatus = EvaluateGenericExpression(Eval);
					break;
				case EExpressionType.Variable:
					m_eEvalStatus = EvaluateVarExpression(Eval);
					break;
				case EExpressionType.Function:
					m_eEvalStatus = EvaluateFunctionExpression(Eval);
					break;
				default:
					m_eEvalStatus = EEvaluationStatus.Error;
					break;
			}
			return m_eEvalStatus;
		}

		/// <summary>
		/// A Variable node reports its text. Other nodes first parse if Generic, so that m_Terms
		/// exists, and then recurse. The parse result is not checked, so whatever terms were built
		/// get walked. A snapshot array is iterated, so the loop does not depend on m_Terms staying
		/// the same during the calls.
		/// </summary>
		public override void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack)
		{
			if (m_eExprType == EExpressionType.Variable)
			{
				SingleValueDependencyListUpdate(Eval, DStack, m_sExpr);
			}
			else
			{
				if (m_eExprType == EExpressionType.Generic)
					ParseGenericExpression(Eval);

				foreach (CExpression cTerm in m_Terms.ToArray())
					cTerm.UpdateDependencyList(Eval, DStack);
			}
		}

		public override EFieldID[] GetAttribList() { return m_SupportedAttributes; }

		public override EFieldID GetAttribID(string sAttrName)
		{
			if (sAttrName == "Value")
				return EFieldID.Value;
			return EFieldID.Unknown;
		}

		public override string GetAttribName(EFieldID eAttribID)
		{
			if (eAttribID == EFieldID.Value)
				return "Value";
			return "";
		}

		public override double GetAttribValue(EFieldID eFieldID, out bool bOK)
		{
			// A value is returned only after a successful evaluation; otherwise bOK is false and
			// 0.0 comes back.
			if (eFieldID == EFieldID.Value && m_eEvalStatus == EEvaluationStatus.Evaluated)
			{
				bOK = true;
				return m_dValue;
			} else {
				bOK = false;
			}
			return 0.0;
		}

		public override SUnitDimension GetAttribDimension(EFieldID eFieldID)
		{
			// Returns the dimension of the last evaluation, whatever field is asked for.
			return m_Dimension;
		}

		//-----------------------------------

		public override void Save(XmlDocument XMLDoc, XmlNode Parent)
		{
			// Only the name and the text are written, and the tree is rebuilt from the text when
			// the node is evaluated.
			XmlNode elemNode = XMLHelper.CXMLHelper.CreateChildNode(XMLDoc, Parent, XmlNodeType.Element, "Expression");
			XMLHelper.CXMLHelper.SetXMLAttribute(XMLDoc, elemNode, "Name", m_sName);

			XMLHelper.CXMLHelper.CreateAndSetChildNode(XMLDoc, elemNode, "Value", m_sExpr);
		}

		public override bool Load(XmlNode Parent)
		{
			// Base data is loaded first, and a failure there aborts. bMissing is not consulted, so
			// the load reports success whether or not a Value child exists.
			if (!base.Load(Parent))
				return false;

			bool bMissing;
			m_sExpr = XMLHelper.CXMLHelper.GetXMLNodeAsString(Parent, "Value", "", out bMissing);

			return true;	// successfully loaded
		}
	}  
}
