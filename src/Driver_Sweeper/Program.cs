/*
 * Starts the windowed application and turns command-line arguments into preselected entries. If
 * the first argument is -afterupdate, the update cleanup runs first. Each argument, with leading
 * dashes removed and spaces turned into underscores, is kept if it names a known entry, but it is
 * passed on with its spaces; for example, "-Some Name" matches Some_Name and passes "Some Name".
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Driver_Sweeper.GUI;
using Driver_Sweeper.Utilities;

namespace Driver_Sweeper
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Check if we're running after an update procedure
            List<string> arrCmdInput = new List<string>();
            if (args.Length > 0)
            {
                if (args[0] == "-afterupdate")
                {
                    WebUpdateComponent updateComponent = new WebUpdateComponent();
                    updateComponent.CleanUp();
                }
                Content ctDSCont = new Content();
                List<string> entries = ctDSCont.GetContentEntries();
                foreach (string curArg in args)
                {
                    if (entries.Contains(curArg.TrimStart('-').Replace(' ', '_')))
                        arrCmdInput.Add(curArg.TrimStart('-'));
                }
            }
            Application.Run(new Main(arrCmdInput));
        }
    }
}
