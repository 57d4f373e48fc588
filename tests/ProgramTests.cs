/*
 * Tests the window and helpers. RegistratorHelper must report Main through its handler. Main must
 * check the entry named on the command line and fill rows when Analyse is clicked.
 * WebUpdateComponent.CleanUp must remove the Update folder and do nothing when it is absent.
 * Parallel runs are turned off for the whole assembly because the tests share environment
 * variables, the registry and the program folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils.Registrator;
using Driver_Sweeper.GUI;
using Driver_Sweeper.Utilities;
using Xunit;

// The tests share the environment, the registry and the program folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    [Fact]
    public void RegistratorHelperReportsTheMainWindow()
    {
        List<Type> arrTypes = new List<Type>();
        // The handler collects each type that the helper reports for the Form base type.
        new RegistratorHelper(delegate(Type type) { arrTypes.Add(type); }, typeof(Form), null);
        Assert.Contains(typeof(Main), arrTypes);

        // Without a handler nothing is scanned
        new RegistratorHelper(null, typeof(Form), null);
    }

    [Fact]
    public void MainChecksTheNamedEntryAndAnalyseListsItsItems()
    {
        string strWindows = TestFolders.Create();
        Environment.SetEnvironmentVariable("windir", strWindows);
        Directory.CreateDirectory(Path.Combine(strWindows, "prefetch"));
        string strFile = Path.Combine(strWindows, "prefetch", "CCC.EXE-1A2B3C4D.pf");
        File.WriteAllText(strFile, "x");

        // The name is given with spaces and must still match the shown entry.
        using (Main frmMain = new Main(new List<string> { "ATI - Display" }))
        {
            // PerformClick does nothing unless the button can be selected, which needs the form to
            // be shown.
            frmMain.Show();
            CheckedListBox lstEntries = (CheckedListBox)frmMain.Controls.Find("lstEntries", true)[0];
            Assert.Equal(new object[] { "ATI - Display" }, new List<object>(lstEntries.CheckedItems.Cast<object>()));

            ((Button)frmMain.Controls.Find("btnAnalyse", true)[0]).PerformClick();
            ListView lvResults = (ListView)frmMain.Controls.Find("lvResults", true)[0];
            List<string> arrRows = new List<string>();
            foreach (ListViewItem lviItem in lvResults.Items)
            {
                // Each row becomes "entry|kind|path" with forward slashes, so it matches the path
                // built with Path.Combine.
                arrRows.Add(lviItem.SubItems[0].Text + "|" + lviItem.SubItems[1].Text + "|" + lviItem.SubItems[2].Text.Replace('\\', '/'));
            }
            Assert.Contains("ATI - Display|File|" + strFile, arrRows);
        }
    }

    [Fact]
    public void CleanUpRemovesTheUpdateFolder()
    {
        // CleanUp looks for Update under Application.StartupPath. The nested folder and file check
        // that the removal is recursive.
        string strUpdate = Path.Combine(Application.StartupPath, "Update");
        Directory.CreateDirectory(Path.Combine(strUpdate, "sub"));
        File.WriteAllText(Path.Combine(strUpdate, "sub", "setup.exe"), "x");

        new WebUpdateComponent().CleanUp();
        Assert.False(Directory.Exists(strUpdate));

        // Without an Update folder it does nothing
        new WebUpdateComponent().CleanUp();
        Assert.False(Directory.Exists(strUpdate));
    }
}
