/*
 * Loads an optional Filters.xml from the application's startup folder once, when the object is
 * built, and exposes its parser and its top-level ROOT names; with no file, the parser stays null
 * and the name list is empty.
 */
using System.Collections.Generic;
using System.IO;

public class CustomFilters
{
    public XMLParser m_XMLParser;
    private readonly bool blnXMLAvailable;

    public CustomFilters()
    {
        blnXMLAvailable = LoadXML();
    }

    private bool LoadXML()
    {
        string strAppPath = System.Windows.Forms.Application.StartupPath;
        string strReadFilePath = strAppPath + "\\Filters.xml";
        if (File.Exists(strReadFilePath))
        {
            m_XMLParser = new XMLParser(strReadFilePath);
            return true;
        }
        return false;
    }

    public List<string> GetContentEntries()
    {
        if (blnXMLAvailable)
        {
            return m_XMLParser.GetNodeChildNames("ROOT");
        }
        return new List<string>();
    }

    public virtual void Dispose()
    {
    }
}
