/*
 * Finds, copies, backs up and deletes directories. BackupDirectory copies a directory into a
 * backup path with CopyDirectory, writes a .dsb side file holding the original path, and then
 * deletes the original through RemoveDirectory. When RemoveDirectory cannot delete, ForceDelete
 * adds a RunOnce value under HKEY_LOCAL_MACHINE, so an rmdir command runs at the next Windows
 * logon.
 */
using System;
using System.Collections.Generic;
using System.IO;

class DirectoryManagement
{
    /// <summary>
    /// Keeps only entries that name an existing directory, in input order, and drops file paths and
    /// missing paths.
    /// </summary>
    public List<string> FindDirectories(List<string> parrList)
    {
        List<string> arrRetList = new List<string>();
        foreach (String strEntry in parrList)
        {
            if (Directory.Exists(strEntry))
            {
                arrRetList.Add(strEntry);
            }
        }
        return arrRetList;
    }

    private void  ForceDelete(string pstrDirName)
    {
        
        RegisterManagement objRM = new RegisterManagement();

        objRM.SetRootKey("HKEY_LOCAL_MACHINE");
        objRM.SetSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
        // The value name is the directory path, and the data is a quoted rmdir command, so paths
        // with spaces work. /s removes the whole tree and /q suppresses the prompt.
        objRM.AddValue(pstrDirName, "cmd /c rmdir /s /q \"" + pstrDirName + "\"");
        objRM.Close();

    }

    public bool RemoveDirectory(string pstrDirectory)
    {
        bool bRetVal = true;

        try
        {
            if (Directory.Exists(pstrDirectory))
            {
                // Deletes recursively. Any exception, such as a locked file or denied access, is
                // caught and turned into false.
                Directory.Delete(pstrDirectory, true);
            }
            else
            {
                bRetVal = false;
            }
        }
        catch (Exception e)
        {
            bRetVal = false;
        }
        
        // A missing directory also counts as a failure and also gets a RunOnce entry.
        if (bRetVal == false)
        {
            ForceDelete(pstrDirectory);
        }
        return bRetVal;
    }

    public bool CopyDirectory(string strSource, string strDestination)
    {
        
        // strDestination must be non-empty. A separator is appended so child names can be
        // concatenated directly.
        if (strDestination[strDestination.Length - 1] != System.IO.Path.DirectorySeparatorChar)
            strDestination += System.IO.Path.DirectorySeparatorChar;
        if (!System.IO.Directory.Exists(strDestination))
            System.IO.Directory.CreateDirectory(strDestination);
        // This listing is outside the try, so a missing or unreadable source throws to the caller.
        string[] fileSystemEntries = System.IO.Directory.GetFileSystemEntries(strSource);
        bool bRetVal = true;

        foreach (string strFileEntry in fileSystemEntries)
        {
            try
            {
                if (System.IO.Directory.Exists(strFileEntry))
                {
                    // The recursive call runs before the && check, so one earlier failure does not
                    // skip later entries. The result becomes false if any entry fails.
                    bRetVal = CopyDirectory(strFileEntry, strDestination + System.IO.Path.GetFileName(strFileEntry)) && bRetVal;
                    // Recursively copy the contents
                }
                else
                {
                    // Existing destination files are overwritten.
                    System.IO.File.Copy(strFileEntry, strDestination + System.IO.Path.GetFileName(strFileEntry), true);
                }
            }
            catch (Exception E)
            {
                bRetVal = false;
            }
        }

        return bRetVal;
    }

    private void CreateBackupHelperFile(string pstrBackupDirName, string strOriginalDirName)
    {
        // The helper file sits beside the backup, for example D:\Bak\B\Drv.dsb next to
        // D:\Bak\B\Drv, and holds the original path on one line.
        TextWriter tw = new StreamWriter(pstrBackupDirName + ".dsb");
        tw.WriteLine(strOriginalDirName);
        tw.Close();
    }

    public bool BackupDirectory(string pstrDirectory, string pstrBackupPath)
    {
        // The backup keeps the last two path levels: for C:\A\B\Drv the base is C:\A, strFile is
        // \B\Drv and strSubFile is B\Drv. For C:\Drv the base is the drive root C:\.
        string strPath = (Directory.GetParent(pstrDirectory).Parent ?? Directory.GetParent(pstrDirectory)).FullName;
        string strFile = pstrDirectory.Replace(strPath, "");


        string strSubFile = strFile.Trim('\\');

        bool bRetVal;

        try
        {
            if (Directory.Exists(pstrDirectory))
            {
                // The path is concatenated as is, so it needs a trailing separator: D:\Bak\ plus
                // B\Drv gives D:\Bak\B\Drv.
                string strBackupDirectory = pstrBackupPath + strSubFile;
                if (Directory.Exists(strBackupDirectory))
                {
                    String strDir;
                    // On a name clash, a random non-negative integer is appended, for example
                    // D:\Bak\B\Drv12345. The loop repeats only while a file with that name exists.
                    while (true) 
                    {
                        strDir = strBackupDirectory;
                        Random rndDirName = new Random();
                        int intRnd = rndDirName.Next();
                        strBackupDirectory = strBackupDirectory + intRnd;
                        if (!File.Exists(strBackupDirectory))
                        {
                            break;
                        }
                        // Restores the base name so the next try appends a fresh number instead of
                        // stacking suffixes.
                        strBackupDirectory = strDir; 
                   
                    }
                } 
                strBackupDirectory += "\\";
                bool bCopied = CopyDirectory(pstrDirectory, strBackupDirectory);

                // The helper file is written whenever the backup directory exists, even after a
                // partial copy. Trim drops the separator added above so .dsb attaches to the
                // directory name.
                if (Directory.Exists(strBackupDirectory))
                {
                    CreateBackupHelperFile(strBackupDirectory.Trim('\\'), pstrDirectory);
                }

                
                // The original is removed only when everything was copied.
                bRetVal = bCopied && RemoveDirectory(pstrDirectory);
            }
            else
            {
                bRetVal = false;
            }
        }
        
        catch (Exception E)
        {
            bRetVal = false;
        }
        
        return bRetVal;
    }
}
