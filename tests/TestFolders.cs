using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Temporary folders and the registry's folders on disk (Mono keeps each key as a folder).
/// </summary>
public static class TestFolders
{
    public static string Create()
    {
        string strFolder = Path.Combine(Path.GetTempPath(), "ds_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(strFolder);
        return strFolder;
    }

    // A key is flushed and closed before the code under test opens it
    public static void SetValue(string pstrSubKey, string pstrName, object pValue, RegistryValueKind? pKind = null)
    {
        RegistryKey objKey = Registry.LocalMachine.CreateSubKey(pstrSubKey);
        if (pKind == null)
        {
            objKey.SetValue(pstrName, pValue);
        }
        else
        {
            objKey.SetValue(pstrName, pValue, pKind.Value);
        }
        objKey.Flush();
        objKey.Close();
    }

    // Folder of an HKEY_LOCAL_MACHINE key, e.g. "software/dstest"
    public static string KeyFolder(string pstrSubKey)
    {
        return Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine",
            pstrSubKey.ToLower().Replace('\\', '/'));
    }

    // Written keys reach the disk a few seconds later
    public static bool WaitFor(Func<bool> pCondition)
    {
        for (int i = 0; i < 100 && !pCondition(); i++)
        {
            Thread.Sleep(100);
        }
        return pCondition();
    }
}
