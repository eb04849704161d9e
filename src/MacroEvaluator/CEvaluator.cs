/*
 * Holds a macro's parameters, variables (expressions), graphic objects and segments as items of
 * ListView controls supplied by the caller. The Tag of each item carries the element object, so
 * the views are both the display and the data store. Lookups, evaluation helpers and
 * RecalculateAll walk these lists in the fixed order parameters, variables, objects, segments, and
 * elements receive the evaluator in TryEvaluate to resolve names. Load rebuilds the views from an
 * XML document and then recalculates; Save writes them back into the same cached document.
 * UpdateVirtualSegments keeps the separate ordering view consistent by inserting, regenerating or
 * removing virtual segments that bridge gaps between consecutive real segments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using XMLHelper;

namespace MacroEvaluator
{
    public class   CEvaluator
    {
        /// <summary>
        /// Largest gap, in segment coordinate units, between one real segment's end and the next
        /// one's start that still counts as connected; UpdateVirtualSegments bridges larger gaps
        /// with a virtual segment.
        /// </summary>
        public const double VirtualSegEps = 0.1;

        /// <summary>
        /// Each of these views stores one kind of element: the Tag of every item is the
        /// CBaseElement itself, and the item text is the name that FindItem matches.
        /// </summary>
        public ListView m_Params;
        public ListView m_Vars;
        public ListView m_Objects;
        public ListView m_Segments;
        /// <summary>
        /// Ordering view: item text is a segment name and Tag is an int, 1 for a real segment from
        /// m_Segments and 0 for a virtual one held in m_VirtSegs.
        /// </summary>
        public ListView m_SegOrder;
        /// <summary>
        /// Virtual segments live only here, not in m_Segments, so GetSegment and GetElement never
        /// return them; UpdateVirtualSegments rebuilds them from scratch, and ListElements reaches
        /// them with the VirtualSeg mask.
        /// </summary>
        public List<CSegment> m_VirtSegs;
        public string m_sFileName;
        /// <summary>
        /// Document from the last Load or Save; Save reuses it, so XML content outside the sections
        /// it rewrites is carried over into the next file written.
        /// </summary>
        private XmlDocument m_XMLDoc;
        public bool m_bModified;
        public string m_sMacroName;
        public string m_sDescription;
        /// <summary>
        /// Preview image bytes; Save base64-encodes the whole stream, and Load fills it from the
        /// PreviewImage node, which leaves the position at the end.
        /// </summary>
        public MemoryStream m_PreviewImgStream;

        /// <summary>
        /// Win32 Beep, with the frequency in hertz and the duration in milliseconds.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool Beep(int Frequency, int Duration);

        /// <summary>
        /// The views are used directly, not copied, so items the caller or Load adds to them become
        /// the evaluator's data.
        /// </summary>
        public CEvaluator(ListView Params, ListView Vars, ListView Objs, ListView Segments, ListView SegOrder)

        {
            m_Params = Params;
            m_Vars = Vars;
            m_Objects = Objs;
            m_Segments = Segments;
            m_SegOrder = SegOrder;
            m_VirtSegs = new List<CSegment>();

            m_sFileName = "";
            m_XMLDoc = null;
            m_bModified = false;
            m_sMacroName = "";
            m_sDescription = "";
            m_PreviewImgStream = null;
        }

        /// <summary>
        /// Only sets the flag; Save and Clear reset it to false.
        /// </summary>
        public void SetMacroModified()
        {
            m_bModified = true;
        }


        /// <summary>
        /// Finds a list item by its displayed text, ignoring case, and searches parameters,
        /// variables, objects, then segments, returning the first match. A name shared across kinds
        /// therefore resolves to the earlier list. Ordering items and virtual segments are not
        /// searched.
        /// </summary>
        public ListViewItem FindItem(string sName)
        {
            foreach (ListViewItem in_item in m_Params.Items)
            {
                if (String.Compare(in_item.Text, sName, true) == 0)
                    return in_item;
            }

            foreach (ListViewItem in_item in m_Vars.Items)
            {
                if (String.Compare(in_item.Text, sName, true) == 0)
                    return in_item;
            }

            foreach (ListViewItem in_item in m_Objects.Items)
            {
                if (String.Compare(in_item.Text, sName, true) == 0)
                    return in_item;
            }
            foreach (ListViewItem in_item in m_Segments.Items)
            {
                if (String.Compare(in_item.Text, sName, true) == 0)
                    return in_item;
            }

            return null;
        }


        /// <summary>
        /// Fills ElemList with the elements whose kinds are set in the flag mask, clearing the list
        /// first. Parameters, variables, real segments and virtual segments are taken whole by
        /// their bit, while graphic objects are also tested one by one against the mask.
        /// </summary>
        public void  ListElements(EElemType eMask, List<CBaseElement> ElemList)
        {

            ElemList.Clear();

            if ((eMask & EElemType.Parameter) != 0)
            {
                foreach (ListViewItem item in m_Params.Items)
                {
          
                    ElemList.Add((CBaseElement) item.Tag);
                }
            }
            if ((eMask & EElemType.Variable) != 0)
            {
                foreach (ListViewItem item in m_Vars.Items)
                {
                    ElemList.Add((CBaseElement)item.Tag);
                }
            }

            CGraphicObject O;
            
            if ((eMask & EElemType.GraphicObject) != 0)
            {
                foreach (ListViewItem item in m_Objects.Items)
                {
                    O = (CGraphicObject) item.Tag;
                    // An object is added only if its own m_eType shares at least one bit with the
                    // mask, in addition to the GraphicObject bit tested above.
                    if ((O.m_eType & eMask) != 0)
                    {
                        ElemList.Add(O);                        
                    }
                }
            }
            if ((eMask & EElemType.RealSeg) != 0)
            {
                foreach (ListViewItem item in m_Segments.Items)
                {
                    ElemList.Add( (CBaseElement) item.Tag);
                }
            }

            if ((eMask & EElemType.VirtualSeg) != 0)
            {
                foreach (CSegment seg in m_VirtSegs)
                {
                    ElemList.Add(seg);
                }
            }
        }

        /// <summary>
        /// Removes in place every element whose type shares no bit with the mask. Segments also
        /// need the bit that matches their segment type: VirtualSeg for virtual ones and RealSeg
        /// for all others.
        /// </summary>
        public void FilterElementList(List<CBaseElement> ElemList, EElemType eMask)
        {
            CBaseElement Elem;
            bool bGood;

            // The index advances only when an element is kept, because RemoveAt shifts the next
            // element into position i.
            for (int i = 0; i<ElemList.Count; )
            {
                Elem = ElemList[i];
                bGood = false;

                if ( (Elem.m_eType & eMask) != 0)
                {
                    if (Elem.m_eType ==  EElemType.Segment) 
                    {
                        if ( ((CSegment) Elem).m_eSegType == ESegmentType.Virtual && (eMask & EElemType.VirtualSeg) != 0)
                            bGood = true;
                        if ( ((CSegment) Elem).m_eSegType != ESegmentType.Virtual && (eMask & EElemType.RealSeg) != 0)
                            bGood = true;
                    }
                    else
                        bGood = true;
                }

                if (bGood)
                {
                    i++;
                    continue;
                }

                ElemList.RemoveAt(i);
            }
        }


        /// <summary>
        /// Sorts elements into three lists, each cleared first. Selection wins over highlighting,
        /// so an element that is both selected and highlighted goes only to SelList.
        /// </summary>
        public void SplitElementsBySelection(List<CBaseElement> ElemList, List<CBaseElement> UnselList, List<CBaseElement> HighList, List<CBaseElement> SelList) 
        {

            UnselList.Clear();
            HighList.Clear();
            SelList.Clear();

            foreach (CBaseElement i_elem in ElemList)
            {
                if (i_elem.m_bSelected)
                {
                    SelList.Add(i_elem);
                    continue;
                }
                if ( (i_elem.m_eFlags & EElemFlags.Highlighted) != 0)
                {
                    HighList.Add(i_elem);
                    continue;
                }

                UnselList.Add(i_elem);
            }
        }


        /// <summary>
        /// Empties every view and resets the file state, including dropping the cached XML
        /// document.
        /// </summary>
        public void Clear()
        {
           
            m_Params.Items.Clear();
            m_Vars.Items.Clear();
            m_Objects.Items.Clear();
            m_Segments.Items.Clear();
            m_SegOrder.Items.Clear();

            m_sFileName = "";
            m_XMLDoc = null;
            m_bModified = false;
            m_sMacroName = "";
            m_sDescription = "";
            m_PreviewImgStream = null;
        }

        /// <summary>
        /// Writes the macro into the cached document, creating one with a UTF-8 declaration on the
        /// first save, and saves it to sFName. Each element section is emptied and rewritten from
        /// the current views in view order, so repeated saves do not pile up entries; MDC, when
        /// given, adds its own data under the macro node. Returns true whenever it returns; XML or
        /// file errors surface as exceptions from XmlDocument.Save.
        /// </summary>
        public bool   Save(string sFName, CMacroDrawingContext MDC)
        {
            if (m_XMLDoc == null)
            {
                m_XMLDoc = new XmlDocument();
                m_XMLDoc.PrependChild( m_XMLDoc.CreateXmlDeclaration("1.0", "UTF-8", null));

            }

            XmlNode MacroNode = CXMLHelper.ForcedGetNode(m_XMLDoc, m_XMLDoc, XmlNodeType.Element, "WRykRysMacro");

            // The Name attribute is the bare file name, not m_sMacroName; for example
            // "macros/frame.xml" gives "frame.xml".
            CXMLHelper.SetXMLAttribute(m_XMLDoc, MacroNode, "Name", Path.GetFileName(sFName));
            CXMLHelper.SetXMLAttribute(m_XMLDoc, MacroNode, "Version", "1.0");

            XmlNode GenNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "General");
            
            CXMLHelper.SetXMLAttribute(m_XMLDoc, GenNode, "MacroName", m_sMacroName);
            
            XmlNode DescrNode = CXMLHelper.ForcedGetNode(m_XMLDoc, GenNode, XmlNodeType.Element, "Description");
            DescrNode.InnerText = m_sDescription;
            // The stream is rewound before reading because its position may be at the end, as Load
            // leaves it.
            if (m_PreviewImgStream != null)
            {
            
                byte[] buffer = new byte[m_PreviewImgStream.Length];
                m_PreviewImgStream.Seek(0, SeekOrigin.Begin);
                m_PreviewImgStream.Read(buffer, 0, (int)m_PreviewImgStream.Length);

                string sPreview = Convert.ToBase64String(buffer, 0, buffer.Length);

                DescrNode = CXMLHelper.ForcedGetNode(m_XMLDoc, GenNode, XmlNodeType.Element, "PreviewImage");
                DescrNode.InnerText = sPreview;
            }
            else
            {
                // With no preview, a PreviewImage node kept in the cached document from an earlier
                // load is removed so that it is not written again.
                DescrNode = GenNode.SelectSingleNode("PreviewImage");
                if (DescrNode != null)
                    GenNode.RemoveChild(DescrNode);
            }


            XmlNode ParamsNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Parameters");
            CXMLHelper.DeleteAllChildNodes(ParamsNode);

            CBaseElement Element;

            foreach (ListViewItem item in m_Params.Items)
            {
                Element = (CBaseElement) item.Tag;
                          
                Element.Save(m_XMLDoc, ParamsNode);
            }

            XmlNode ExprNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Expressions");
            CXMLHelper.DeleteAllChildNodes(ExprNode);

            foreach (ListViewItem item in m_Vars.Items)
            {
                Element = (CBaseElement) item.Tag;

                Element.Save(m_XMLDoc, ExprNode);

            }

            XmlNode ObjNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Objects");
            CXMLHelper.DeleteAllChildNodes(ObjNode);

            foreach (ListViewItem item in m_Objects.Items)
            {
                  Element = (CBaseElement) item.Tag;
                 
                 Element.Save(m_XMLDoc, ObjNode);
 
            }

            XmlNode SegNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Segments");
            CXMLHelper.DeleteAllChildNodes(SegNode);

            foreach (ListViewItem item in m_Segments.Items)
            {
                Element = (CBaseElement)item.Tag;

                Element.Save(m_XMLDoc, SegNode);

            }

            XmlNode OrderNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Ordering");
            CXMLHelper.DeleteAllChildNodes(OrderNode);

            // Only real segments (Tag 1) are stored, so virtual segments are not persisted;
            // UpdateVirtualSegments derives them again from the order of the real segments.
            foreach (ListViewItem item in m_SegOrder.Items)
            {
                if (Convert.ToInt32(item.Tag) == 1) //only real segment
                {
                    DescrNode = CXMLHelper.CreateChildNode(m_XMLDoc, OrderNode, XmlNodeType.Element, "Segment");
                    CXMLHelper.SetXMLAttribute(m_XMLDoc, DescrNode, "Name", item.Text);
                }
            }

            // MDC is optional; when it is null, only the macro data is written.
            if (MDC != null)
                MDC.Save(m_XMLDoc, MacroNode);

            m_XMLDoc.Save(sFName);

            m_bModified = false;
            return true;
        }
        
        /// <summary>
        /// Replaces the current macro with the one in sFName and recalculates everything. A failed
        /// element load stops only that section, keeps the elements read so far and makes the
        /// result false, while the other sections still load. A malformed XML file or an invalid
        /// base64 preview throws instead of returning false.
        /// </summary>
        public bool Load(string sFName, CMacroDrawingContext MDC)
        {

            bool bProbablyOK = true;

            // Clear drops the cached document, so a fresh one is created here and kept for the
            // next Save.
            Clear();

            if (m_XMLDoc == null)
                m_XMLDoc = new XmlDocument();

            m_XMLDoc.Load(sFName);

            XmlNode MacroNode = CXMLHelper.ForcedGetNode(m_XMLDoc, m_XMLDoc, XmlNodeType.Element, "WRykRysMacro");

            XmlNode GenNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "General");
            XmlNode ParamsNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Parameters");
            XmlNode ExprNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Expressions");
            XmlNode ObjNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Objects");
            XmlNode SegNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Segments");
            XmlNode OrderNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Ordering");
            // The drawing context reads from this Preview section, which is separate from the
            // PreviewImage node under General.
            XmlNode PreviewNode = CXMLHelper.ForcedGetNode(m_XMLDoc, MacroNode, XmlNodeType.Element, "Preview");

            bool bMissing;

            m_sMacroName = CXMLHelper.GetXMLAttribAsString(GenNode, "MacroName", "", out bMissing);
            m_sDescription = CXMLHelper.GetXMLNodeAsString(GenNode, "Description", "", out bMissing);
            XmlNode PrevNode = GenNode.SelectSingleNode("PreviewImage");
            if (PrevNode != null)
            {
                string sPreview = PrevNode.InnerText ;
                byte [] PrevData = Convert.FromBase64String( sPreview );
                
                m_PreviewImgStream = new MemoryStream();
                m_PreviewImgStream.Write(PrevData, 0, PrevData.Length);
            }
           

            CBaseElement Element;
            ListViewItem ElemLV;

            // Only child nodes named Parameter are read; any other node is skipped.
            foreach (XmlNode iNode in ParamsNode.ChildNodes)
            {
                if (iNode.Name != "Parameter")
                    continue;

                Element = new CParameter();
                if (Element.Load(iNode) == false)
                {
                    bProbablyOK = false;
                    break;
                }

                ElemLV = m_Params.Items.Add(Element.m_sName);
                // Two empty subitems fill the extra columns of the row.
                ElemLV.SubItems.Add("");
                ElemLV.SubItems.Add("");

                ElemLV.Tag = Element;

            }

            foreach (XmlNode iNode in ExprNode.ChildNodes)
            {
                if (iNode.Name != "Expression")
                    continue;

                Element = new CExpression("", EExpressionType.Generic);
                if (Element.Load(iNode) == false)
                {
                    bProbablyOK = false;
                    break;
                }

                ElemLV = m_Vars.Items.Add(Element.m_sName);
                // The expression text is shown in the second column.
                ElemLV.SubItems.Add( ((CExpression) Element).m_sExpr);               
                ElemLV.Tag = Element;

            }

            
            // Every child node goes to LoadGraphicObject without a name check. Nodes it cannot
            // load come back null and are skipped without changing the result.
            foreach (XmlNode iNode in ObjNode.ChildNodes)
            {
               
                Element = CGraphicObject.LoadGraphicObject(iNode);
                if (Element == null)
                    continue;

                ElemLV = m_Objects.Items.Add(Element.m_sName);
                // Icon index by object type: 0 for a reference point, 1 for a line, 2 for a
                // circle; other types keep the default image.
                switch(Element.m_eType)
                {
                    case EElemType.RefPoint:
                        ElemLV.ImageIndex = 0;
                        break;
                    case EElemType.Line:
                        ElemLV.ImageIndex = 1;
                        break;
                    case EElemType.Circle:
                        ElemLV.ImageIndex = 2;
                        break;
                }
             

                ElemLV.Tag = Element;                

            }
            foreach (XmlNode iNode in SegNode.ChildNodes)
            {
                if (iNode.Name != "Segment")
                    continue;

                Element = new CSegment();
                if (Element.Load(iNode) == false)
                {
                    bProbablyOK = false;
                    break;
                }

                ElemLV = m_Segments.Items.Add(Element.m_sName);
                ElemLV.SubItems.Add("");
                ElemLV.SubItems.Add("");

                ElemLV.Tag = Element;
            }

            // Ordering entries are taken by name only and are not checked against the loaded
            // segments here; UpdateVirtualSegments skips real names that GetSegment cannot find.
            foreach (XmlNode iNode in OrderNode.ChildNodes)
            {
                if (iNode.Name != "Segment")
                    continue;
                

                // A Segment entry without a Name attribute ends the ordering load and makes the
                // result false.
                string sName = CXMLHelper.GetXMLAttribAsString(iNode, "Name", "", out bMissing);
                if (!bMissing)
                {
 
                    ElemLV = m_SegOrder.Items.Add(sName);

                    ElemLV.SubItems.Add("");
                    ElemLV.SubItems.Add("");

                    ElemLV.Tag = 1; //only real segments
                }
                else
                {
                    bProbablyOK = false;
                    break;
                }
            }


            if (MDC != null)
                MDC.Load(PreviewNode);
            
            // Evaluation runs only after every section has loaded, so an element can refer to one
            // stored later in the file.
            RecalculateAll();
            return bProbablyOK;
        }

        /// <summary>
        /// Uses the same search order and case-insensitive match as FindItem. It compares each
        /// element's own m_sName rather than the item text and returns the element instead of the
        /// item.
        /// </summary>
        public CBaseElement GetElement(string sName)
        {
            CBaseElement Elem;

            for (int i = 0; i < m_Params.Items.Count; i++)
            {
                Elem = (CBaseElement)m_Params.Items[i].Tag;
                if (String.Compare(Elem.m_sName, sName, true) == 0)
                    return Elem;
            }
            for (int i = 0; i < m_Vars.Items.Count; i++)
            {
                Elem = (CBaseElement)m_Vars.Items[i].Tag;
                if (String.Compare(Elem.m_sName, sName, true) == 0)
                    return Elem;
            }
            for (int i = 0; i < m_Objects.Items.Count; i++)
            {
                Elem = (CBaseElement)m_Objects.Items[i].Tag;
                if (String.Compare(Elem.m_sName, sName, true) == 0)
                    return Elem;
            }
            for (int i = 0; i < m_Segments.Items.Count; i++)
            {
                Elem = (CBaseElement)m_Segments.Items[i].Tag;
                if (String.Compare(Elem.m_sName, sName, true) == 0)
                    return Elem;
            }

            return null;
        }



        /// <summary>
        /// Evaluates Expr and checks its unit dimension against ReqDim. On failure it returns 0
        /// with bOK false, so callers must test bOK, because 0 is also a valid result.
        /// </summary>
        public double EvaluateAndCheckExpression(CExpression Expr, SUnitDimension ReqDim, out bool bOK)
        {
            bOK = false;

            if (Expr.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                return 0;

            if (Expr.m_Dimension.CheckConformity(ReqDim) == false)
                return 0;

            bOK = true;

            // A plain number (Adaptive dimension) given where a pure angle is required is read as
            // degrees and converted to radians inside the expression itself. For example, 90
            // becomes about 1.5708, and the dimension is set to angle 1, distance 0, so a later
            // call does not convert it again.
            if (ReqDim.m_eType == EDimensionType.Custom && ReqDim.m_iDist == 0 && ReqDim.m_iAngle == 1 && Expr.m_Dimension.m_eType == EDimensionType.Adaptive )
            {
                Expr.m_dValue = Expr.m_dValue * Math.PI / 180;
                Expr.m_Dimension.Set(EDimensionType.Custom, 0, 1);
            }
            return Expr.m_dValue;
        }

        /// <summary>
        /// Parses user text into a temporary generic expression and validates it as
        /// EvaluateAndCheckExpression does, including the degree conversion.
        /// </summary>
        public double EvaluateAndCheckInput(string sExpr, SUnitDimension ReqDim, out bool bOK)
        {
            CExpression Expr = new CExpression(sExpr, EExpressionType.Generic);

            return EvaluateAndCheckExpression(Expr, ReqDim, out bOK);
        }

        /// <summary>
        /// Evaluates a single term: a numeric literal, a parameter or variable name, or an element
        /// attribute reference. Dim receives the dimension of the result, and a literal gets the
        /// Adaptive dimension.
        /// </summary>
        public double EvaluateSimpleTerm(string sExpr, out bool bOK, out  SUnitDimension Dim)
        {
            bOK = false;

            EInputType eInputType = MacEditConst.GetInputType(sExpr);

            Dim = new SUnitDimension(EDimensionType.Unknown, 0, 0);

            string sElemName;
            string sAttribName;
            CBaseElement  BaseElement; //base element

            switch (eInputType)  
            {
                case EInputType.Integer:
                case EInputType.Float:
                    bOK = true;
                    Dim.Set(EDimensionType.Adaptive, 0, 0);
                    return Convert.ToDouble(sExpr);
                case EInputType.Name:
                    BaseElement = GetElement(sExpr);
                    if (BaseElement == null)
                        return 0;

                    // A bare name may refer only to a parameter or variable; objects and segments
                    // have to be used through an attribute.
                    if (BaseElement.m_eType != EElemType.Parameter && BaseElement.m_eType != EElemType.Variable)
                        return 0;

                    if (BaseElement.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                        return 0;

                    Dim = BaseElement.GetAttribDimension(EFieldID.Value);
                    
                    // bOK comes from the element's own attribute read, so it can still be false
                    // here.
                    return BaseElement.GetAttribValue(EFieldID.Value, out bOK);
                case EInputType.Attribute:
                    // The term is rejected if it cannot be split into an element name and an
                    // attribute name.
                    if (MacEditConst.SplitAttributeExpression(sExpr, out sElemName, out sAttribName) == false)
                        return 0;
                    
                    
                    BaseElement = GetElement(sElemName);
                    if (BaseElement == null)
                        return 0;

                    if (BaseElement.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                        return 0;

                    EFieldID eAttribID = BaseElement.GetAttribID(sAttribName);
                    Dim = BaseElement.GetAttribDimension(eAttribID);

                    return BaseElement.GetAttribValue(eAttribID, out bOK);

                default:
                    // Unrecognised input resets Dim and returns 0 with bOK false.
                    Dim.Clear();
                    return 0;
                    
                    
            }

        }


        /// <summary>
        /// Checks a 1-based intersection number against the range 1..iMax. The parsed value is
        /// returned even when it is out of range, so "3" with iMax 2 gives 3 with bOK false, and
        /// non-numeric text gives 0.
        /// </summary>
        public  int EvaluateIntersectNo(string sExpr, int iMax, out bool bOK)
        {
            bOK = false;
            int iNo = 0;

            if (int.TryParse(sExpr, out iNo) && iNo > 0 && iNo <= iMax)
                bOK = true;

            return iNo;
        }



        /// <summary>
        /// True when no list item carries the name, or when the match found is SelItem itself,
        /// which lets an item be renamed to its own name in a different case, such as "Width" to
        /// "width". FindItem stops at the first match, so only that one item is compared.
        /// </summary>
        public bool CheckNameUniquity(string sNewName, ListViewItem SelItem )
        {
            ListViewItem Item = FindItem(sNewName);

            if (Item == null || Item == SelItem)
                return true;

            return false;
        }

        /// <summary>
        /// Recomputes every element in two passes. The first pass resets each status and rebuilds
        /// the down lists; the second evaluates each element and rebuilds its up list. The whole
        /// reset finishes first, so no element still carries an Evaluated status from before when
        /// the second pass starts.
        /// </summary>
        public void RecalculateAll()
        {
            CBaseElement E;
            foreach (ListViewItem item in m_Params.Items)
            {
                E = (CBaseElement)item.Tag;

                E.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
                
                E.UpdateDownList(this);
            }
            foreach (ListViewItem item in m_Vars.Items)
            {
                E = (CBaseElement)item.Tag;

                E.m_eEvalStatus = EEvaluationStatus.NotEvaluated;
                
                E.UpdateDownList(this);
            }
            foreach (ListViewItem item in m_Objects.Items)
            {
                E = (CBaseElement)item.Tag;

                E.m_eEvalStatus = EEvaluationStatus.NotEvaluated;

                E.UpdateDownList(this);
            }
            foreach (ListViewItem item in m_Segments.Items)
            {
                E = (CBaseElement)item.Tag;

                E.m_eEvalStatus = EEvaluationStatus.NotEvaluated;

                E.UpdateDownList(this);
            }

            foreach (ListViewItem item in m_Params.Items)
            {
                E = (CBaseElement)item.Tag;

                E.TryEvaluate(this);
                E.UpdateUpList(this);
            }
            foreach (ListViewItem item in m_Vars.Items)
            {
                E = (CBaseElement)item.Tag;

                E.TryEvaluate(this);
                E.UpdateUpList(this);
            }
            foreach (ListViewItem item in m_Objects.Items)
            {
                E = (CBaseElement)item.Tag;

                E.TryEvaluate(this);
                E.UpdateUpList(this);
            }
            foreach (ListViewItem item in m_Segments.Items)
            {
                E = (CBaseElement)item.Tag;

                E.TryEvaluate(this);
                E.UpdateUpList(this);
            }

        }




        /// <summary>
        /// Typed lookups over a single view, matching m_sName without regard to case. Each cast
        /// assumes the view holds only that element type.
        /// </summary>
        public CParameter GetParameter(string sName)
        {
            CParameter Item;
            foreach (ListViewItem ELVItem in m_Params.Items)
            {
                Item = (CParameter)ELVItem.Tag;
                if (String.Compare(Item.m_sName, sName, true) == 0)
                    return Item;
                
            }
            return null;            
        }
        public CExpression GetVariable(string sName)
        {
            CExpression Item;
            foreach (ListViewItem ELVItem in m_Vars.Items)
            {
                Item = (CExpression)ELVItem.Tag;
                if (String.Compare(Item.m_sName, sName, true) == 0)
                    return Item;

            }
            return null;
        }
        public CGraphicObject GetObject(string sName)
        {
            CGraphicObject Item;
            foreach (ListViewItem ELVItem in m_Objects.Items)
            {
                Item = (CGraphicObject)ELVItem.Tag;
                if (String.Compare(Item.m_sName, sName, true) == 0)
                    return Item;
            }
            return null;
        }
        public CSegment GetSegment(string sName)
        {
            CSegment Item;

            for (int i = 0; i < m_Segments.Items.Count; i++)
            {
                Item = (CSegment)m_Segments.Items[i].Tag;
                if (String.Compare(Item.m_sName, sName, true) == 0)
                    return Item;
            }
            return null;

        }


        /// <summary>
        /// A segment on a circle reports its stored direction. Unnamed segments, segments whose
        /// base object is not found and segments on any other kind of object give Unknown.
        /// </summary>
        public EDirection GetSegmentDirection(CSegment Seg)
        {
            //clockwise or anticlockwise for a circle
            //otherwise unknown

            if (Seg.m_sName == "")
                return EDirection.Unknown;

            CGraphicObject BaseObject = GetObject(Seg.m_sBaseObject);
            if (BaseObject == null)
                return EDirection.Unknown;

            if (BaseObject.m_eType != EElemType.Circle)
                return EDirection.Unknown;

            return Seg.m_eDirection;
        }


        /// <summary>
        /// Builds a virtual segment from the end point of S1 to the start point of S2, evaluates it
        /// and records it in m_VirtSegs. Its name comes from the localized _NameVirtualSeg format
        /// filled with those four coordinates and becomes the text of the ordering item.
        /// </summary>
        private string  GenerateVirtualSegment(CSegment S1, CSegment S2)
        {
            CSegment Seg = new CSegment();
            Seg.m_eSegType = ESegmentType.Virtual;
            Seg.m_bFlame = false;
            Seg.m_dX1 = S1.m_dX2;
            Seg.m_dY1 = S1.m_dY2;
            Seg.m_dX2 = S2.m_dX1;
            Seg.m_dY2 = S2.m_dY1;
            Seg.TryEvaluate(this);

            m_VirtSegs.Add(Seg);
            Seg.m_sName = String.Format(MacEditConst.GetString("_NameVirtualSeg"), S1.m_dX2,S1.m_dY2, S2.m_dX1, S2.m_dY1);

            return Seg.m_sName;
        }

        /// <summary>
        /// Rebuilds m_VirtSegs and repairs the ordering view in a single pass. When an evaluated
        /// real segment is followed directly by another, a virtual segment is inserted between them
        /// if the end-to-start gap exceeds VirtualSegEps. An existing virtual item is removed when
        /// it is first or last, not between two real items, next to an unknown or unevaluated
        /// segment, or when the gap has fallen below the threshold; otherwise it is regenerated.
        /// Returns the number of inserted plus removed items.
        /// </summary>
        public int UpdateVirtualSegments()
        {
            m_VirtSegs.Clear();

            int i = 0;
            
            ListViewItem PrevLVItem;
            CSegment PrevItem;
            ListViewItem SegLVItem;
            CSegment SegItem;
            ListViewItem NextLVItem;
            CSegment NextItem;
            ListViewItem OLVItem;
            string sVSegName;
            int iRemoved = 0;

            // The count is read on every iteration because items are inserted and removed inside
            // the loop.
            while (i < m_SegOrder.Items.Count )
            {

                SegLVItem = m_SegOrder.Items[i];

                if (i + 1 < m_SegOrder.Items.Count)
                    NextLVItem = m_SegOrder.Items[i+1];
                else 
                    NextLVItem =  null;
                
                if ( Convert.ToInt32(SegLVItem.Tag ) == 1 )
                {

                    SegItem = GetSegment(SegLVItem.Text);

                    if (SegItem == null)
                    {
                        i ++; continue;
                    }

                    if (SegItem.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                    {
                        i ++; continue;
                    }

                    if ( NextLVItem == null)
                    {
                        i ++; continue;
                        
                    }

                    //real segment, check Next
                    if ( Convert.ToInt32(NextLVItem.Tag )!= 1 )
                    {
                        i++; continue;
                    }

                    
                    //two consecutive segments

                    NextItem = GetSegment(NextLVItem.Text);
                    if (NextItem == null)
                    {
                        i++; continue;
                    }

                    if (NextItem.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                    {
                        i++; continue;
                    }

                    // Example: A ends at (0,0) and B starts at (1,0). The gap of 1 exceeds 0.1, so
                    // the order A, B becomes A, V, B, and i jumps past V to B, which is then
                    // checked against its own successor.
                    if (System.Math.Sqrt( (NextItem.m_dX1 - SegItem.m_dX2) * (NextItem.m_dX1 - SegItem.m_dX2) + (NextItem.m_dY1 - SegItem.m_dY2) * (NextItem.m_dY1 - SegItem.m_dY2)) > VirtualSegEps)
                    {
                        sVSegName = GenerateVirtualSegment(SegItem, NextItem);

                        OLVItem = m_SegOrder.Items.Insert(i+1, sVSegName);
                        OLVItem.SubItems.Add("");
                        OLVItem.SubItems.Add("");
                        OLVItem.Tag = 0; //virtual segment

                        iRemoved++;
                        i+=2;
                    }
                    else
                    {
                        i++; continue;
                    }

                }
                else //virtual segment or dummy segment encountered
                {
                   
                    // Removals do not advance i, because the following item moves into position i.
                    if (i > 0)
                        PrevLVItem = m_SegOrder.Items[i-1];
                    else
                    {                        
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;
                    }
                    if (NextLVItem == null)
                    {
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;

                    }

                    if (Convert.ToInt32(PrevLVItem.Tag) != 1 || Convert.ToInt32(NextLVItem.Tag) != 1)
                    {
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;
                    }

                    PrevItem = GetSegment(PrevLVItem.Text);
                    NextItem = GetSegment(NextLVItem.Text);
                    if (PrevItem == null || NextItem == null)
                    {
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;
                    }

                    if (PrevItem.TryEvaluate(this) != EEvaluationStatus.Evaluated || NextItem.TryEvaluate(this) != EEvaluationStatus.Evaluated)
                    {
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;
                    }

                    //can we correct the virtual segment
                    if (System.Math.Sqrt((NextItem.m_dX1 - PrevItem.m_dX2) * (NextItem.m_dX1 - PrevItem.m_dX2) + (NextItem.m_dY1 - PrevItem.m_dY2) * (NextItem.m_dY1 - PrevItem.m_dY2)) < VirtualSegEps)
                    {
                        // The real segments now meet, so the bridge is dropped. At a gap of
                        // exactly VirtualSegEps an existing item is kept, while the real-segment
                        // branch would not insert one for that gap.
                        m_SegOrder.Items.RemoveAt(i);
                        iRemoved++;
                        continue;
                    }
                    //correct
                    sVSegName = GenerateVirtualSegment(PrevItem, NextItem);

                    // The existing item is renamed because the name encodes coordinates that may
                    // have changed; m_VirtSegs was cleared at the start, so GenerateVirtualSegment
                    // adds the segment back.
                    SegLVItem.Text = sVSegName;
                    i++; 
                }


            }

            return iRemoved;




        }
    }
}
