using System.IO;
using System.Windows.Forms;

namespace Driver_Sweeper.Utilities
{
    /// <summary>
    /// Removes what an update leaves behind in the program folder.
    /// </summary>
    public class WebUpdateComponent
    {
        public void CleanUp()
        {
            // An update keeps its downloaded files in the Update folder
            string strUpdateFolder = Application.StartupPath + "\\Update";
            if (Directory.Exists(strUpdateFolder))
            {
                // A folder that cannot go now is deleted at the next start-up
                DirectoryManagement objDirectoryManagement = new DirectoryManagement();
                objDirectoryManagement.RemoveDirectory(strUpdateFolder);
            }
        }
    }
}
