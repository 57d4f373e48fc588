/*
 * Runs Controller.RemoveEntries against real files and against the registry, which Mono stores as
 * folders and values.xml files. The first test cleans without a backup and checks that items that
 * are present go, while absent ones are returned and written to RunOnce. The second test cleans
 * with a backup and checks the backup layout and a locked folder that stays. It then restores the
 * registry backups in a fresh AppDomain. TestFolders supplies the temporary folders and keys, and
 * the waits for registry writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class CleanTests
{
    /// <summary>
    /// Returns "" when the key has no values file, so Contains checks fail instead of throwing.
    /// </summary>
    private static string ValuesOf(string pstrSubKey)
    {
        string strFile = Path.Combine(TestFolders.KeyFolder(pstrSubKey), "values.xml");
        return File.Exists(strFile) ? File.ReadAllText(strFile) : "";
    }

    /// <summary>
    /// Runs inside the second AppDomain through DoCallBack, which takes no arguments, so the backup
    /// list comes in through GetData.
    /// </summary>
    private static void RestoreBackups()
    {
        foreach (string strBackupFile in (string[])AppDomain.CurrentDomain.GetData("Backups"))
        {
            new RegisterManagement().RestoreRegistry(strBackupFile);
        }
    }

    [Fact]
    public void CleanWithoutBackupRemovesItemsAndSchedulesWhatIsGone()
    {
        string strFolder = TestFolders.Create();
        string strFile = Path.Combine(strFolder, "old.sys");
        string strGoneFile = Path.Combine(strFolder, "gone.sys");
        string strDirectory = Path.Combine(strFolder, "Old");
        string strGoneDirectory = Path.Combine(strFolder, "Gone");
        File.WriteAllText(strFile, "x");
        Directory.CreateDirectory(Path.Combine(strDirectory, "sub"));
        // The Params subkey checks that removing the Vendor key also takes its subkeys.
        TestFolders.SetValue("SOFTWARE\\DSClean\\Vendor\\Params", "Start", 3);
        TestFolders.SetValue("SOFTWARE\\DSClean\\Run", "Tray", "tray.exe");
        // Other checks that removing the Tray value leaves the key's other values alone.
        TestFolders.SetValue("SOFTWARE\\DSClean\\Run", "Other", "other.exe");

        // A registry path ending in a backslash names a whole key; without one, its last part
        // names a value. Nothing named Gone was created, so those three items cannot be removed.
        ArrayList arrNotRemoved = new Controller().RemoveEntries(new ArrayList { strFile, strGoneFile },
            new ArrayList { strDirectory, strGoneDirectory },
            new ArrayList { "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSClean\\Vendor\\", "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSClean\\Run\\Tray",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSClean\\Run\\Gone" },
            false, "Old Driver", strFolder + "\\Backup\\");

        // The three lists come back in the order files, directories, registry, and hold only the
        // absent items.
        Assert.Equal(new List<string> { strGoneFile }, arrNotRemoved[0]);
        Assert.Equal(new List<string> { strGoneDirectory }, arrNotRemoved[1]);
        Assert.Equal(new List<string> { "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSClean\\Run\\Gone" }, arrNotRemoved[2]);
        Assert.False(File.Exists(strFile));
        Assert.False(Directory.Exists(strDirectory));
        // With backup off, no Backup folder is made.
        Assert.False(Directory.Exists(Path.Combine(strFolder, "Backup")));
        // Registry changes reach the disk late, so the checks poll through WaitFor.
        Assert.True(TestFolders.WaitFor(() => !Directory.Exists(TestFolders.KeyFolder("SOFTWARE\\DSClean\\Vendor"))));
        Assert.True(TestFolders.WaitFor(() => !ValuesOf("SOFTWARE\\DSClean\\Run").Contains("Tray")));
        Assert.Contains("Other", ValuesOf("SOFTWARE\\DSClean\\Run"));

        // The RunOnce values file is raw XML, so the quotes around the directory show as &quot;.
        string strRunOnce = ValuesOf("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
        Assert.Contains(strGoneFile, strRunOnce);
        Assert.Contains("cmd /c rmdir /s /q &quot;" + strGoneDirectory + "&quot;", strRunOnce);
    }

    [Fact]
    public void CleanWithBackupKeepsCopiesThatRestoreRegistryPutsBack()
    {
        string strFolder = TestFolders.Create();
        string strFile = Path.Combine(strFolder, "Vendor", "drv.sys");
        string strDirectory = Path.Combine(strFolder, "Vendor", "Tools");
        string strLockedDirectory = Path.Combine(strFolder, "Vendor", "Locked");
        // This folder sits directly under the drive root, so its .dsb file lands at the top of
        // Directories with no parent folder.
        string strRootDirectory = Path.Combine(Path.GetPathRoot(strFolder), "ds_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(strDirectory);
        Directory.CreateDirectory(strLockedDirectory);
        Directory.CreateDirectory(strRootDirectory);
        File.WriteAllText(strFile, "driver");
        File.WriteAllText(Path.Combine(strDirectory, "tool.exe"), "tool");
        TestFolders.SetValue("SOFTWARE\\DSBackup\\Vendor", "Version", "1.0");
        TestFolders.SetValue("SOFTWARE\\DSBackup\\Vendor", "Path", "%windir%\\Vendor", RegistryValueKind.ExpandString);
        TestFolders.SetValue("SOFTWARE\\DSBackup\\Vendor\\Params", "Start", 3);
        TestFolders.SetValue("SOFTWARE\\DSBackup\\Run", "Tray", "tray.exe");
        string strKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSBackup\\Vendor\\";
        string strValue = "HKEY_LOCAL_MACHINE\\SOFTWARE\\DSBackup\\Run\\Tray";

        // A file that cannot be copied keeps its folder in place; a folder under the root is backed up too
        ArrayList arrNotRemoved;
        // FileShare.None keeps locked.dll from being opened while RemoveEntries runs. The lock
        // ends before the checks.
        using (new FileStream(Path.Combine(strLockedDirectory, "locked.dll"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            arrNotRemoved = new Controller().RemoveEntries(new ArrayList { strFile },
                new ArrayList { strDirectory, strLockedDirectory, strRootDirectory }, new ArrayList { strKey, strValue }, true,
                "Vendor Driver", strFolder + "\\Backup\\");
        }

        Assert.Empty((List<string>)arrNotRemoved[0]);
        // The folder with the locked file is reported, and the file is still there.
        Assert.Equal(new List<string> { strLockedDirectory }, arrNotRemoved[1]);
        Assert.Empty((List<string>)arrNotRemoved[2]);
        Assert.False(File.Exists(strFile));
        Assert.False(Directory.Exists(strDirectory));
        Assert.True(File.Exists(Path.Combine(strLockedDirectory, "locked.dll")));
        Assert.False(Directory.Exists(strRootDirectory));
        Assert.True(TestFolders.WaitFor(() => !Directory.Exists(TestFolders.KeyFolder("SOFTWARE\\DSBackup\\Vendor"))));
        Assert.True(TestFolders.WaitFor(() => !ValuesOf("SOFTWARE\\DSBackup\\Run").Contains("Tray")));

        // The backup goes under Backup/<entry name> in Files, Directories and Registry. Each copy
        // has a .dsb text file beside it that holds the original path, and a directory keeps its
        // parent name, as in Vendor/Tools.
        string strBackup = Path.Combine(strFolder, "Backup", "Vendor Driver");
        Assert.Equal("driver", File.ReadAllText(Path.Combine(strBackup, "Files", "drv.sys")));
        Assert.Equal(strFile, File.ReadAllText(Path.Combine(strBackup, "Files", "drv.sys.dsb")).Trim());
        Assert.Equal("tool", File.ReadAllText(Path.Combine(strBackup, "Directories", "Vendor", "Tools", "tool.exe")));
        Assert.Equal(strDirectory, File.ReadAllText(Path.Combine(strBackup, "Directories", "Vendor", "Tools.dsb")).Trim());
        Assert.Equal(strRootDirectory, File.ReadAllText(Path.Combine(strBackup, "Directories", Path.GetFileName(strRootDirectory) + ".dsb")).Trim());
        // Each registry backup is a .dsr file with a .dsb file naming its key or value. File names
        // don't fix the order, so both sides are sorted.
        string[] arrBackups = Directory.GetFiles(Path.Combine(strBackup, "Registry"), "*.dsr");
        Assert.Equal(new[] { strKey, strValue }.OrderBy(s => s),
            arrBackups.Select(s => File.ReadAllText(s + ".dsb").Trim()).OrderBy(s => s));

        // Mono caches the removed keys in this domain: the restore runs as it would in a later start
        AppDomain objDomain = AppDomain.CreateDomain("Restore", null, AppDomain.CurrentDomain.SetupInformation);
        // SetData can carry the string array into the other domain.
        objDomain.SetData("Backups", arrBackups);
        objDomain.DoCallBack(RestoreBackups);
        Assert.True(TestFolders.WaitFor(() => ValuesOf("SOFTWARE\\DSBackup\\Vendor").Contains("1.0")));
        // The ExpandString value comes back with %windir% unexpanded.
        Assert.Contains("%windir%\\Vendor", ValuesOf("SOFTWARE\\DSBackup\\Vendor"));
        Assert.True(TestFolders.WaitFor(() => ValuesOf("SOFTWARE\\DSBackup\\Vendor\\Params").Contains("Start")));
        Assert.True(TestFolders.WaitFor(() => ValuesOf("SOFTWARE\\DSBackup\\Run").Contains("tray.exe")));
    }
}
