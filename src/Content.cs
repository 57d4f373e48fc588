/*
 * Builds the list of driver entries and, for one entry, the files, directories and registry items
 * it names, by reading the embedded Content.xml and then the optional external filter file held by
 * CustomFilters. Each lookup resolves folder aliases and %NAME% tokens into real paths and asks
 * FileManagement, DirectoryManagement or RegisterManagement which items exist. The embedded parser
 * is always read first and the external one second, and both write into one result list.
 * RemoveEntries then passes each chosen item to the same helpers, either deleting it or backing it
 * up first, and returns what could not be removed.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;


/// <summary>
/// Keeps one helper per kind of item for its whole life; the registry helper remembers a hive
/// between calls, so each registry lookup below selects its hive before reading.
/// </summary>
public class Content
{
    // Definition of local objects
    private readonly DirectoryManagement m_DirectoryManagement;
    private readonly FileManagement m_FileManagement;
    private readonly RegisterManagement m_RegisterManagement;
    /// <summary>
    /// Loads Filters.xml from the startup folder if it is there; the lookup methods read its
    /// m_XMLParser field directly, and that field is null when no file was found.
    /// </summary>
    private readonly CustomFilters m_CustomFilters;

    // Definition of XML parser
    private XMLParser m_XMLParser;

    public Content()
    {
        // Read content XML
        Assembly objAssembly = Assembly.GetExecutingAssembly();
        // The resource name must match the project's default namespace and folder; if no such
        // resource exists the call returns null, and that null goes to the parser as it is.
        Stream streamContentXML = objAssembly.GetManifestResourceStream("Driver_Sweeper.XML.Content.xml");
        m_XMLParser = new XMLParser(streamContentXML);

        // Init
        m_DirectoryManagement = new DirectoryManagement();
        m_FileManagement = new FileManagement();
        m_RegisterManagement = new RegisterManagement();
        m_CustomFilters = new CustomFilters();
    }

    /// <summary>
    /// Returns the top-level names under ROOT in the embedded XML, in their order, followed by each
    /// custom filter name not already among them; for example embedded [A, B] and custom [B, C]
    /// give [A, B, C].
    /// </summary>
    public List<string> GetContentEntries()
    {
        List<string> strArrContentEntries = m_XMLParser.GetNodeChildNames("ROOT");
        List<string> strArrExtraEntries = m_CustomFilters.GetContentEntries();

        // Merge .NET list
        List<string> strArrAllEntries = new List<string>();
        strArrAllEntries.AddRange(strArrContentEntries);
        
        // We only want to add new keys in the final list
        foreach (string strEntry in strArrExtraEntries)
        {
            // Each custom name is compared only with the embedded names, not with names added
            // earlier in this loop, so a name repeated inside the custom list is added more than
            // once.
            int intEntryCount = 0;
            foreach (string strContentEntry in strArrContentEntries)
            {
                if (strContentEntry == strEntry)
                    intEntryCount++;
            }
            if (intEntryCount == 0)
                strArrAllEntries.Add(strEntry);
        }
        return strArrAllEntries;
    }

    /// <summary>
    /// Replaces each %NAME% whose NAME is a key of the process environment with that variable's
    /// value, then the two folder tokens below. Matching is ordinal and case-sensitive, so a token
    /// must be spelled the way the variable's key is stored, and unknown tokens stay as they are.
    /// For example, with SystemRoot set to C:\Windows, %SystemRoot%\inf\x.inf becomes
    /// C:\Windows\inf\x.inf.
    /// </summary>
    public string ReplaceEnvironmentVariables(string pstrEntry)
    {
        // Go through all the environment variables
        IDictionary variables = Environment.GetEnvironmentVariables();

        // List through the environment variables and replace if available
        foreach (DictionaryEntry objEntry in variables)
        {
            // Replace if available
            if (pstrEntry.Contains("%" + objEntry.Key + "%"))
            {
                pstrEntry = pstrEntry.Replace("%" + objEntry.Key + "%", objEntry.Value.ToString());
            }
        }
        // Because some variables aren't part of the environment variables, we manually add them
        if (pstrEntry.Contains("%System32%"))
        {
            // These two tokens are handled after the loop, so an environment variable with either
            // name would already have replaced them.
            pstrEntry = pstrEntry.Replace("%System32%", Environment.SystemDirectory);
        }
        if (pstrEntry.Contains("%SysWOW64%"))
        {
            // Derived by replacing "System32" in the system directory in any casing, e.g.
            // C:\Windows\system32 becomes C:\Windows\SysWOW64.
            pstrEntry = pstrEntry.Replace("%SysWOW64%", Regex.Replace(Environment.SystemDirectory, "System32", "SysWOW64", RegexOptions.IgnoreCase));
        }
        return pstrEntry;
    }

    /// <summary>
    /// Backs up or deletes every item and returns an ArrayList of three List&lt;string&gt;, in this
    /// order: files, directories and registry items that failed, each in input order. With bBackup
    /// set, the backup root is pstrMainFolder + pstrDriver + a backslash, so pstrMainFolder must
    /// end with a separator. For example, C:\Backup\ and X give C:\Backup\X\Files\ for files, with
    /// Directories\ and Registry\ beside it. Every element of the three input lists must be a
    /// string, because the foreach loops cast each one.
    /// </summary>
    public ArrayList RemoveEntries(ArrayList pArrFiles, ArrayList pArrDirectories, ArrayList pArrRegistry, bool bBackup, string pstrDriver, string pstrMainFolder)
    {
        ArrayList arrNotDeleted = new ArrayList();
        List<string> arrNotDeletedFiles = new List<string>();
        List<string> arrNotDeletedDirectories = new List<string>();
        List<string> arrNotDeletedRegistry = new List<string>();
        
        if (bBackup)
        {
            // Create main directory
            string strBackupPath = pstrMainFolder + pstrDriver + "\\";
            {
                // backup files
                if (pArrFiles.Count > 0)
                {
                    // The subfolder is created only when there are items of this kind, so kinds
                    // with no items leave no folder.
                    string strBackUpPathFiles = strBackupPath + "Files\\";
                    if (!Directory.Exists(strBackUpPathFiles)) // Create directory if it doesn't exist
                    {
                        Directory.CreateDirectory(strBackUpPathFiles);
                    }
                    // Backup files by copying to this directory and removing original file
                    foreach (string strFile in pArrFiles)
                    {
                        // False covers a missing source file, a copy error and a failed delete; in
                        // all three cases the path is reported as not deleted.
                        bool bRes = m_FileManagement.BackupFile(strFile, strBackUpPathFiles);
                        // Handles pending window messages after each item so the window keeps
                        // responding during long runs; this also means UI event handlers can run
                        // partway through the loop.
                        Application.DoEvents();
                        if (!bRes)
                        {
                            arrNotDeletedFiles.Add(strFile);
                        }
                    }
                }

                // Backup directories
                if (pArrDirectories.Count > 0)
                {
                    string strBackUpPathDirectories = strBackupPath + "Directories\\";
                    if (!Directory.Exists(strBackUpPathDirectories)) // Create directory if it doesn't exist
                    {
                        Directory.CreateDirectory(strBackUpPathDirectories);
                    }
                    // Backup directories by copying to this directory and removing original directory
                    foreach (string strDirectory in pArrDirectories)
                    {
                        bool bRes = m_DirectoryManagement.BackupDirectory(strDirectory, strBackUpPathDirectories);
                        Application.DoEvents();
                        if (!bRes)
                        {
                            arrNotDeletedDirectories.Add(strDirectory);
                        }
                    }
                }

                // Backup registry
                if (pArrRegistry.Count > 0)
                {
                    string strBackUpPathRegistry = strBackupPath + "Registry\\";
                    if (!Directory.Exists(strBackUpPathRegistry)) // Create directory if it doesn't exist
                    {
                        Directory.CreateDirectory(strBackUpPathRegistry);
                    }
                    // Backup registry by serializing the registry and removing original registry
                    foreach (string strRegistry in pArrRegistry)
                    {
                        // Writes the key or value to a .dsr file in this folder and then removes
                        // it from the registry; the result is the result of that removal.
                        bool bRes = m_RegisterManagement.BackupRegistry(strRegistry, strBackUpPathRegistry);
                        Application.DoEvents();
                        if (!bRes)
                        {
                            arrNotDeletedRegistry.Add(strRegistry);
                        }
                    }
                }
            }
        }
        else
        {
            // Remove files
            if (pArrFiles.Count > 0)
            {
                foreach (string strFile in pArrFiles)
                {
                    // RemoveFile also returns false for a file that does not exist, so missing
                    // files appear in the not-deleted list.
                    bool bRes = m_FileManagement.RemoveFile(strFile);
                    Application.DoEvents();
                    if (!bRes)
                    {
                        arrNotDeletedFiles.Add(strFile);
                    }
                }
            }

            // Remove directories
            if (pArrDirectories.Count > 0)
            {
                foreach (string strDirectory in pArrDirectories)
                {
                    bool bRes = m_DirectoryManagement.RemoveDirectory(strDirectory);
                    Application.DoEvents();
                    if (!bRes)
                    {
                        arrNotDeletedDirectories.Add(strDirectory);
                    }
                }
            }

            // Remove registry
            if (pArrRegistry.Count > 0)
            {
                foreach (string strRegistry in pArrRegistry)
                {
                    // A name ending in a backslash removes a whole key tree; any other name is
                    // treated as hive, key path and value name.
                    bool bRes = m_RegisterManagement.RemoveRegistry(strRegistry);
                    Application.DoEvents();
                    if (!bRes)
                    {
                        arrNotDeletedRegistry.Add(strRegistry);
                    }
                }
            }
        }
        // Callers read the result by position, so these three adds must stay in this order: 0
        // files, 1 directories, 2 registry.
        arrNotDeleted.Add(arrNotDeletedFiles);
        arrNotDeleted.Add(arrNotDeletedDirectories);
        arrNotDeleted.Add(arrNotDeletedRegistry);
        return arrNotDeleted;
    }

    /// <summary>
    /// Under ROOT/&lt;entry&gt;/FILES, child elements are folder aliases that hold FILE patterns,
    /// and FILE nodes directly under FILES hold full paths. Both parsers write into the same list,
    /// so a file found by both is listed once, at the place it was first found.
    /// </summary>
    public List<string> GetFilesFromEntry(string pstrEntry)
    {
        // Create search path
        string strPath = "ROOT/" + pstrEntry + "/FILES";

        // List to return
        List<string> arrRetList = new List<string>();

        // Search in inner XML first
        if (m_XMLParser != null)
        {
            List<string> arrPaths = m_XMLParser.GetNodeChildNames(strPath);
            // The child-name list passed in must come from the same parser and path that
            // GetFilesFromXML then reads values from.
            GetFilesFromXML(ref m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Search in external XML second
        if (m_CustomFilters.m_XMLParser != null)
        {
            // Create search path
            List<string> arrPaths = m_CustomFilters.m_XMLParser.GetNodeChildNames(strPath);
            // Begin search
            GetFilesFromXML(ref m_CustomFilters.m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Send back all files
        return arrRetList;
    }

    /// <summary>
    /// Works in two passes. First, each alias in arrPaths is mapped to a folder, and that alias's
    /// FILE values are used as search patterns inside it. Second, FILE values directly under
    /// strPath are taken as full paths, their %NAME% tokens are resolved, and each is split into a
    /// folder and a pattern. A match is appended to arrTotal only if that exact string is not
    /// already there.
    /// </summary>
    public void GetFilesFromXML(ref XMLParser pXMLParser, ref List<string> arrPaths, ref List<string> arrTotal, string strPath)
    {
        // An unknown alias gets the empty folder, which finds nothing.
        string strFolder = "";

        foreach (string strPathAlias in arrPaths)
        {
            switch (strPathAlias)
            {
                // Directory shortcuts
                case "SYSTEM32":
                    strFolder = Environment.SystemDirectory;
                    break;
                case "DLLCACHE":
                    // The folders come from SystemDirectory or windir; for example, with
                    // SystemDirectory C:\Windows\system32, DRIVERS becomes
                    // C:\Windows\system32\drivers.
                    strFolder = Environment.SystemDirectory + "\\dllcache";
                    break;
                case "DRIVERS":
                    strFolder = Environment.SystemDirectory + "\\drivers";
                    break;
                case "PREFETCH":
                    strFolder = Environment.GetEnvironmentVariable("windir") + "\\prefetch";
                    break;
                case "WINDOWS":
                    strFolder = Environment.GetEnvironmentVariable("windir");
                    break;
                case "PROGRAMFILES":
                    strFolder = Environment.GetEnvironmentVariable("ProgramFiles");
                    break;
                case "SYSWOW64":
                    // Here SysWOW64 is built from windir and not from SystemDirectory as in
                    // ReplaceEnvironmentVariables, so it always ends in \SysWOW64.
                    strFolder = Environment.GetEnvironmentVariable("windir") + "\\SysWOW64";
                    break;
                default:
                    strFolder = "";
                    break;
            }
            // Get all files inside this folder
            List<string> arrFileValues = pXMLParser.GetNodeValues(strPath + "/" + strPathAlias + "/FILE");
            // Parse those files and get them
            arrFileValues = m_FileManagement.FindFiles(strFolder, arrFileValues);
            // List them in total list
            foreach (string strFile in arrFileValues)
            {
                // This linear search keeps results in the order first found; the comparison is an
                // exact, case-sensitive string match.
                if (arrTotal.IndexOf(strFile) == -1)
                {
                    arrTotal.Add(strFile);
                }
            }
        }
        // Process the single files now
        List<string> arrPathsFiles = pXMLParser.GetNodeValues(strPath + "/FILE");
        // Each value is a path such as %windir%\system32\x*.dll; only its last segment is used as
        // the GetFiles search pattern.
        foreach (string strFileOld in arrPathsFiles)
        {
            // Replace environment variables
            string strFile = ReplaceEnvironmentVariables(strFileOld);

            // Find directory
            string strFileFolder = Path.GetDirectoryName(strFile);

            // Get vars
            string strFileName = Path.GetFileName(strFile);
            // For a root path such as C:\, GetDirectoryName returns null, and FindFiles then finds
            // nothing because Directory.Exists(null) is false.
            List<string> arrSearchList = m_FileManagement.FindFiles(strFileFolder, new List<string> {strFileName});

            // List them in total list
            foreach (string strFoundFile in arrSearchList)
            {
                if (arrTotal.IndexOf(strFoundFile) == -1)
                {
                    arrTotal.Add(strFoundFile);
                }
            }
        }
    }

    /// <summary>
    /// Reads ROOT/&lt;entry&gt;/DIRECTORIES from the embedded parser and then from the custom one,
    /// and collects the existing folders into one list with no repeats.
    /// </summary>
    public List<string> GetDirectoriesFromEntry(string pstrEntry)
    {
        // Create search path
        string strPath = "ROOT/" + pstrEntry + "/DIRECTORIES";

        List<string> arrPaths = new List<string>();
        List<string> arrRetList = new List<string>();

        // Search in inner XML first
        if (m_XMLParser != null)
        {
            GetDirectoriesFromXML(ref m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Search in external XML second
        if (m_CustomFilters.m_XMLParser != null)
        {
            GetDirectoriesFromXML(ref m_CustomFilters.m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Send back all directories
        return arrRetList;
    }

    /// <summary>
    /// Folders come from two sources. DIRECTORY values are paths whose %NAME% tokens are resolved
    /// before the existence check. RVAL values are registry value paths whose string data is itself
    /// a folder path; for example, HKEY_LOCAL_MACHINE\SOFTWARE\X\InstallDir yields the folder
    /// stored in InstallDir. Both sources go through FindDirectories, and a folder is appended only
    /// if it is not already listed.
    /// </summary>
    public void GetDirectoriesFromXML(ref XMLParser pXMLParser, ref List<string> arrPaths, ref List<string> arrTotal, string strPath)
    {
        // Go through normal directory list
        List<string> arrFileValues = pXMLParser.GetNodeValues(strPath + "/DIRECTORY");
        for (int i = 0; i < arrFileValues.Count; i++)
        {
            arrFileValues[i] = ReplaceEnvironmentVariables(arrFileValues[i]);
        }
        List<string> arrDirValues = m_DirectoryManagement.FindDirectories(arrFileValues);

        // List them in total list
        foreach (string strDir in arrDirValues)
        {
            if (arrTotal.IndexOf(strDir) == -1)
            {
                arrTotal.Add(strDir);
            }
        }

        // Merge the registry values with the directory list
        arrFileValues = pXMLParser.GetNodeValues(strPath + "/RVAL");
        // The first result list is cleared only after its items were copied to arrTotal, so it can
        // be reused for the RVAL results.
        arrDirValues.Clear();
        foreach (string strDir in arrFileValues)
        {
            // Every RVAL must contain a backslash. The text before the first one is the hive name,
            // and the rest goes to GetRegistryEntry, which splits it again at the last backslash
            // into key path and value name.
            int index = strDir.IndexOf("\\");
            string rval_base = strDir.Substring(0, index);
            string rval_regsubstring = strDir.Substring(index+1,strDir.Length-index-1);
            // SetRootKey has to come first, because GetRegistryEntry opens its path relative to
            // the hive recorded here.
            m_RegisterManagement.SetRootKey(rval_base);
            // A missing value on a key that opens gives null, and a key that cannot be opened
            // gives an empty string; both are passed on to FindDirectories unchanged.
            string rval_regstring = m_RegisterManagement.GetRegistryEntry(rval_regsubstring);
            arrDirValues.Add(rval_regstring);
        }
        arrDirValues = m_DirectoryManagement.FindDirectories(arrDirValues);

        // List them in total list
        foreach (string strDir in arrDirValues)
        {
            if (arrTotal.IndexOf(strDir) == -1)
            {
                arrTotal.Add(strDir);
            }
        }
    }

    /// <summary>
    /// Under ROOT/&lt;entry&gt;/REGISTRY, child elements are hive names such as HKEY_LOCAL_MACHINE,
    /// and each one holds KEY nodes. Results from the embedded parser come first, then those from
    /// the custom one. No repeat check is made for registry items, so an item named in both XMLs is
    /// listed twice.
    /// </summary>
    public List<string> GetRegistryFromEntry(string pstrEntry)
    {
        // Create search path
        string strPath = "ROOT/" + pstrEntry + "/REGISTRY";

        // List to return
        List<string> arrRetList = new List<string>();

        // Search in inner XML first
        if (m_XMLParser != null)
        {
            List<string> arrPaths = m_XMLParser.GetNodeChildNames(strPath);
            GetRegistryFromXML(ref m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Search in external XML second
        if (m_CustomFilters.m_XMLParser != null)
        {
            // Create search path
            List<string> arrPaths = m_CustomFilters.m_XMLParser.GetNodeChildNames(strPath);
            // Begin search
            GetRegistryFromXML(ref m_CustomFilters.m_XMLParser, ref arrPaths, ref arrRetList, strPath);
        }

        // Send back all registry entries
        return arrRetList;
    }

    /// <summary>
    /// For each hive child, this selects that hive and reads each KEY node as a list of string
    /// pairs. The second string of the first pair is the subkey to search. Every later pair is a
    /// token name and its text, which say what to look for under that subkey.
    /// </summary>
    public void GetRegistryFromXML(ref XMLParser pXMLParser, ref List<string> arrPaths, ref List<string> arrTotal, string strPath)
    {
        foreach (string strRootKey in arrPaths)
        {
            // Set the root key
            m_RegisterManagement.SetRootKey(strRootKey);

            // Get the different tokens inside
            List<List<string[]>> arrKeys = pXMLParser.GetNodeContent(strPath + "/" + strRootKey + "/KEY");
            foreach (List<string[]> curKeyList in arrKeys)
            {
                string[] items = curKeyList[0];
                string strSubKey = items[1];
                
                // Parse all the different tokens
                List<string> arrNames = new List<string>();
                List<string> arrValues = new List<string>();
                List<string> arrNamesUsingValues = new List<string>();
                List<string> arrNamesInRoot = new List<string>();

                for (int i = 1; i < curKeyList.Count; i++)
                {
                    string[] itemsToken = curKeyList[i];
                    string strToken = itemsToken[0];
                    string strValue = itemsToken[1];

                    switch (strToken)
                    {
                        // KVAL names a child subkey to match exactly, VAL names a value, and CKEY
                        // gives a text that matches any child subkey whose name occurs inside it,
                        // ignoring case.
                        case "KVAL":
                            arrNames.Add(strValue);
                            break;
                        case "VAL":
                            arrValues.Add(strValue);
                            break;
                        // Both tokens feed one list, so their order in the XML matters:
                        // FindRegistryKeysUsingValues reads even positions as value names and
                        // pairs each with the next odd position as its data. For example, SIAKVALE
                        // DriverDesc followed by SIAKVALV X Card pairs DriverDesc with X Card.
                        case "SIAKVALE":
                            arrNamesUsingValues.Add(strValue);
                            break;
                        case "SIAKVALV":
                            arrNamesUsingValues.Add(strValue);
                            break;
                        case "CKEY":
                            arrNamesInRoot.Add(strValue);
                            break;
                    }
                }

                // Create temp lists
                List<string> arrNamesTotal = new List<string>();
                List<string> arrValuesTotal = new List<string>();
                List<string> arrNamesUsingValuesTotal = new List<string>();
                List<string> arrNamesInRootTotal = new List<string>();

                // Get the different keys
                if (arrNames.Count > 0)
                {
                    // Each Find call reopens strSubKey from the hive recorded for this root key,
                    // so these four calls do not depend on each other's order.
                    arrNamesTotal = m_RegisterManagement.FindRegistryKeys(strSubKey, arrNames);
                }

                // Get the different values
                if (arrValues.Count > 0)
                {
                    arrValuesTotal = m_RegisterManagement.FindRegistryValues(strSubKey, arrValues);
                }

                // Get the different keys using values
                if (arrNamesUsingValues.Count > 0)
                {
                    arrNamesUsingValuesTotal = m_RegisterManagement.FindRegistryKeysUsingValues(strSubKey, arrNamesUsingValues);
                }

                // Get the different keys inside of the root
                if (arrNamesInRoot.Count > 0)
                {
                    arrNamesInRootTotal = m_RegisterManagement.FindRegistryKeysInKeys(strSubKey, arrNamesInRoot);
                }

                // Add all registry keys to list to return
                foreach (string strNames in arrNamesTotal)
                {
                    // Results are appended without a repeat check, in this order: exact keys,
                    // values, keys found by value, keys found by name part.
                    arrTotal.Add(strNames);
                }
                foreach (string strValues in arrValuesTotal)
                {
                    arrTotal.Add(strValues);
                }
                foreach (string strNamesUsingValues in arrNamesUsingValuesTotal)
                {
                    arrTotal.Add(strNamesUsingValues);
                }
                foreach (string strNamesInRoot in arrNamesInRootTotal)
                {
                    arrTotal.Add(strNamesInRoot);
                }
            }
        }
    }

    public virtual void Dispose()
    {
    }
}
