/*
 * Keeps one current registry key that its methods open, read, change and close in turn, addressed
 * by a hive name plus a subkey path. SetRootKey records the hive, and SetSubKey always reopens
 * from that recorded hive, so every lookup depends on the most recent SetRootKey call. Items are
 * named hive\path\ for a whole key, with a trailing backslash, or hive\path\valuename for a single
 * value, and both the removal and the backup code parse these strings. A backup serializes the key
 * tree or the single value with BinaryFormatter into a .dsr file plus a .dsb note that holds the
 * original name, and RestoreRegistry reads such a file back through a binder that accepts only the
 * types the file is built from.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using Microsoft.Win32;//import this namespace to use the win registry class

public class RegisterManagement
{
    /// <summary>
    /// Null after SetSubKey could not open its path; the Find, Save and value-removal methods check
    /// for this before they use the key.
    /// </summary>
    private RegistryKey m_CurrentKey;
    
    public virtual void Dispose()
    {
        Close();
    }

    /// <summary>
    /// The name must be spelled exactly like one of the HKEY_ constants below, because the switch
    /// compares strings case-sensitively.
    /// </summary>
    public void SetRootKey(string pstrRootKey)
    {
        // The key opened before is closed, as every call replaces it
        Close();
        switch (pstrRootKey)
        {
            case "HKEY_CLASSES_ROOT":
                m_CurrentKey = Registry.ClassesRoot;
                break;
            case "HKEY_CURRENT_CONFIG":
                m_CurrentKey = Registry.CurrentConfig;
                break;
            case "HKEY_CURRENT_USER":
                m_CurrentKey = Registry.CurrentUser;
                break;
            case "HKEY_DYN_DATA":
                m_CurrentKey = Registry.DynData;
                break;
            case "HKEY_LOCAL_MACHINE":
                m_CurrentKey = Registry.LocalMachine;
                break;
            case "HKEY_PERFORMANCE_DATA":
                m_CurrentKey = Registry.PerformanceData;
                break;
            case "HKEY_USERS":
                m_CurrentKey = Registry.Users;
                break;
        }
        // The hive name is remembered so SetSubKey can reopen from the hive each time; an unknown
        // name keeps the previous, closed key object but still records the new name.
        m_strRootKey = pstrRootKey;
    }

    private string m_strRootKey;
    /// <summary>
    /// Opens pstrSubKey with write access, relative to the recorded hive, and replaces any key
    /// opened before. A path that does not exist leaves the key null through OpenSubKey's null
    /// result, and a denied write access leaves it null through the catch, so even read-only
    /// lookups find nothing under keys the user cannot write.
    /// </summary>
    public void SetSubKey(string pstrSubKey)
    {
        SetRootKey(m_strRootKey);
        try
        {
            m_CurrentKey = m_CurrentKey.OpenSubKey(pstrSubKey, true);
        }
        catch (Exception)
        {
            m_CurrentKey = null;
        }
    }

    /// <summary>
    /// Writes a string value on the current key; SetSubKey must already have opened that key.
    /// </summary>
    public void AddValue(string pstrName, string pstrValue)
    {
        m_CurrentKey.SetValue(pstrName, pstrValue);
    }

    /// <summary>
    /// Expects the two-element ArrayList that SaveRegistryKey or SaveRegistryValue writes: keys at
    /// index 0 and values at index 1. Keys are created before values so that each value has a key
    /// to go under. CreateSubKey keeps existing keys and values, so a restore only adds or
    /// overwrites the saved items.
    /// </summary>
    public void RestoreRegistry(string pstrRestoreFile)
    {
        // Get restore info
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        // Any type not on RestoreBinder's list makes Deserialize throw a SerializationException,
        // so a file with other types is not read.
        binaryFormatter.Binder = new RestoreBinder();
        ArrayList arrRestoreInfo;
        using (StreamReader streamReader = new StreamReader(pstrRestoreFile))
        {
            arrRestoreInfo = (ArrayList)binaryFormatter.Deserialize(streamReader.BaseStream);
        }
        List<structEntryKey> arrKeys = (List<structEntryKey>)arrRestoreInfo[0];
        List<structEntryValue> arrValues = (List<structEntryValue>)arrRestoreInfo[1];

        // Create keys
        foreach (structEntryKey curKey in arrKeys)
        {
            SetRootKey(curKey.strRootKey);
            m_CurrentKey.CreateSubKey(curKey.strTotalPath).Close();
        }

        // Create values
        foreach (structEntryValue curValue in arrValues)
        {
            SetRootKey(curValue.strRootKey);
            // CreateSubKey makes sure the path exists before SetSubKey reopens it with write
            // access, because SetSubKey alone would leave the key null for a missing path.
            m_CurrentKey.CreateSubKey(curValue.strTotalPath).Close();
            SetSubKey(curValue.strTotalPath);
            // The saved kind is passed back, so, for example, an ExpandString value keeps both its
            // kind and its unexpanded %NAME% text.
            m_CurrentKey.SetValue(curValue.strValueName, curValue.objValue, curValue.registryValueKind);
        }
    }

    private void CreateBackupHelperFile(string pstrBackupRegName, string strOriginalRegName)
    {
        TextWriter twIO = new StreamWriter(pstrBackupRegName + ".dsb");
        twIO.WriteLine(strOriginalRegName);
        twIO.Close();
    }

    /// <summary>
    /// Splits at the first backslash into hive and path; for example, HKEY_CURRENT_USER\Software\X\
    /// gives the path Software\X\, and the whole tree under it is deleted. Any exception, such as a
    /// missing key or denied access, gives false.
    /// </summary>
    private bool RemoveRegistryKey(string pstrRegName)
    {
        // Break up name
        string strRootKey = pstrRegName.Substring(0, pstrRegName.IndexOf("\\"));
        string strSubKeyName = pstrRegName.Substring(pstrRegName.IndexOf("\\") + 1,
                             pstrRegName.Length - 1 - pstrRegName.IndexOf("\\"));

        SetRootKey(strRootKey);

        bool bRes = true;
        try
        {
            m_CurrentKey.DeleteSubKeyTree(strSubKeyName);
        }
        catch (Exception)
        {
            bRes = false;
        }

        return bRes;
    }

    private bool RemoveRegistryValue(string pstrRegName)
    {
        // Break up name
        string strRootKey = pstrRegName.Substring(0, pstrRegName.IndexOf("\\"));
        // For HKEY_CURRENT_USER\Software\X\Name, the hive is HKEY_CURRENT_USER, the key path is
        // Software\X\ (its length runs up to and includes the last backslash), and the value name
        // is Name.
        string strSubKeyName = pstrRegName.Substring(pstrRegName.IndexOf("\\") + 1,
                             pstrRegName.LastIndexOf("\\") - pstrRegName.IndexOf("\\"));
        string strSubSubKey = pstrRegName.Substring(pstrRegName.LastIndexOf("\\") + 1,
                             pstrRegName.Length - pstrRegName.LastIndexOf("\\") - 1);

        SetRootKey(strRootKey);
        SetSubKey(strSubKeyName);
        // A key that cannot be opened with write access gives false, and no attempt is made on the
        // value.
        if (m_CurrentKey != null)
        {
            bool bRes = true;
            try
            {
                m_CurrentKey.DeleteValue(strSubSubKey);
            }
            catch (Exception)
            {
                bRes = false;
            }

            return bRes;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// This is the same naming the Find methods produce, so their results can be passed here
    /// unchanged.
    /// </summary>
    public bool RemoveRegistry(string pstrRegName)
    {
        if (pstrRegName.EndsWith("\\")) // remove key
        {
            return RemoveRegistryKey(pstrRegName);
        }
        else // remove value
        {
            return RemoveRegistryValue(pstrRegName);
        }
    }

    /// <summary>
    /// Writes the backup first and removes the item only after that; the returned value is the
    /// removal result, so true does not by itself prove that the .dsr file was written.
    /// </summary>
    public bool BackupRegistry(string pstrRegName, string pstrBackupPath)
    {
        bool bSuccess;

        if (pstrRegName.EndsWith("\\")) // remove key
        {
            // Break up name
            string strRootKey = pstrRegName.Substring(0, pstrRegName.IndexOf("\\"));
            string strSubKeyName = pstrRegName.Substring(pstrRegName.IndexOf("\\") + 1,
                                 pstrRegName.Length - 1 - pstrRegName.IndexOf("\\"));

            // Get backup path
            Random rndGenerator = new Random();
            // The file name is a random non-negative int not yet used in pstrBackupPath, for
            // example 12345.dsr with the note 12345.dsr.dsb; pstrBackupPath must end with a
            // separator.
            int nRand = rndGenerator.Next();

            while (File.Exists(pstrBackupPath + nRand + ".dsr"))
            {
                nRand = rndGenerator.Next();
            }
            string strFilename = pstrBackupPath + nRand + ".dsr";

            // Save key to file
            SetRootKey(strRootKey);
            // Nothing is written when the key cannot be opened, so the note is created only if the
            // .dsr file exists; the removal is attempted either way.
            SaveRegistryKey(strSubKeyName, strFilename);
            if (File.Exists(strFilename))
            {
                CreateBackupHelperFile(strFilename, pstrRegName);
            }

            bSuccess = RemoveRegistryKey(pstrRegName);
        }
        else // remove value
        {
            // Break up name
            string strRootKey = pstrRegName.Substring(0, pstrRegName.IndexOf("\\"));
            string strSubKeyName = pstrRegName.Substring(pstrRegName.IndexOf("\\") + 1,
                                 pstrRegName.LastIndexOf("\\") - pstrRegName.IndexOf("\\"));
            string strSubSubKey = pstrRegName.Substring(pstrRegName.LastIndexOf("\\") + 1,
                                 pstrRegName.Length - pstrRegName.LastIndexOf("\\") - 1);

            // Get backup path
            Random rndGenerator = new Random();
            int nRand = rndGenerator.Next();

            while (File.Exists(pstrBackupPath + nRand + ".dsr"))
            {
                nRand = rndGenerator.Next();
            }
            string strFilename = pstrBackupPath + nRand + ".dsr";

            // Save value to file
            SetRootKey(strRootKey);
            SaveRegistryValue(strSubKeyName, strSubSubKey, strFilename);
            if (File.Exists(strFilename))
            {
                CreateBackupHelperFile(strFilename, pstrRegName);
            }

            bSuccess = RemoveRegistryValue(pstrRegName);
        }

        return bSuccess;
    }

    /// <summary>
    /// One record per saved subkey: the hive name, and the path relative to that hive, which ends
    /// in a backslash.
    /// </summary>
    [Serializable]
    private struct structEntryKey
    {
        public string strRootKey;
        public string strTotalPath;
    }
    /// <summary>
    /// One record per saved value: the hive, the path of the key that holds it, the value name, the
    /// raw data and the kind, which is what SetValue needs to recreate it.
    /// </summary>
    [Serializable]
    private struct structEntryValue
    {
        public RegistryValueKind registryValueKind;
        public string strRootKey;
        public string strValueName;
        public string strTotalPath;
        public object objValue;
    }

    // Only allows the types that a registry backup file consists of
    private sealed class RestoreBinder : SerializationBinder
    {
        private static readonly Type[] s_AllowedTypes =
        {
            typeof(ArrayList), typeof(List<structEntryKey>), typeof(List<structEntryValue>),
            typeof(structEntryKey), typeof(structEntryValue), typeof(RegistryValueKind),
            typeof(string), typeof(string[]), typeof(byte[]), typeof(int), typeof(long), typeof(object)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Types are matched on their full name and the simple assembly name only; the version
            // and public key given in the stream are not compared.
            string strAssembly = new AssemblyName(assemblyName).Name;
            foreach (Type curType in s_AllowedTypes)
            {
                if (curType.FullName == typeName && curType.Assembly.GetName().Name == strAssembly)
                    return curType;
            }
            throw new SerializationException("Type not allowed in registry backup: " + typeName);
        }
    }

    /// <summary>
    /// Records every value and every subkey, at any depth, under pSubKey relative to the current
    /// hive; nothing is written when the key cannot be opened.
    /// </summary>
    public void SaveRegistryKey(string pSubKey, string pstrBackupFile)
    {
        SetSubKey(pSubKey);
        if (m_CurrentKey != null)
        {
            string[] strKeys = m_CurrentKey.GetSubKeyNames();
            string[] strValues = m_CurrentKey.GetValueNames();

            // Write all options to a (de)serializable ArrayList
            ArrayList arrEntries = new ArrayList();
            List<structEntryKey> arrGenKeys = new List<structEntryKey>();
            List<structEntryValue> arrGenValues = new List<structEntryValue>();
            // GetAllEntries calls SetSubKey for each child, so after it returns, m_CurrentKey
            // points at the last subkey it visited and no longer at pSubKey.
            GetAllEntries(pSubKey, strValues, strKeys, ref arrGenValues, ref arrGenKeys);
            arrEntries.Add(arrGenKeys);
            arrEntries.Add(arrGenValues);

            // Save files to backup file
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            StreamWriter twIO = new StreamWriter(pstrBackupFile);
            binaryFormatter.Serialize(twIO.BaseStream, arrEntries);
            twIO.Close();
        }
    }
    /// <summary>
    /// Writes the same format as SaveRegistryKey, with one value and no subkeys, so a restore
    /// writes back only that value.
    /// </summary>
    public void SaveRegistryValue(string pSubKey, string pValue, string pstrBackupFile)
    {
        SetSubKey(pSubKey);
        if (m_CurrentKey != null)
        {
            // Create custom list
            string[] strValues = new String[1];
            strValues[0] = pValue;
            string[] strKeys = new String[0];

            // Write all options to a (de)serializable ArrayList
            ArrayList arrEntries = new ArrayList();
            List<structEntryKey> arrGenKeys = new List<structEntryKey>();
            List<structEntryValue> arrGenValues = new List<structEntryValue>();
            GetAllEntries(pSubKey, strValues, strKeys, ref arrGenValues, ref arrGenKeys);
            arrEntries.Add(arrGenKeys);
            arrEntries.Add(arrGenValues);

            // Save files to backup file
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            StreamWriter twIO = new StreamWriter(pstrBackupFile);
            binaryFormatter.Serialize(twIO.BaseStream, arrEntries);
            twIO.Close();
        }
    }

    /// <summary>
    /// Walks the tree depth first: it reads the current key's values while m_CurrentKey is still
    /// that key, then records each child, opens it with SetSubKey and walks into it. The values
    /// must be read before the loop, because SetSubKey replaces m_CurrentKey. For example, parent
    /// Software\X\ with a child Sub gives the key record Software\X\Sub\, followed by the records
    /// for Sub's own values and children.
    /// </summary>
    private void GetAllEntries(string strParentKey, IEnumerable<string> strValues, IEnumerable<string> strKeys, 
        ref List<structEntryValue> arrValues, ref List<structEntryKey> arrKeys)
    {
        // Get all the values inside the subkeys
        foreach (string strVal in strValues)
        {
            structEntryValue curEntry = new structEntryValue();
            RegistryValueKind curValueKind = m_CurrentKey.GetValueKind(strVal);
            // Expandable strings are kept as written, with their variable references
            var curObj = m_CurrentKey.GetValue(strVal, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string strCurEntryName = strParentKey;
            curEntry.objValue = curObj;
            curEntry.registryValueKind = curValueKind;
            curEntry.strRootKey = m_strRootKey;
            curEntry.strTotalPath = strCurEntryName;
            curEntry.strValueName = strVal;
            arrValues.Add(curEntry);
        }

        // Begin adding the subkeys
        foreach (string strKey in strKeys)
        {
            structEntryKey curEntry = new structEntryKey();
            // Each child path is the parent path plus the child name and a backslash, so
            // strParentKey must already end with a backslash.
            string strCurEntryName = strParentKey + strKey + '\\';
            curEntry.strRootKey = m_strRootKey;
            curEntry.strTotalPath = strCurEntryName;
            arrKeys.Add(curEntry);

            // Recursive call
            SetSubKey(strCurEntryName);
            if (m_CurrentKey != null)
            {
                string[] strNewSubKeys = m_CurrentKey.GetSubKeyNames();
                string[] strNewValues = m_CurrentKey.GetValueNames();
                GetAllEntries(strCurEntryName, strNewValues, strNewSubKeys, ref arrValues, ref arrKeys);
            }
        }
    }

    /// <summary>
    /// Returns the full names of the direct children of pSubKey whose names exactly and
    /// case-sensitively equal an entry. The key's Name includes the hive, so a result looks like
    /// HKEY_LOCAL_MACHINE\SOFTWARE\X\Child\, and its trailing backslash makes RemoveRegistry treat
    /// it as a key.
    /// </summary>
    public List<string> FindRegistryKeys(string pSubKey, List<string> pArrEntries)
    {
        List<string> arrRetList = new List<string>();
        SetSubKey(pSubKey);
        if (m_CurrentKey != null)
        {
            string[] strKeys = m_CurrentKey.GetSubKeyNames();
            foreach (string curKey in strKeys)
            {
                if (pArrEntries.IndexOf(curKey) != -1)
                {
                    arrRetList.Add(m_CurrentKey.Name + "\\" + curKey + "\\");
                }
            }
        }
        return arrRetList;
    }
    /// <summary>
    /// Works like FindRegistryKeys but for value names; it gives hive\path\name without a trailing
    /// backslash, so RemoveRegistry treats each result as a value.
    /// </summary>
    public List<string> FindRegistryValues(string pSubKey, List<string> pArrEntries)
    {
        List<string> arrRetList = new List<string>();
        SetSubKey(pSubKey);
        if (m_CurrentKey != null)
        {
            string[] strValues = m_CurrentKey.GetValueNames();
            foreach (string curVal in strValues)
            {
                if (pArrEntries.IndexOf(curVal) != -1)
                {
                    arrRetList.Add(m_CurrentKey.Name + "\\" + curVal);
                }
            }
        }
        return arrRetList;
    }
    /// <summary>
    /// Splits at the last backslash, so Software\X\InstallDir opens Software\X\ and reads
    /// InstallDir. The data must be a string or absent: a missing value gives null, and a key that
    /// cannot be opened gives an empty string.
    /// </summary>
    public string GetRegistryEntry(string pSubKey)
    {
        int intSlash = pSubKey.LastIndexOf('\\');
        string strPath = pSubKey.Substring(0, intSlash+1);
        string strKey = pSubKey.Substring(intSlash+1, pSubKey.Length - intSlash - 1);
        SetSubKey(strPath);
        string strRetVal = "";
        if (m_CurrentKey != null)
        {
            strRetVal = (string) m_CurrentKey.GetValue(strKey);
        }
        return strRetVal;
    }
    /// <summary>
    /// A child matches when its lowercased name occurs anywhere inside a lowercased entry; for
    /// example, the entry "xdriver service" matches the children xdriver and Service. Each matching
    /// child is listed once, however many entries it fits.
    /// </summary>
    public List<string> FindRegistryKeysInKeys(string pSubKey, List<string> pArrEntries)
    {
        List<string> arrRetList = new List<string>();
        SetSubKey(pSubKey);
        if (m_CurrentKey != null)
        {
            string[] strKeys = m_CurrentKey.GetSubKeyNames();
            foreach (string curKey in strKeys)
            {
                // check to see if one of the entries is included
                foreach (string strEntry in pArrEntries)
                {
                    if (strEntry.ToLower().Contains(curKey.ToLower()))
                    {
                        string strKeyName = m_CurrentKey.Name + "\\" + curKey + "\\";
                        if (!arrRetList.Contains(strKeyName))
                            arrRetList.Add(strKeyName);
                    }
                }
            }
        }
        return arrRetList;
    }
    /// <summary>
    /// Entries alternate value name and data, as in [Name1, Data1, Name2, Data2], so their count
    /// must be even. Each direct child of pSubKey is opened, and its full name with a trailing
    /// backslash is listed once for every value whose name is among the names and whose data equals
    /// the paired data. When a name appears twice, only its first pair is used. pSubKey must end
    /// with a backslash, because each child path is built by appending the child's name.
    /// </summary>
    public List<string> FindRegistryKeysUsingValues(string pSubKey, List<string> pArrEntries)
    {
        List<string> arrRetList = new List<string>();
        SetSubKey(pSubKey);

        // Create list of values and data.
        List<string> arrKeys = new List<string>();
        List<string> arrValues = new List<string>();
        for (int i = 0; i < pArrEntries.Count; i++)
        {
            if ((i % 2) == 0)
                arrKeys.Add(pArrEntries[i]);
            else
                arrValues.Add(pArrEntries[i]);
        }

        // first get all sub-keys
        if (m_CurrentKey != null)
        {
            string[] strKeys = m_CurrentKey.GetSubKeyNames();
            foreach (string curKey in strKeys)
            {
                // SetSubKey replaces m_CurrentKey, so the loop runs over the strKeys array read
                // before it, not over the key that is current now.
                SetSubKey(pSubKey + curKey);
                if (m_CurrentKey != null)
                {
                    string[] strValues = m_CurrentKey.GetValueNames();
                    foreach (string curVal in strValues)
                    {
                        // Get all the possible keys we're interested in
                        if (arrKeys.Contains(curVal))
                        {
                            // Look up the index in the array so we know what to look for  the key value
                            int intIndex = arrKeys.IndexOf(curVal);

                            // compare value of the key
                            string strValue = m_CurrentKey.GetValue(curVal).ToString();
                            // The data is compared as text, exactly and case-sensitively; for
                            // example, a DWORD holding 1 matches the data text 1.
                            if (arrValues[intIndex] == strValue)
                                arrRetList.Add(m_CurrentKey.Name + "\\");
                        }
                    }
                }
            }
        }

        return arrRetList;
    }

    public void Close()
    {
        // Does nothing if no key is current, for instance after a failed SetSubKey.
        m_CurrentKey?.Close();
    }
}
