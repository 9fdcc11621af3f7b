using System.IO;
using System.Windows.Forms;

namespace Definer
{
    public static class Globals
    {
        /// <summary>
        /// Asks for an existing file; returns its path, or "" when the user cancels.
        /// </summary>
        public static string GetValidUserFile(string strDefaultExt, string strFilter)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = strDefaultExt;
            ofd.Filter = strFilter;
            ofd.CheckFileExists = true;
            if (ofd.ShowDialog() == DialogResult.OK && File.Exists(ofd.FileName))
            {
                return ofd.FileName;
            }
            return "";
        }
    }
}
