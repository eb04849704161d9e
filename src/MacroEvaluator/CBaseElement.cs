/*
 * CBaseElement is the base of the macro elements held by a CEvaluator, carrying name, type, flags,
 * evaluation status, selection and visibility plus two dependency stacks. UpdateDownList clears
 * m_DownList and calls the virtual UpdateDependencyList, whose overrides fill it through
 * SingleValueDependencyListUpdate and ObjectNameDependencyListUpdate, recursing into referenced
 * elements. UpdateUpList then scans the evaluator's parameter, variable, object and segment lists
 * for elements whose down list holds this name, so every down list must be rebuilt first.
 * EvaluationBase evaluates the down list before the element itself and turns re-entry into an
 * error. The other virtual members return neutral defaults for attributes, drawing and archiving.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using XMLHelper;

namespace MacroEvaluator
{
    public class CBaseElement
    {
        #region Base members

        /// <summary>
        /// Key used in dependency stacks and in Eval.GetElement lookups, so dependents find this
        /// element by this name.
        /// </summary>
        public String m_sName;
        public EElemType m_eType;
        public EElemFlags m_eFlags;
        /// <summary>
        /// Moves NotEvaluated to InProgress to Evaluated or Error; meeting InProgress again means
        /// the element was reached through its own references.
        /// </summary>
        public EEvaluationStatus m_eEvalStatus;
        public Boolean m_bSelected;
        public Boolean m_bVisible;
        public CDependencyStack m_UpList;   //UpList contains object names dependent on this object.
        /// <summary>
        /// Filled only by UpdateDownList, and holds transitive entries because referenced
        /// parameters and objects add their own dependencies to the same stack.
        /// </summary>
        public CDependencyStack m_DownList; //DownList contains objects this object depends on.

        #endregion

        #region CBaseElement construction

        /// <summary>
        /// Starts visible, unselected, not evaluated and with empty, unshared dependency stacks.
        /// </summary>
        public CBaseElement()
        {
            m_sName = "";
            m_eType = EElemType.Unknown;
            m_bSelected = false;
            m_bVisible = true;
            m_eFlags = EElemFlags.None;
            m_eEvalStatus = EEvaluationStatus.NotEvaluated;
            m_UpList = new CDependencyStack();
            m_DownList = new CDependencyStack();
        }
        #endregion

        #region Highlight management

        /// <summary>
        /// Empty array returned by the base GetAttribList, so a plain element exposes no
        /// attributes.
        /// </summary>
        private static EFieldID[] m_SupportedAttributes = new EFieldID[0];

        /// <summary>
        /// One 3-pixel lime pen shared by every element and subclass for drawing highlights.
        /// </summary>
        protected static Pen m_HighlightedElemPen = new Pen(Color.LimeGreen, 3);

        #endregion

        #region Element type management

        /// <summary>
        /// Only names of these types have their own dependencies pulled in by
        /// SingleValueDependencyListUpdate.
        /// </summary>
        private const EElemType m_ParameterTypeMask = EElemType.Parameter | EElemType.Variable;
        private const EElemType m_ObjectTypeMask = EElemType.AnyObject;
        /// <summary>
        /// A segment may be based on either a line or a circle, so both flags are combined.
        /// </summary>
        private const EElemType m_SegmentBaseObjectMask = EElemType.Line | EElemType.Circle;

        /// <summary>
        /// Maps an input field to the element types whose value may be pasted into it: coordinates,
        /// offsets, distances and radii take a distance attribute, angle fields an angle attribute,
        /// reference fields a point, line or circle. For example LineAngle gives AttribAng, and
        /// fields not listed give Unknown.
        /// </summary>
        public static EElemType GetPasteMask(EFieldID eFieldID)
        {
            switch (eFieldID)
            {
                case EFieldID.RefPtXPos:
                case EFieldID.RefPtYPos:
                case EFieldID.RefPtXOfs:
                case EFieldID.RefPtYOfs:
                case EFieldID.RefPtDistOfs:
                case EFieldID.RefPtBaseDistance:
                case EFieldID.LineXPos:
                case EFieldID.LineYPos:
                case EFieldID.LineX2Pos:
                case EFieldID.LineY2Pos:
                case EFieldID.LineParLineDist:
                case EFieldID.CircleCenterX:
                case EFieldID.CircleCenterY:
                case EFieldID.CircleRadius:
                    return EElemType.AttribDist;
                case EFieldID.RefPtAngleOfs:
                case EFieldID.RefPtAngleDistance:
                case EFieldID.LineAngle:
                    return EElemType.AttribAng;
                case EFieldID.RefPtBasePtName:
                case EFieldID.CircleCirclePoint:
                case EFieldID.CircleCirclePoint2:
                case EFieldID.SegmentStartPt:
                case EFieldID.SegmentEndPt:
                    return EElemType.RefPoint;
                case EFieldID.RefPtIntersectLine:
                case EFieldID.RefPtBaseLine:
                case EFieldID.LineRefLine:
                case EFieldID.CircleTangLine:
                case EFieldID.CircleTangLine2:
                    return EElemType.Line;
                case EFieldID.RefPtIntersectCircle:
                case EFieldID.RefPtBaseCircle:
                case EFieldID.LineTangCircle:
                case EFieldID.LineTangCircle2:
                case EFieldID.CircleTangCircle:
                case EFieldID.CircleTangCircle2:
                    return EElemType.Circle;
                case EFieldID.SegmentBaseObject:
                    return m_SegmentBaseObjectMask;
                case EFieldID.Value:
                    return EElemType.Attribute;
                case EFieldID.SegNameOrder:
                    return EElemType.RealSeg;
            }
            return EElemType.Unknown;
        }

        /// <summary>
        /// Like GetPasteMask, but coordinate fields such as LineXPos take a RefPoint to pick rather
        /// than a distance attribute. Offsets, angles and Value are missing here and so give
        /// Unknown.
        /// </summary>
        public static EElemType GetFastSelectionMask(EFieldID eFieldID)
        {
            switch (eFieldID)
            {
                case EFieldID.RefPtXPos:
                case EFieldID.RefPtYPos:
                case EFieldID.LineXPos:
                case EFieldID.LineYPos:
                case EFieldID.LineX2Pos:
                case EFieldID.LineY2Pos:
                case EFieldID.CircleCenterX:
                case EFieldID.CircleCenterY:
                    return EElemType.RefPoint;
                case EFieldID.CircleCirclePoint:
                case EFieldID.CircleCirclePoint2:
                case EFieldID.RefPtBasePtName:
                case EFieldID.SegmentStartPt:
                case EFieldID.SegmentEndPt:
                    return EElemType.RefPoint;
                case EFieldID.RefPtIntersectLine:
                case EFieldID.RefPtBaseLine:
                case EFieldID.LineRefLine:
                case EFieldID.CircleTangLine:
                case EFieldID.CircleTangLine2:
                    return EElemType.Line;
                case EFieldID.RefPtIntersectCircle:
                case EFieldID.RefPtBaseCircle:
                case EFieldID.LineTangCircle:
                case EFieldID.LineTangCircle2:
                case EFieldID.CircleTangCircle:
                case EFieldID.CircleTangCircle2:
                    return EElemType.Circle;
                case EFieldID.SegmentBaseObject:
                    return m_SegmentBaseObjectMask;
                case EFieldID.SegNameOrder:
                    return EElemType.RealSeg;
            }
            return EElemType.Unknown;
        }

        #endregion

        #region Dependency list management

        /// <summary>
        /// Records what one field value refers to; a plain name is added as is, and an attribute
        /// reference adds only its object name. Recursion into the referenced element happens only
        /// when DStack.Add returns true.
        /// </summary>
        public void SingleValueDependencyListUpdate(CEvaluator Eval, CDependencyStack DStack, String sVal)
        {
            EInputType eInputType = MacEditConst.GetInputType(sVal);
            //Only add dependencies to parameters
            if (eInputType == EInputType.Name)
            {
                if (DStack.Add(sVal))
                {
                    CBaseElement Elem = Eval.GetElement(sVal);
                    // Names of other element types stay on the stack, but their own dependencies
                    // are not added.
                    if (Elem != null && (Elem.m_eType & m_ParameterTypeMask) != 0)
                    {
                        //Add all sub-dependencies from referenced parameter
                        Elem.UpdateDependencyList(Eval, DStack);
                    }
                }
            }
            else if (eInputType == EInputType.Attribute)
            {
                int iDot = sVal.IndexOf('.');
                // An attribute value without a dot adds nothing; for "L1.Angle" the text before
                // the first dot, "L1", is added.
                if (iDot >= 0)
                {
                    String sObjName = sVal.Remove(iDot);

                    if (DStack.Add(sObjName))
                    {
                        CBaseElement Elem = Eval.GetElement(sObjName);
                        if (Elem != null && (Elem.m_eType & m_ObjectTypeMask) != 0)
                        {
                            //Add all sub-dependencies from referenced object
                            Elem.UpdateDependencyList(Eval, DStack);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Variant for fields that name a graphic object; only Name inputs count, and the object is
        /// looked up with GetObject rather than GetElement.
        /// </summary>
        public void ObjectNameDependencyListUpdate(CEvaluator Eval, CDependencyStack DStack, String sVal)
        {
            EInputType eInputType = MacEditConst.GetInputType(sVal);
            // only add dependencies to graphic objects
            if (eInputType == EInputType.Name
                && DStack.Add(sVal))
            {
                CGraphicObject Elem = Eval.GetObject(sVal);
                if (Elem != null)   //it might not have been evaluated yet
                    Elem.UpdateDependencyList(Eval, DStack);
            }
        }

        /// <summary>
        /// Clearing first removes names the element no longer references before the override
        /// refills the stack.
        /// </summary>
        public void UpdateDownList(CEvaluator Eval)
        {
            m_DownList.Clear();
            UpdateDependencyList(Eval, m_DownList);
        }

        /// <summary>
        /// Rebuilds the reverse links by searching all four evaluator lists, reading each item's
        /// Tag as the element. The result is only correct if every element's m_DownList was rebuilt
        /// before this call.
        /// </summary>
        public void UpdateUpList(CEvaluator Eval)
        {
            m_UpList.Clear();
            CBaseElement Elem;
            foreach (ListViewItem Item in Eval.m_Params.Items)
            {
                Elem = (CBaseElement)Item.Tag;
                // Items whose Tag is null are skipped.
                if (Elem != null && Elem.m_DownList.Contains(m_sName))
                    m_UpList.Add(Elem.m_sName);
            }
            foreach (ListViewItem Item in Eval.m_Vars.Items)
            {
                Elem = (CBaseElement)Item.Tag;
                if (Elem != null && Elem.m_DownList.Contains(m_sName))
                    m_UpList.Add(Elem.m_sName);
            }
            foreach (ListViewItem Item in Eval.m_Objects.Items)
            {
                Elem = (CBaseElement)Item.Tag;
                if (Elem != null && Elem.m_DownList.Contains(m_sName))
                    m_UpList.Add(Elem.m_sName);
            }
            foreach (ListViewItem Item in Eval.m_Segments.Items)
            {
                Elem = (CBaseElement)Item.Tag;
                if (Elem != null && Elem.m_DownList.Contains(m_sName))
                    m_UpList.Add(Elem.m_sName);
            }
        }

        /// <summary>
        /// True when the element appears in its own transitive down list, meaning it reaches itself
        /// through its references.
        /// </summary>
        public Boolean CheckCircularDependency(CEvaluator Eval)
        {
            return m_DownList.Contains(m_sName);
        }

        #endregion

        #region Evaluation support

        /// <summary>
        /// Returns true when evaluation should not be continued because disr. state was found or error occurred.
        /// </summary>
        protected Boolean EvaluationBase(CEvaluator Eval)
        {
            // Returning true tells the caller to stop; an Evaluated element keeps its status and
            // is not evaluated twice.
            if (m_eEvalStatus == EEvaluationStatus.Evaluated) 
                return true;	//Evaluation already done!!!  
            if (m_eEvalStatus == EEvaluationStatus.InProgress)
            {	//Disruptive state=> circular definition
                m_eEvalStatus = EEvaluationStatus.Error;
                return true;
            }
			
            //Set the current element status as busy. This serves for recursion disruption.
            m_eEvalStatus = EEvaluationStatus.InProgress;

            CBaseElement Elem;
            int i;
            Boolean bOK = true;				
            // Each entry in the down list is evaluated before this element; a name with no
            // element, or one that does not reach Evaluated, ends the loop at the first failure.
            for (i = 0; i < m_DownList.m_ElemList.Count; i++)
            {
                Elem = Eval.GetElement(m_DownList.Get(i));
                if (Elem != null)
                {
                    if (Elem.TryEvaluate(Eval) != EEvaluationStatus.Evaluated)
                        bOK = false;
                }
                else
                    bOK = false;
                if (!bOK) break;
            }
            // On success false is returned and the status stays InProgress, so the calling
            // override must set the final status itself.
            if (!bOK)
            {
                m_eEvalStatus = EEvaluationStatus.Error;
                return true;
            }
            return false;
        }

        #endregion

        #region Element cloning

        /// <summary>
        /// Copies every base field; the dependency stacks are new CDependencyStack instances built
        /// from the source's stacks rather than shared references.
        /// </summary>
        public virtual void Assign(CBaseElement Src)
        {
            m_sName = Src.m_sName;
            m_eType = Src.m_eType;
            m_bSelected = Src.m_bSelected;
            m_bVisible = Src.m_bVisible;
            m_eFlags = Src.m_eFlags;
            m_eEvalStatus = Src.m_eEvalStatus;
            m_UpList = new CDependencyStack(Src.m_UpList);
            m_DownList = new CDependencyStack(Src.m_DownList);
        }

        /// <summary>
        /// Creates a plain CBaseElement, so a subclass needs its own override to clone its real
        /// type.
        /// </summary>
        public virtual CBaseElement Clone()
        {
            CBaseElement Result = new CBaseElement();
            Result.Assign(this);
            return Result;
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Hook for subclasses to push their references onto DStack; the base element adds nothing.
        /// </summary>
        public virtual void UpdateDependencyList(CEvaluator Eval, CDependencyStack DStack) { }

        /// <summary>
        /// Base element has no dependencies to evaluate: it reports Error if reached while
        /// InProgress and otherwise Evaluated, even when its status was Error before.
        /// </summary>
        public virtual EEvaluationStatus TryEvaluate(CEvaluator Eval)
        {
            if (m_eEvalStatus == EEvaluationStatus.InProgress)
                m_eEvalStatus = EEvaluationStatus.Error;
            else
                m_eEvalStatus = EEvaluationStatus.Evaluated;
            return m_eEvalStatus;
        }

        public virtual EFieldID[] GetAttribList()
        {
            return m_SupportedAttributes;
        }

        public virtual EFieldID GetAttribID(String sAttrName)
        {
            return EFieldID.Unknown;
        }

        public virtual String GetAttribName(EFieldID eAttribID)
        {
            return "";
        }

        /// <summary>
        /// Base elements have no attributes, so bOK is false and 0.0 is returned.
        /// </summary>
        public virtual Double GetAttribValue(EFieldID eFieldID, out Boolean bOK)
        {
            bOK = false;
            return 0.0;
        }

        public virtual SUnitDimension GetAttribDimension(EFieldID eFieldID)
        {
            return MacEditConst.PredefUnitUnknown;
        }


        public virtual String GetDescription()
        {
            return m_sName;
        }

        /// <summary>
        /// The base element only accepts an empty string for any field.
        /// </summary>
        public virtual Boolean Validate(EFieldID eFieldID, String sVal)
        {
            return sVal == "";
        }

        public virtual void SetValue(EFieldID eFieldID, String sVal)
		{}

        public virtual String GetValue(EFieldID eFieldID)
        {
            return "";
        }

        /// <summary>
        /// MaxValue compares farther than any real distance.
        /// </summary>
        public virtual Double GetDistance(PointF Pt)
        {
            return Double.MaxValue;
        }

        /// <summary>
        /// Returns the shared empty rectangle with width and height -1.
        /// </summary>
        public virtual RectangleF GetExtent()
        {
            return m_EmptyRect;
        }

        public virtual void Draw(CMacroDrawingContext MDC, EDrawingFlags eFlags)
        {
        }

        #endregion
        #region Archiving support

        /// <summary>
        /// Writes nothing for the base element; subclasses add their own nodes.
        /// </summary>
        public virtual void Save(XmlDocument XMLDoc, XmlNode Parent)
        {
        }

        /// <summary>
        /// Reads only the Name attribute, defaulting to an empty string, and returns false when it
        /// is missing.
        /// </summary>
        public virtual Boolean Load(XmlNode Parent)
        {
            //Read the name
            Boolean bMissing;
            m_sName = CXMLHelper.GetXMLAttribAsString(Parent, "Name", "", out bMissing);

            return !bMissing;
        }

        #endregion

        #region Public members

        /// <summary>
        /// Negative width and height mark an extent that holds nothing.
        /// </summary>
        public static RectangleF m_EmptyRect = new RectangleF(0, 0, -1, -1);

        #endregion
    }
}
