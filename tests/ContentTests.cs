/*
 * Tests entry listing and analysis through Controller. The first test checks that the built-in
 * entries come first and that a Filters.xml in the program folder adds new entries and extra rules
 * for existing ones. It also checks that XMLParser creates a missing filters file. The second test
 * points windir and ProgramFiles at temporary folders and writes registry keys. It then checks
 * that GetContentEntry finds files, directories and keys for two entries in rule order, and
 * nothing for the third. All comparisons go through Normalize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ContentTests
{
    /// <summary>
    /// The built-in names, in GetContent order and with underscores.
    /// </summary>
    private static readonly string[] s_arrBuiltIn = { "ATI_-_Display", "NVIDIA_-_Display", "Realtek_-_Audio" };

    // Mono may double a backslash in key names and keeps key names lowercase
    private static List<string> Normalize(IEnumerable<string> parrItems)
    {
        // Both sides pass through here, so separators and case don't matter; for example
        // "HKEY_LOCAL_MACHINE\\SOFTWARE\\\\X" becomes "hkey_local_machine/software/x".
        return parrItems.Select(s => s.Replace("\\\\", "\\").Replace('\\', '/').ToLower()).ToList();
    }

    [Fact]
    public void ListingGivesTheBuiltInEntriesAndFiltersXmlAddsToThem()
    {
        Assert.Equal(s_arrBuiltIn, new Controller().GetContent());

        string strWindows = TestFolders.Create();
        // WINDOWS rules resolve under windir, so redirecting it keeps the test files in a
        // temporary folder.
        Environment.SetEnvironmentVariable("windir", strWindows);
        File.WriteAllText(Path.Combine(strWindows, "nvtest.log"), "x");
        string strFilters = Path.Combine(Application.StartupPath, "Filters.xml");
        // Adds a FILE rule to an existing built-in entry and declares a new, empty entry, which
        // GetContent lists after the built-ins.
        File.WriteAllText(strFilters, "<ROOT><NVIDIA_-_Display><FILES><WINDOWS><FILE>nvtest.log</FILE></WINDOWS></FILES>"
            + "</NVIDIA_-_Display><Some_Driver /></ROOT>");
        try
        {
            Controller objController = new Controller();
            Assert.Equal(s_arrBuiltIn.Concat(new[] { "Some_Driver" }), objController.GetContent());
            Assert.Equal(Normalize(new[] { strWindows + "/nvtest.log" }),
                Normalize(objController.GetContentEntry("NVIDIA_-_Display")[0]));
        }
        finally
        {
            // Deleting the file in finally means later tests see only the built-ins.
            File.Delete(strFilters);
        }

        // A missing file is created empty and left free for the user to write
        string strNewFilters = Path.Combine(TestFolders.Create(), "Filters.xml");
        // A missing file gives no entries under ROOT. Writing to it afterwards shows the parser
        // does not keep it open.
        Assert.Empty(new XMLParser(strNewFilters).GetNodeChildNames("ROOT"));
        File.WriteAllText(strNewFilters, "<ROOT />");
    }

    [Fact]
    public void AnalyseFindsEachKindByEachRuleAndNothingThatIsAbsent()
    {
        string strWindows = TestFolders.Create();
        string strProgramFiles = TestFolders.Create();
        string strInstall = TestFolders.Create();
        Environment.SetEnvironmentVariable("windir", strWindows);
        Environment.SetEnvironmentVariable("ProgramFiles", strProgramFiles);
        // The expected order below follows the rules, not the folders: prefetch, SysWOW64,
        // ProgramFiles, then system32.
        foreach (string strFile in new[] { "prefetch/CCC.EXE-1A2B3C4D.pf", "SysWOW64/atiumdag.dll", "system32/atiogl.xml",
            "RTHDCPL.EXE" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(strWindows, strFile)));
            File.WriteAllText(Path.Combine(strWindows, strFile), "x");
        }
        File.WriteAllText(Path.Combine(strProgramFiles, "ATI.log"), "x");
        Directory.CreateDirectory(Path.Combine(strProgramFiles, "ATI Technologies"));

        TestFolders.SetValue("SYSTEM\\CurrentControlSet\\Services\\atikmdag", "Start", 3);
        TestFolders.SetValue("SYSTEM\\CurrentControlSet\\Services\\nvidia", "Start", 3);
        TestFolders.SetValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "StartCCC", "CLIStart.exe");
        // Other must not be reported, because only matching values count.
        TestFolders.SetValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "Other", "other.exe");
        TestFolders.SetValue("SOFTWARE\\ATI Technologies\\Install", "Version", "8.1");
        // This Uninstall key is found by its Publisher value. Its InstallLocation supplies the
        // audio entry's directory.
        TestFolders.SetValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F132AF7F-7BCA-4EDE-8A7C-958108FE7DBC}",
            "InstallLocation", strInstall);
        TestFolders.SetValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F132AF7F-7BCA-4EDE-8A7C-958108FE7DBC}",
            "Publisher", "Realtek Semiconductor Corp.");

        Controller objController = new Controller();
        List<List<string>> arrAti = objController.GetContentEntry("ATI_-_Display");
        Assert.Equal(Normalize(new[] { strWindows + "/prefetch/CCC.EXE-1A2B3C4D.pf", strWindows + "/SysWOW64/atiumdag.dll",
            strProgramFiles + "/ATI.log", strWindows + "/system32/atiogl.xml" }), Normalize(arrAti[0]));
        Assert.Equal(Normalize(new[] { strProgramFiles + "/ATI Technologies" }), Normalize(arrAti[1]));
        // Keys found whole end with a separator; a matched value such as StartCCC does not.
        Assert.Equal(Normalize(new[] { "HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/atikmdag/",
            "HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/Run/StartCCC",
            "HKEY_LOCAL_MACHINE/SOFTWARE/ATI Technologies/" }), Normalize(arrAti[2]));

        List<List<string>> arrRealtek = objController.GetContentEntry("Realtek_-_Audio");
        Assert.Equal(Normalize(new[] { strWindows + "/RTHDCPL.EXE" }), Normalize(arrRealtek[0]));
        Assert.Equal(Normalize(new[] { strInstall }), Normalize(arrRealtek[1]));
        Assert.Equal(Normalize(new[] {
            "HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/{F132AF7F-7BCA-4EDE-8A7C-958108FE7DBC}/" }),
            Normalize(arrRealtek[2]));

        // Nothing of NVIDIA's was made
        Assert.All(objController.GetContentEntry("NVIDIA_-_Display"), Assert.Empty);

        // A find under a missing key finds nothing and leaves nothing to close
        RegisterManagement objRegisterManagement = new RegisterManagement();
        // The root key must be set before a find, and Dispose releases the manager afterwards.
        objRegisterManagement.SetRootKey("HKEY_LOCAL_MACHINE");
        Assert.Empty(objRegisterManagement.FindRegistryKeys("SOFTWARE\\DSMissing\\", new List<string> { "nv" }));
        objRegisterManagement.Dispose();
    }
}
