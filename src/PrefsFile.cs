/*
 * Keeps the backup settings and the last opened file between runs in a three-line prefs.txt under
 * the ApplicationData folder. Loading fills the form's Settings and LastOpenedFile, and saving
 * writes back from Settings and the DatFile's current file name. A failure in either direction is
 * shown in the status bar instead of being thrown.
 */
using System;
using System.IO;

namespace Definer
{
    /// <summary>
    /// The user's prefs, one value a line: AlwaysSaveBackup, BackupLocation, the current file.
    /// </summary>
    public class PrefsFile
    {
        private MainForm _objMainForm;
        private DatFile _objDatFile;
        private string _strPrefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Definer", "prefs.txt");

        public PrefsFile(MainForm mf, DatFile df)
        {
            _objMainForm = mf;
            _objDatFile = df;
        }

        /// <summary>
        /// Restores the Settings and hands the last file to the form, which reopens it once it
        /// holds its DatFile.
        /// </summary>
        public void LoadUserPrefs()
        {
            try
            {
                if (File.Exists(_strPrefsPath))
                {
                    string[] lines = File.ReadAllLines(_strPrefsPath);
                    bool b;
                    // A missing or short file throws at the first index past its end, which the
                    // catch below reports, but lines already read stay applied: a two-line file
                    // sets both settings and no last file. A first line that is not a bool keeps
                    // the default.
                    if (Boolean.TryParse(lines[0], out b))
                    {
                        _objMainForm.Settings.AlwaysSaveBackup = b;
                    }
                    _objMainForm.Settings.BackupLocation = lines[1];
                    _objMainForm.LastOpenedFile = lines[2];
                }
            }
            catch (Exception ex)
            {
                _objMainForm.SetStatus("Failed to read prefs '" + _strPrefsPath + "': " + ex.Message);
            }
        }

        public void SaveUserPrefs()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_strPrefsPath));
                File.WriteAllLines(_strPrefsPath, new string[] { _objMainForm.Settings.AlwaysSaveBackup.ToString(), _objMainForm.Settings.BackupLocation, _objDatFile.GetCurrentFileName() });
            }
            catch (Exception ex)
            {
                _objMainForm.SetStatus("Failed to save prefs '" + _strPrefsPath + "': " + ex.Message);
            }
        }
    }
}
