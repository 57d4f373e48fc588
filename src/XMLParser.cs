/*
 * Loads an XML document from a file path or a stream and answers XPath queries through one
 * navigator kept for the object's lifetime. Each query selects nodes with an XPath expression and
 * then reads their child or descendant elements: name and value pairs, all values, the first
 * non-empty value, or child names. External resolution is turned off by setting XmlResolver to
 * null before loading. If loading fails, the navigator covers the empty document, so queries find
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;

    /// <summary>
    /// This class handles all details of reading and writing XML files.
    /// </summary>
    public class XMLParser
    {
        //Local members
        //=============
        private readonly XPathNavigator objXPathNavigator;

        //Constructor
        //===========
        public XMLParser(string pStrFileName)
        {
            // A missing file is created empty. Loading an empty file throws, and the catch below
            // turns that into an empty document.
            if (!File.Exists(pStrFileName))
                File.Create(pStrFileName).Close();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            
            try
            {

                xmlDoc.Load(pStrFileName);
                objXPathNavigator = xmlDoc.CreateNavigator();
            }
            catch (Exception E)
            {

                objXPathNavigator = xmlDoc.CreateNavigator();

            }
        }

        //Constructor
        //===========
        public XMLParser(System.IO.Stream pStreamName)
        {
      

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            try
            {

                xmlDoc.Load(pStreamName);
                objXPathNavigator = xmlDoc.CreateNavigator();
            }
            catch (Exception E)
            {

                objXPathNavigator = xmlDoc.CreateNavigator();

            }
        }

    
        //Returns the XML file content for the selected node (e.g. GetNodeContent("Components/Component")) as list of name/value pairs per list entry.
        public List<List<String[]>> GetNodeContent(string pStrIterator) 
        {
            // Builds one inner list per matched node. Each item is {name, value}, where the value
            // joins the text of that child and all its descendants. For example,
            // <C><N>A</N><P>x</P></C> gives [[N, A], [P, x]].
            List<List<String[]>> arrRetVal = new List<List<string[]>>();
            XPathNodeIterator iterNode = objXPathNavigator.Select(pStrIterator);
            while (iterNode.MoveNext())
            {
                XPathNodeIterator iterNodeContent = iterNode.Current.SelectChildren(XPathNodeType.Element);

                List<String[]> arrEntry = new List<String[]>();
                while (iterNodeContent.MoveNext())
                {
                    String[] arrEntryContent = {iterNodeContent.Current.Name, iterNodeContent.Current.Value};
                    arrEntry.Add(arrEntryContent);
                }
                arrRetVal.Add(arrEntry);
            }

            return arrRetVal;
        }

        //Return all node values matching the iterator pStrIterator
        public List<string> GetNodeValues(String pStrIterator)
        {
            List<string> arrObjRetVal = new List<string>();
            XPathNodeIterator iterNode = objXPathNavigator.Select(pStrIterator);
            while (iterNode.MoveNext())
            {
                // With matchSelf true, the matched node comes first with its joined text, followed
                // by each descendant element. For example, <a><b>x</b></a> yields "x" and then "x"
                // again.
                XPathNodeIterator iterNodeContent = iterNode.Current.SelectDescendants(XPathNodeType.Element, true);

                while (iterNodeContent.MoveNext())
                {
                    arrObjRetVal.Add(iterNodeContent.Current.Value);
                }
            }

            return arrObjRetVal;
        }


        //Return the first non-empty node value matching the iterator pStrIterator
        public string GetFirstNodeValue(String pStrIterator)
        {
            string strObjRetVal = "";
            XPathNodeIterator iterNode = objXPathNavigator.Select(pStrIterator);
            // Both loops stop at the first non-empty value, skipping empty elements, and "" is
            // returned if none has text. Because the matched node comes first, its whole joined
            // text is usually what is returned.
            while (iterNode.MoveNext() && strObjRetVal.Length == 0)
            {
                XPathNodeIterator iterNodeContent = iterNode.Current.SelectDescendants(XPathNodeType.Element, true);

                while (iterNodeContent.MoveNext() && strObjRetVal.Length == 0)
                {
                    strObjRetVal = iterNodeContent.Current.Value;
                }
            }

            return strObjRetVal;
        }

        //Returns the child names of a node
        public List<string> GetNodeChildNames(String pStrIterator)
        {
            List<string> arrObjRetVal = new List<string>();
            XPathNodeIterator iterNode = objXPathNavigator.Select(pStrIterator);            
            while (iterNode.MoveNext())
            {
                // Lists direct element children only, one name per child, keeping duplicates,
                // across all matched nodes in document order.
                XPathNodeIterator iterNodeChildren = iterNode.Current.SelectChildren(XPathNodeType.Element);

                while (iterNodeChildren.MoveNext())
                {
                    arrObjRetVal.Add(iterNodeChildren.Current.Name);
                }

            }
            return arrObjRetVal;
        }

        public virtual void Dispose()
        {
        }
    }
