/*
 * Saves and loads the editor's whole document as a line-based text file of space-separated tokens,
 * where double quotes group text that may hold spaces and '#' starts a comment. To save, SaveAll
 * gets a file name (prompting if needed), has WriteAllSprites build the text, writes it and an
 * optional timestamped backup, then calls MarkSaved. To load, LoadFilePath clears the form, splits
 * the file into tokens one character at a time and passes each line's tokens to ProcessReadLine.
 * ProcessReadLine dispatches on the first token and builds tilesets, sprites and objects through
 * three "currently loading" fields that carry state from one line to the next. MarkModified and
 * MarkSaved keep _bSaved, the window title and the save controls in step, and CheckPromptToSave
 * reads that flag before work is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;


namespace Definer
{
    public class DatFile
    {
        /// <summary>
        /// Path shown in the title and reused by plain saves; a cancelled save dialog sets it to
        /// "".
        /// </summary>
        private string _strCurrentFileName = "";
        /// <summary>
        /// Starts true, so an untouched editor never asks to save.
        /// </summary>
        private bool _bSaved = true;
        public string LastLoadedAtlasFileLocation { get; set; } = "";

        /// <summary>
        /// Written as CFREV on each save.
        /// </summary>
        private int _iRevisionNumber = 1;
        /// <summary>
        /// These three are non-null only between a begin keyword and its end keyword while a file
        /// is parsed.
        /// </summary>
        private Sprite _curSpriteLoading;
        private Tileset _curTilesetLoading;
        private GbObj _curObjLoading;
        private MainForm _objMainForm;
        private PrefsFile _objPrefsFile;

        public string GetCurrentFileName()
        {
            return _strCurrentFileName;
        }

        public DatFile(MainForm mf)
        {
            _objMainForm = mf;
            // _objMainForm is set first because the prefs object is built with the form, and prefs
            // are loaded as soon as this object exists.
            _objPrefsFile = new PrefsFile(mf, this);
            _objPrefsFile.LoadUserPrefs();
        }

        public void _btnSaveAll_Click(object sender, EventArgs e)
        {
            SaveAll(false);
        }

        public void MarkModified()
        {
            _bSaved = false;
            // The trailing "*" marks unsaved changes; MarkSaved writes the title again without it.
            _objMainForm.Text = "Definer - " + _strCurrentFileName + "*";
            _objMainForm.GetSaveToolStripMenuItem().Enabled = true;
            _objMainForm.GetSaveAllButton().Enabled = true;
        }

        public void MarkSaved()
        {
            _bSaved = true;
            _objMainForm.Text = "Definer - " + _strCurrentFileName;
            _objMainForm.GetSaveAllButton().Enabled = false;
            _objMainForm.GetSaveToolStripMenuItem().Enabled = false;
            // User prefs are written after each successful save.
            _objPrefsFile.SaveUserPrefs();

        }

        /// <summary>
        /// Returns the stored name, or asks for one when none is stored or bForcePrompt is set. A
        /// cancelled dialog returns "" and also clears the stored name.
        /// </summary>
        string GetSaveFileName(bool bForcePrompt)
        {
            // Starts empty, so the first plain save of a new document prompts for a name.
            if (string.IsNullOrEmpty(_strCurrentFileName)||(bForcePrompt))
            {
                _strCurrentFileName = GetSaveFileNameFromUser();
            }
            return _strCurrentFileName;
        }

        string GetSaveFileNameFromUser()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            // With DefaultExt set, a name typed without an extension gets ".dat" added.
            sfd.AddExtension = true;
            sfd.DefaultExt = ".dat";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                return sfd.FileName;
            }
            return "";
        }

        /// <summary>
        /// Returns true only when the main file and, if enabled, the backup were both written. Any
        /// exception shows a message and returns false without calling MarkSaved, so the document
        /// stays marked modified even if the main file was already written.
        /// </summary>
        public bool SaveAll(bool bForcePrompt)
        {
            bool bSaved = false;
            try
            {
                string strSaveFile = GetSaveFileName(bForcePrompt);
                if (string.IsNullOrEmpty(strSaveFile))
                {
                    return false;
                }
                StringBuilder sb = new StringBuilder();
                WriteAllSprites(sb);
                File.WriteAllText(strSaveFile, sb.ToString());
                _objMainForm.SetStatus("Saved '" + strSaveFile +"'");

                if(_objMainForm.Settings.AlwaysSaveBackup)
                {
                    // Path.Combine returns BackupLocation unchanged when it is rooted; otherwise
                    // the backup folder is relative to the saved file's folder.
                    string strBackupDir = Path.Combine(Path.GetDirectoryName(strSaveFile),_objMainForm.Settings.BackupLocation);
                    if (!Directory.Exists(strBackupDir))
                    {
                        Directory.CreateDirectory(strBackupDir);
                    }
                    // Saving "a.dat" gives "a_backup_<yyyy.MM.dd.HH.mm.ss>.dat". The stamp is to
                    // the second, so two saves in the same second write the same backup name and
                    // the second overwrites the first.
                    string backupFile = Path.Combine(strBackupDir, Path.GetFileNameWithoutExtension(strSaveFile) + "_backup_"+DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss") + Path.GetExtension(strSaveFile));
                    File.WriteAllText(backupFile, sb.ToString());
                    _objMainForm.SetStatus("Saved Backup'" + backupFile+ "'");
                }
                MarkSaved();
                bSaved = true;
            }
            catch(Exception ex)
            {
                MessageBox.Show("Failed to save file.\r\n " + ex.ToString());
            }
            return bSaved;
        }

        /// <summary>
        /// Returns true when the caller may go on and discard the current document. Yes forces the
        /// save dialog even for a document that already has a name, and returns false if that save
        /// fails or is cancelled.
        /// </summary>
        public bool CheckPromptToSave()
        {
            if (!_bSaved)
            {
                DialogResult dlgResult = MessageBox.Show("Changes have been made which have not been saved. Would you like to save?", "Save?", MessageBoxButtons.YesNoCancel);
                if (dlgResult == DialogResult.Yes)
                {

                    return SaveAll(true);
                } else if (dlgResult == DialogResult.No) {
                    return true;
                } else if (dlgResult == DialogResult.Cancel) {
                    return false;
                }
            }
            return true;
        }

        public void LoadAll()
        {
            // Whatever path comes back is passed on; an empty one makes LoadFilePath skip parsing.
            string strFileToLoad = Globals.GetValidUserFile(".dat", "DAT (*.dat)|*.dat|TXT (*.txt)|*.txt|All Files(*.*)|*.*");
            _objMainForm.SetStatus("User file = " + strFileToLoad);
            LoadFilePath(strFileToLoad);
        }

        public void LoadFilePath(string file)
        {
            // Reset before each parse, so a parse that threw part way through does not leave a
            // half-built tileset, sprite or object to trip the null checks of this load.
            _curSpriteLoading = null;
            _curTilesetLoading = null;
            _curObjLoading = null;

            // An empty path (a cancelled dialog) leaves the editor as it is; the prefs are still
            // saved below.
            if (file != "")
            {
                // No exception is caught here, so a read or parse error leaves the form cleared
                // and holding only what was built so far, and skips the view refresh and prefs
                // save at the end.
                _objMainForm.ClearEverything();
                List<string> lstTokens = new List<string>();
                string curtoken = "";
                // Set before reading, so later plain saves go to this file even if parsing fails.
                _strCurrentFileName = file;

                string strRest = File.ReadAllText(file);
                // Inside quotes every character is kept, including spaces, '#', '\r' and '\n'. For
                // example, CFATLF "" gives the tokens ["CFATLF", ""], so an empty quoted value
                // still fills tokens[1].
                Boolean bInsideQuote = false;
                // The loop consumes one character per pass, so a token ends at an unquoted space
                // or newline and a line is handed to ProcessReadLine only when its '\n' is
                // reached; a last line with no trailing newline is handed on after the loop.
                for (/*strRest is already set to entire file*/; strRest.Length > 0; strRest = strRest.Substring(1))
                {
                    char c = strRest[0];
                    if (c == '\"')
                    {
                        bInsideQuote = !bInsideQuote;
                        //don't include quotes in token.
                        continue;
                    }

                    if (bInsideQuote)
                    {
                        curtoken += c.ToString();
                    }
                    else if (c == '#')
                    {//skip the rest of the line
                        // Stops just before the '\n', so the loop's step leaves it for the next
                        // pass, which still ends the line, flushing the tokens read before the
                        // '#'.
                        while (strRest.Length > 1 && strRest[1] != '\n')
                        {
                            strRest = strRest.Substring(1);
                        }
                        curtoken = "";
                    }
                    else if (c == ' ')
                    {
                        
                        // Each space ends a token, so repeated or trailing spaces add empty
                        // tokens. For example, the CFVR line written by WriteAllSprites ends with
                        // a space and reads back as ["CFVR", version, ""].
                        lstTokens.Add(curtoken);
                        curtoken = "";
                    }
                    else if (c == '\n')
                    {
                        //new line
                        lstTokens.Add(curtoken);
                        curtoken = "";
                        // Blank lines and comment-only lines still arrive here, as the single
                        // token "", and ProcessReadLine reports them as unrecognized.
                        ProcessReadLine(lstTokens);
                        lstTokens.Clear();
                    }
                    else if (c == '\r')
                    {
                    }
                    else if (c == '\0')
                    {
                        // A NUL ends parsing; tokens already read on that line are still handed on
                        // by the check after the loop.
                        break;
                    }
                    else
                    {
                        //append letter
                        curtoken += c.ToString();
                    }
                }
                if (curtoken != "" || lstTokens.Count > 0)
                {
                    lstTokens.Add(curtoken);
                    ProcessReadLine(lstTokens);
                }
            }
            _objMainForm.RefreshAllViews();
            _objPrefsFile.SaveUserPrefs();
        }

        /// <summary>
        /// Keyword matching ignores case, so "sprb" and "SPRB" are treated alike.
        /// </summary>
        bool lcmp(string a, string b)
        {
            return a.Equals(b, StringComparison.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Throws after setting the status, so the caller stops at the failed check and the
        /// exception leaves LoadFilePath.
        /// </summary>
        void ParseError(string msg)
        {
            _objMainForm.SetStatus(msg);
            throw new Exception(msg);
        }
        /// <summary>
        /// The order written here is the order ProcessReadLine expects: settings first, then each
        /// TSB..TSE with SPRB..SPRE blocks inside, the global SPRB..SPRE blocks, then OBB..OBE
        /// objects.
        /// </summary>
        void WriteAllSprites(StringBuilder sb)
        {
            sb.Append("# Sprite .DAT file\n");
            // Written as a comment, so the reader skips the timestamp.
            sb.Append("# " + DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "\n");
            sb.Append("CFVR "+_objMainForm.GetProgramVersion() +" \n");
            sb.Append("CFREV " + _iRevisionNumber + "\n");
            // bool.ToString gives "True" or "False", which Boolean.TryParse reads back on load.
            sb.Append("CFBAK " + _objMainForm.Settings.AlwaysSaveBackup.ToString() + "\n");
            sb.Append("CFBAKL \"" + _objMainForm.Settings.BackupLocation + "\"\n");
            sb.Append("CFSHUSED " + _objMainForm.GetShowUsed().Checked.ToString() + "\n");
            sb.Append("SPRW " + (int)_objMainForm.GetNudSpriteWidth().Value + "\n");
            sb.Append("SPRH " + (int)_objMainForm.GetNudSpriteHeight().Value + "\n");
            sb.Append("CFATLF \"" + LastLoadedAtlasFileLocation + "\"\n");
            // The global tileset is visited last, so its bare SPRB blocks come after every TSE.
            foreach(Tileset ts in _objMainForm.GetTilesets().Concat(new Tileset[] { _objMainForm.GetGlobalTileset() }))
            {
                // The global tileset's sprites go outside any TSB, where the reader puts them back.
                bool bInTileset = ts != _objMainForm.GetGlobalTileset();
                if (bInTileset)
                {
                    sb.Append("TSB \"" + ts.Name+ "\"\n");
                }
                foreach(Sprite sp in ts.Sprites)
                {
                    sb.Append("SPRB \""+ sp.Name + "\"\n");
                    // The loop flag is quoted; quotes are dropped on read, so Boolean.TryParse
                    // still sees "True" or "False".
                    sb.Append("SPLP \""+sp.Loop.ToString()+"\"\n");
                    foreach(Frame f in sp.Frames)
                    {
                        // The field order is Row, Col, Delay, then BlockL, BlockR, BlockB, BlockT;
                        // the FRA reader expects these at tokens 1 through 7.
                        sb.Append("FRA " + f.Row + " " + f.Col + " " + f.Delay + " "+ f.BlockL.ToString() + " " + f.BlockR.ToString() + " " + f.BlockB.ToString() + " " + f.BlockT.ToString() +"\n");
                    }
                    sb.Append("SPRE\n");//sprite done
                }
                if (bInTileset)
                {
                    sb.Append("TSE\n");//tileset done
                }
            }
            foreach(GbObj obj in _objMainForm.GetObjects())
            {
                sb.Append("OBB\n");//start object
                foreach (Prop prop in obj.Props)
                {
                    // The OBPR reader takes the property's name, two value tokens and a type token
                    // from tokens 1 to 4 of this line.
                    sb.Append("OBPR "+Prop.Serialize(prop)+"\n"); //write prop
                }
                sb.Append("OBE\n"); // end this object
            }

            // Counts up once per save, including saves whose file write then fails, and goes on
            // from one past the CFREV read on load.
            _iRevisionNumber += 1;
        }

        /// <summary>
        /// Handles one line's tokens by its first token. Every keyword except TSE, SPRE, OBB and
        /// OBE reads tokens[1]. Tilesets, sprites and objects are added to the form only when their
        /// end keyword arrives.
        /// </summary>
        void ProcessReadLine(List<string> tokens)
        {

            if (lcmp("CFVR", tokens[0]))
            {
               // The version must match exactly as a string, with case counted, even though the
               // keyword itself is matched without case.
               if (tokens[1] != _objMainForm.GetProgramVersion())
                {//let's just fail this. don't bother with backwards compatibility
                    throw new Exception("Failure - program version mismatch: wanted " + _objMainForm.GetProgramVersion() + ", got " + tokens[1]);
                }
            }
            else if (lcmp("CFREV", tokens[0]))
            {
                int iRevision;
                if (int.TryParse(tokens[1], out iRevision))
                {
                    // For example, a file holding CFREV 7 is written back with CFREV 8 on its next
                    // save.
                    _iRevisionNumber = iRevision + 1;
                }
            }
            else if(lcmp("CFBAK",tokens[0]))
            {
                bool b;
                // For this and the other settings, a value that fails to parse leaves the current
                // setting as it is.
                if(Boolean.TryParse(tokens[1], out b))
                {
                    _objMainForm.Settings.AlwaysSaveBackup = b;
                }
            }
            else if (lcmp("CFBAKL", tokens[0]))
            {
                _objMainForm.Settings.BackupLocation = tokens[1];
            }

            else if(lcmp("CFSHUSED", tokens[0]))
            {
                bool b;
                if (Boolean.TryParse(tokens[1], out b))
                {
                    _objMainForm.GetShowUsed().Checked = b;
                }
            }
            else if(lcmp("SPRW",tokens[0]))
            {
                int numwidth;
                if (int.TryParse(tokens[1], out numwidth))
                {
                    _objMainForm.GetNudSpriteWidth().Value = numwidth;
                }
            }
            else if (lcmp("SPRH", tokens[0]))
            {
                int numheight;
                if (int.TryParse(tokens[1], out numheight))
                {
                    _objMainForm.GetNudSpriteHeight().Value = numheight;
                }
            }
            else if (lcmp("CFATLF", tokens[0]))
            {
                // The path may be empty when the file was saved before an atlas was loaded.
                _objMainForm.TryLoadAtlas(tokens[1]);
            }
            else if (lcmp("TSB", tokens[0]))
            {
                if (_curTilesetLoading != null)
                {
                    ParseError("Error parsing: current ts wasn't null.");
                }
                // The new tileset reaches the form's list only at TSE.
                _curTilesetLoading = new Tileset(tokens[1]);
            }
            else if (lcmp("TSE", tokens[0]))
            {
                if (_curTilesetLoading == null)
                {
                    ParseError("ts was null");
                }
                _objMainForm.GetTilesets().Add(_curTilesetLoading);
                _curTilesetLoading = null;
            }
            else if (lcmp("SPRB", tokens[0]))
            {
                if(_curTilesetLoading == null)
                {
                    // An SPRB outside any TSB borrows the global tileset until its SPRE.
                    _curTilesetLoading = _objMainForm.GetGlobalTileset();
                }
            
                if(_curSpriteLoading != null)
                {
                    ParseError("Error parsing: current sprite wasn't null.");
                }
                // The sprite is added to its tileset only at SPRE, after its SPLP and FRA lines.
                _curSpriteLoading = new Sprite(_objMainForm.UpdateSpriteFrameDelegate);
                _curSpriteLoading.Name = tokens[1];
            }
            else if (lcmp("SPLP", tokens[0]))
            {
                if (_curTilesetLoading == null)
                {
                    ParseError("ts was null");
                }

                if (_curSpriteLoading == null)
                {
                    ParseError("Error parsing: current sprite wa null.");
                }
                bool b;
                if (Boolean.TryParse(tokens[1], out b))
                {
                    _curSpriteLoading.Loop = b;
                }
            }
            else if (lcmp("SPRE", tokens[0]))
            {
                if (_curTilesetLoading == null)
                {
                    _curTilesetLoading = _objMainForm.GetGlobalTileset();
                }

                if(_curSpriteLoading == null)
                {
                    ParseError("Sprite was null");
                }
                _curTilesetLoading.Sprites.Add(_curSpriteLoading);
                _curSpriteLoading = null;
                // The global tileset is only borrowed for one sprite, so a TSB may follow it.
                if (_curTilesetLoading == _objMainForm.GetGlobalTileset())
                {
                    _curTilesetLoading = null;
                }
            }
            else if (lcmp("FRA", tokens[0]))
            {
                if (_curTilesetLoading== null) {
                    ParseError("ts was null");
                }

                if (_curSpriteLoading == null)
                {
                    ParseError("Sprite was null");
                }

                // Row is read from tokens[1] and Col from tokens[2]; any value that fails to parse
                // leaves the Frame's default for that field.
                Frame f = new Frame();
                int colNum,rowNum,delayNum;
                bool b = false;
                if (int.TryParse(tokens[2], out colNum))
                {
                    f.Col = colNum;
                }
                if (int.TryParse(tokens[1], out rowNum))
                {
                    f.Row = rowNum;
                }
                // A three-token line such as "FRA 2 5" gives Row 2, Col 5, Delay 200 and all four
                // block flags false.
                if (tokens.Count > 3)
                {
                    if (int.TryParse(tokens[3], out delayNum))
                    {
                        f.Delay = delayNum;
                    }
                } else
                {
                    f.Delay = 200;
                }

                //backwards compatability for old .dat files
                if(tokens.Count > 4)
                {
                    if (Boolean.TryParse(tokens[4], out b))
                    {
                        f.BlockL = b;
                    }
                    if (Boolean.TryParse(tokens[5], out b))
                    {
                        f.BlockR = b;
                    }
                    if (Boolean.TryParse(tokens[6], out b))
                    {
                        f.BlockB = b;
                    }
                    if (Boolean.TryParse(tokens[7], out b))
                    {
                        f.BlockT = b;
                    }
                } else
                {
                    f.BlockL = f.BlockR = f.BlockB = f.BlockT = false;
                }
                _curSpriteLoading.Frames.Add(f);
            }
            else if (lcmp("OBB", tokens[0]))
            {
                // An object may not start inside a sprite or inside another object.
                if (_curSpriteLoading != null)
                {
                    ParseError("Sprite was being loaded");
                }
                if (_curObjLoading != null)
                {
                    ParseError("Obj was being loaded");
                }
                _curObjLoading = new GbObj();
            }
            else if (lcmp("OBPR", tokens[0]))
            {
                if (_curObjLoading == null)
                {
                    ParseError("Obj was not being loaded!");
                }
                // tokens[2] and tokens[3] go to the value parser; tokens[4] names the property's
                // system type.
                object objVal = Prop.parsePropValue(tokens[2], tokens[3]);
                GbSystemType systype = GbObj.StringTypeToGbSystemType(tokens[4]);
                _curObjLoading.AddNewProp(tokens[1], objVal,systype);
            }
            else if (lcmp("OBE",tokens[0]))
            {
                // The same checks as OBB: no sprite may be open, and an object must be.
                if (_curSpriteLoading != null)
                {
                    ParseError("Sprite was being loaded");
                }
                if (_curObjLoading == null)
                {
                    ParseError("Obj was not defined.");
                }
                _objMainForm.GetObjects().Add(_curObjLoading);
                _curObjLoading = null;
            }

            else
            {
                // Unknown keywords only warn, so lines written by a newer format are skipped
                // rather than stopping the load.
                _objMainForm.SetStatus("Warning, unrecognized token " + tokens[0]);
            }
        }
    }
}
