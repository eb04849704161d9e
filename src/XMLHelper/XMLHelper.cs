using System;
using System.Xml;

namespace XMLHelper
{
    public class CXMLHelper
    {
        /// <summary>
        /// Gets specified node value as a string. In case the node does not exist sets bMissing to true 
        /// and returns specified default value.
        /// </summary>
        public static string GetXMLNodeAsString(XmlNode ParentNode, 
                                                string sNode, 
                                                string sDefVal, 
                                                out bool bMissing)
        {
            // sNode is an XPath expression; only the first matching node is read, and InnerText
            // joins all descendant text.
            XmlNode Node = ParentNode.SelectSingleNode(sNode);

            if (Node != null)
            {
                bMissing = false;
                return Node.InnerText;
            }
            else
            {
                bMissing = true;
                return sDefVal;
            }                

        }

        /// <summary>
        /// Gets specified node value as Int32. In case the node does not exist sets bMissing and returns specified default value.
        /// In case of invalid format sets bInvalidFormat to true and returns the default value.
        /// </summary>
        public static Int32 GetXMLNodeAsInt(XmlNode ParentNode, string sNode, int iDefVal, out bool bMissing, out bool bInvalidFormat)
        {
            string sValue;
            int iRetVal = iDefVal;            
            // This text only serves as the string helper's default; a missing node skips parsing,
            // so it is never converted back.
            string sDefVal = System.Convert.ToString(iDefVal);

            sValue = GetXMLNodeAsString(ParentNode, sNode, sDefVal, out bMissing);
            bInvalidFormat = false;

            if (!bMissing)
            {
                try
                {
                    // Convert.ToInt32 throws on bad text and on values outside Int32 range; both
                    // end as bInvalidFormat with iDefVal, e.g. 3000000000 gives iDefVal.
                    iRetVal = System.Convert.ToInt32(sValue);
                }
                catch (Exception)
                {                    
                    bInvalidFormat = true;
                    iRetVal = iDefVal;
                }
            }

            return iRetVal;
        }

        public static double GetXMLNodeAsDouble(
            XmlNode ParentNode, 
            string sNode, 
            double dDefVal, 
            out bool bMissing, 
            out bool bInvalidFormat)
        {
            string sValue;
            double dRetVal = dDefVal;
            string sDefVal = System.Convert.ToString(dDefVal);

            sValue = GetXMLNodeAsString(ParentNode, sNode, sDefVal, out bMissing);
            bInvalidFormat = false;

            if (!bMissing)
            {
                try
                {
                    dRetVal = System.Convert.ToDouble(sValue);
                }
                catch (Exception)
                {
                    bInvalidFormat = true;
                    dRetVal = dDefVal;
                }
            }

            return dRetVal;
        }

        /// <summary>
        /// Gets specified node attribute value as a string. In case the node does not exist 
        /// sets bMissing to true and returns specified default value.
        /// </summary>
        public static string GetXMLAttribAsString(XmlNode Node, 
                                                   string sAttrib, 
                                                   string sDefVal, 
                                                   out bool bMissing)
        {
            XmlAttribute Attrib;

            Attrib = Node.Attributes[sAttrib];

            if (Attrib != null)
            {
                bMissing = false;
                return Attrib.Value;
            }
            else
            {
                bMissing = true;
                return sDefVal;
            }
        }

        /// <summary>
        /// Gets specified node attribute value as bool. Accepted values are yes / no.
        /// In case the node does not exist sets bMissing and returns specified default value.
        /// In case of invalid format sets bInvalidFormat to true and returns the default value.
        /// </summary>
        public static bool GetXMLAttribAsBool(XmlNode Node,
            string sAttrib,
            bool bDefVal,
            out bool bMissing,
            out bool bInvalidFormat)
        {
            string sValue;
            bool bRetVal = bDefVal;
            string sDefVal = (bDefVal) ? "yes" : "no";

            sValue = GetXMLAttribAsString(Node, sAttrib, sDefVal, out bMissing);

            if (!bMissing)
            {
                bool bKnownFormat = false;
                // ToLower makes the match case-insensitive, so YES and No are accepted; any other
                // text flags bInvalidFormat and keeps bDefVal.
                if (sValue.ToLower().CompareTo("yes") == 0)
                {
                    bKnownFormat = true;
                    bRetVal = true;
                }
                if (sValue.ToLower().CompareTo("no") == 0)
                {
                    bKnownFormat = true;
                    bRetVal = false;
                }

                //sets true if the format is invalid
                bInvalidFormat = !bKnownFormat;
            }
            else
            {
                bInvalidFormat = false;
            }
            return bRetVal;
        }


        /// <summary>
        /// Adds a child node to the specified parent node and document
        /// </summary>
        public static XmlNode CreateChildNode(XmlDocument XMLDoc, XmlNode Parent, XmlNodeType eNodeType, string sNodeName)
        {
            XmlNode ChildNode;
            // A null namespace URI creates the node without a namespace.
            ChildNode = XMLDoc.CreateNode(eNodeType, sNodeName, null);
            Parent.AppendChild(ChildNode);
            return ChildNode;
        }


        /// <summary>
        /// Creates a child node and sets its value. 
        /// </summary>
        public static XmlNode CreateAndSetChildNode(XmlDocument XMLDoc, XmlNode Parent, string sNodeName, string sValue)
        {
            // An empty value creates no element at all and returns null, so callers must handle a
            // null result.
            if (sValue == "")
            {
                return null;
            }

            XmlNode ChildNode;
            ChildNode = CreateChildNode(XMLDoc, Parent, XmlNodeType.Element, sNodeName);
            ChildNode.InnerText = sValue;

            return ChildNode;
        }

        /// <summary>
        /// If the specified node does not exist, creates the node. The node is returned in any case.
        /// </summary>
        public static XmlNode ForcedGetNode(XmlDocument XMLDoc, XmlNode Parent, XmlNodeType eNodeType, string sNodeName)
        {
            // sNodeName is used both as an XPath query and as the new node's name, so it must be a
            // plain name for both uses to agree.
            XmlNode Node = Parent.SelectSingleNode(sNodeName);
            if (Node != null)
            {
                return Node;
            }

            return CreateChildNode(XMLDoc, Parent, eNodeType, sNodeName);
        }


        public static void SetXMLAttribute(XmlDocument XMLDoc, XmlNode Node, string sAttribName, string sValue)
        {
            XmlNode Attrib;
            Attrib = Node.Attributes.GetNamedItem(sAttribName);

            //if does not exist, create the attribute
            if (Attrib == null)
            {
                XmlAttribute Attr = XMLDoc.CreateAttribute(sAttribName);
                // Append returns the attribute added to the node, so the value set below lands on
                // that node.
                Attrib = Node.Attributes.Append(Attr);               
            }

            Attrib.Value = sValue;
        }

        public static void DeleteAllChildNodes(XmlNode Node)
        {
            while (Node.ChildNodes.Count > 0)
            {
                // ChildNodes is a live list, so removing index 0 each pass shifts the rest down; a
                // forward index loop would skip every second node.
                Node.RemoveChild(Node.ChildNodes[0]);
            }
        }
    }
}
