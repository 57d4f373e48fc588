/*
 * Builds the main window in code and links it to a Controller: a checked list of entries, a
 * results list with Entry, Kind and Path columns, and a bottom bar with the buttons, the Backup
 * box and a status label. Entry names are kept with underscores by the Controller and shown with
 * spaces, so each call to the Controller turns spaces back into underscores. Analyse fills the
 * results from GetContentEntry for each checked entry. Clean groups the checked rows by entry and
 * kind, calls RemoveEntries once per entry, and refills the list with only the items that were not
 * removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Driver_Sweeper.GUI
{
    /// <summary>
    /// Main window: lists the content entries, analyses the checked ones and removes the checked
    /// results through the Controller.
    /// </summary>
    public class Main : Form
    {
        // Kind shown per result row, in the index order of GetContentEntry and RemoveEntries
        private static readonly string[] s_arrKinds = { "File", "Directory", "Registry" };

        /// <summary>
        /// One Controller per window serves listing, analysing and removing.
        /// </summary>
        private readonly Controller m_Controller;
        private readonly CheckedListBox m_lstEntries;
        private readonly ListView m_lvResults;
        private readonly CheckBox m_chkBackup;
        private readonly Label m_lblStatus;

        public Main(List<string> parrCmdInput)
        {
            // The Controller must exist before the entry list is filled at the end of the
            // constructor.
            m_Controller = new Controller();

            Text = "Driver Sweeper";
            Width = 800;
            Height = 500;

            m_lstEntries = new CheckedListBox();
            m_lstEntries.Name = "lstEntries";
            m_lstEntries.Dock = DockStyle.Left;
            m_lstEntries.Width = 220;
            m_lstEntries.CheckOnClick = true;

            m_lvResults = new ListView();
            m_lvResults.Name = "lvResults";
            m_lvResults.Dock = DockStyle.Fill;
            m_lvResults.View = View.Details;
            m_lvResults.CheckBoxes = true;
            m_lvResults.FullRowSelect = true;
            m_lvResults.Columns.Add("Entry", 150);
            m_lvResults.Columns.Add("Kind", 80);
            m_lvResults.Columns.Add("Path", 320);

            m_chkBackup = new CheckBox();
            m_chkBackup.Name = "chkBackup";
            m_chkBackup.Text = "Backup";
            m_chkBackup.Checked = true;

            Button btnAnalyse = new Button();
            btnAnalyse.Name = "btnAnalyse";
            btnAnalyse.Text = "Analyse";
            btnAnalyse.Click += btnAnalyse_Click;

            Button btnClean = new Button();
            btnClean.Name = "btnClean";
            btnClean.Text = "Clean";
            btnClean.Click += btnClean_Click;

            m_lblStatus = new Label();
            m_lblStatus.Name = "lblStatus";
            m_lblStatus.AutoSize = true;

            FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Height = 35;
            pnlButtons.Controls.AddRange(new Control[] { btnAnalyse, btnClean, m_chkBackup, m_lblStatus });

            // Windows Forms docks from the last-added control back, so the Fill list is added
            // first and takes only the space left by the Left list and the Bottom panel.
            Controls.Add(m_lvResults);
            Controls.Add(m_lstEntries);
            Controls.Add(pnlButtons);

            // Entries are shown with spaces; those named on the command line start checked
            List<string> arrSelected = new List<string>();
            // Names from the command line may use underscores or spaces, since both become spaces;
            // for example "A_-_B" and "A - B" both give "A - B".
            foreach (string strInput in parrCmdInput)
            {
                arrSelected.Add(strInput.Replace('_', ' '));
            }
            foreach (string strEntry in m_Controller.GetContent())
            {
                string strShown = strEntry.Replace('_', ' ');
                // An entry starts checked only on an exact, case-sensitive match with a name given
                // on the command line.
                m_lstEntries.Items.Add(strShown, arrSelected.Contains(strShown));
            }
        }

        private void btnAnalyse_Click(object sender, EventArgs e)
        {
            if (m_lstEntries.CheckedItems.Count == 0)
            {
                m_lblStatus.Text = "No entry is checked.";
                return;
            }

            // Old rows are dropped, so the list holds only the results of this run.
            m_lvResults.Items.Clear();
            foreach (string strShown in m_lstEntries.CheckedItems)
            {
                // The returned lists are indexed as in s_arrKinds: 0 files, 1 directories, 2
                // registry.
                List<List<string>> arrEntry = m_Controller.GetContentEntry(strShown.Replace(' ', '_'));
                for (int i = 0; i < s_arrKinds.Length; i++)
                {
                    foreach (string strItem in arrEntry[i])
                    {
                        AddResult(strShown, s_arrKinds[i], strItem);
                    }
                }
            }
            // The count covers the rows of every checked entry together.
            m_lblStatus.Text = m_lvResults.Items.Count + " items found.";
        }

        private void btnClean_Click(object sender, EventArgs e)
        {
            if (m_lvResults.CheckedItems.Count == 0)
            {
                m_lblStatus.Text = "No item is checked.";
                return;
            }

            // Checked rows per entry, split by kind: files, directories, registry
            List<string> arrEntries = new List<string>();
            // Each entry maps to three lists in s_arrKinds order, and arrEntries keeps the order
            // in which entries first appear, so RemoveEntries runs in list order.
            Dictionary<string, ArrayList[]> dictItems = new Dictionary<string, ArrayList[]>();
            foreach (ListViewItem lviItem in m_lvResults.CheckedItems)
            {
                string strEntry = lviItem.Text;
                if (!dictItems.ContainsKey(strEntry))
                {
                    arrEntries.Add(strEntry);
                    dictItems[strEntry] = new ArrayList[] { new ArrayList(), new ArrayList(), new ArrayList() };
                }
                // Rows are only made by AddResult with a value from s_arrKinds, so IndexOf finds
                // the kind's index.
                int nKind = Array.IndexOf(s_arrKinds, lviItem.SubItems[1].Text);
                dictItems[strEntry][nKind].Add(lviItem.SubItems[2].Text);
            }

            // The count is read before Clear, which also empties CheckedItems.
            int nChecked = m_lvResults.CheckedItems.Count;
            int nNotRemoved = 0;
            string strBackupFolder = Application.StartupPath + "\\Backup\\";
            // After cleaning, the list shows only what is left.
            m_lvResults.Items.Clear();
            foreach (string strEntry in arrEntries)
            {
                ArrayList[] arrItems = dictItems[strEntry];
                // The entry is passed by its shown name, with spaces. The result holds three
                // List<string> in s_arrKinds order with the items that stayed.
                ArrayList arrNotRemoved = m_Controller.RemoveEntries(arrItems[0], arrItems[1], arrItems[2],
                    m_chkBackup.Checked, strEntry, strBackupFolder);
                for (int i = 0; i < s_arrKinds.Length; i++)
                {
                    foreach (string strItem in (List<string>)arrNotRemoved[i])
                    {
                        AddResult(strEntry, s_arrKinds[i], strItem);
                        nNotRemoved++;
                    }
                }
            }
            // For example, with 5 rows checked and 1 left over, this shows "4 items removed, 1 not
            // removed."
            m_lblStatus.Text = (nChecked - nNotRemoved) + " items removed, " + nNotRemoved + " not removed.";
        }

        private void AddResult(string pstrEntry, string pstrKind, string pstrPath)
        {
            ListViewItem lviItem = new ListViewItem(new string[] { pstrEntry, pstrKind, pstrPath });
            // Rows start checked, so the next Clean retries the leftovers without the user
            // checking them again.
            lviItem.Checked = true;
            m_lvResults.Items.Add(lviItem);
        }
    }
}
