/*
 * Deletes files, backs them up before deleting them, and lists the files in a folder that match
 * wildcard patterns. Deleting first clears the file's attributes so a read-only file can be
 * removed; when that does not succeed, a delete command for the file is queued under the machine's
 * RunOnce key. A backup copies the file into a folder under a free name and writes a .dsb text
 * file next to the copy that records the original path.
 */
using System;
using System.IO;
using Microsoft.Win32;

public class FileManagement
{
    /// <summary>
    /// Returns true only if the file existed and File.Delete returned without error; any false
    /// result also queues the RunOnce delete, and writing that key needs write access to
    /// HKEY_LOCAL_MACHINE.
    /// </summary>
    public bool RemoveFile(string pstrFileName)
    {
        bool bSuccess = true;
        try
        {
            if (File.Exists(pstrFileName))
            {
                File.SetAttributes(pstrFileName, FileAttributes.Normal);
                File.Delete(pstrFileName);
            }
            else
            {
                bSuccess = false;
            }
        }
        catch (Exception)
        {
            bSuccess = false;
        }
        if (!bSuccess)
        {
            ForceDelete(pstrFileName);
        }
        return bSuccess;
    }

    private void ForceDelete(string pstrFileName)
    {
        RegisterManagement objRegisterManager = new RegisterManagement();
        objRegisterManager.SetRootKey("HKEY_LOCAL_MACHINE");
        objRegisterManager.SetSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
        // The value name is the file path, so queuing the same file again overwrites that one
        // entry instead of adding a second.
        objRegisterManager.AddValue(pstrFileName, "cmd /c del \"" + pstrFileName + "\"");
        objRegisterManager.Close();
    }

    private void CreateBackupHelperFile(string pstrBackupFileName, string strOriginalFileName)
    {
        TextWriter twIO = new StreamWriter(pstrBackupFileName + ".dsb");
        twIO.WriteLine(strOriginalFileName);
        twIO.Close();
    }

    public bool BackupFile(string pstrFileName, string pstrBackupPath)
    {
        bool bSuccess;
        try
        {
            if (File.Exists(pstrFileName))
            {
                File.SetAttributes(pstrFileName, FileAttributes.Normal);
                // pstrBackupPath must end with a separator, because the file name is appended to
                // it directly.
                String strBackupFileName = pstrBackupPath + Path.GetFileName(pstrFileName);

                // Check if Backup File exists and find another filename for backup
                if (File.Exists(strBackupFileName))
                {
                    String strOriginalBackupFileName = strBackupFileName;
                    // When the name is taken, a random number is appended to the whole name, for
                    // example x.sys becomes x.sys12345, and this repeats until the name is free.
                    do
                    {
                        Random randomizer = new Random();
                        strBackupFileName = strOriginalBackupFileName + randomizer.Next();
                    } while (File.Exists(strBackupFileName));
                }
                // Copy file
                File.Copy(pstrFileName, strBackupFileName, true);
                if (File.Exists(strBackupFileName))
                {
                    // Create helper file
                    CreateBackupHelperFile(strBackupFileName, pstrFileName);
                }
                // Delete original file
                bSuccess = RemoveFile(pstrFileName);
            }
            else
            {
                bSuccess = false;
            }
        }
        catch (Exception)
        {
            bSuccess = false;
        }
        return bSuccess;
    }

    /// <summary>
    /// For each pattern in turn, returns every file directly inside pstrPath that matches it,
    /// without looking in subfolders; a file that matches two patterns is listed twice, and a
    /// missing folder gives an empty list.
    /// </summary>
    public System.Collections.Generic.List<string> FindFiles(string pstrPath, System.Collections.Generic.List<string> parrList)
    {
        System.Collections.Generic.List<string> arrRetList = new System.Collections.Generic.List<string>();
        foreach (String strEntry in parrList)
        {
            if (Directory.Exists(pstrPath))
            {
                string[] strFiles = Directory.GetFiles(pstrPath, strEntry);
                foreach (string strFile in strFiles)
                {
                    arrRetList.Add(strFile);
                }
            }
        }
        return arrRetList;
    }

    public virtual void Dispose()
    {
    }
}
