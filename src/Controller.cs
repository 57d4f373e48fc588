/*
 * Forwards every call to one Content instance made in the constructor. The calls list entries,
 * gather the files, directories and registry items of one entry, and remove chosen items with an
 * optional backup.
 */
using System.Collections;
using System.Collections.Generic;

public class Controller
{
    private readonly  Content m_Content;

    public Controller()
    {
       m_Content = new Content();
    }

    /// <summary>
    /// Returns the Content entry list as it comes, without copying or filtering it.
    /// </summary>
    public List<string> GetContent()
    {
        return m_Content.GetContentEntries();
    }

    //List<List<string>> - [Files, Directories, Registry][entry]
    public List<List<string>> GetContentEntry(string strEntry) 
    {
        List<string> arrPreselectFiles = m_Content.GetFilesFromEntry(strEntry); 
        List<string> arrPreselectRegistry = m_Content.GetRegistryFromEntry(strEntry);       
        List<string> arrDirectories = m_Content.GetDirectoriesFromEntry(strEntry);       

        // Registry items are fetched second but added last, so callers must index by the add
        // order.
        List<List<string>> arrRetVal = new List<List<string>>();
        arrRetVal.Add(arrPreselectFiles);
        arrRetVal.Add(arrDirectories);
        arrRetVal.Add(arrPreselectRegistry);

        return arrRetVal;
    }

    public ArrayList RemoveEntries(ArrayList pArrFiles, ArrayList pArrDirectories, ArrayList pArrRegistry, bool bBackup, string pstrDriver, string pstrMainFolder)
    {
        // Passes all arguments through unchanged and returns the result list from Content.
        return m_Content.RemoveEntries(pArrFiles, pArrDirectories, pArrRegistry, bBackup, pstrDriver, pstrMainFolder);
    }

    public virtual void Dispose()
    {
    }
}
