/*
 * Hosts the editor window: it owns the document's tilesets, a separate Global tileset, the object
 * list and the atlas bitmap. A DatFile made in the constructor reads and writes them through the
 * public getters and calls back into ClearEverything, TryLoadAtlas and RefreshAllViews. Every load
 * runs inside LoadWith, whose _bLoading flag stops control events from marking the document
 * modified, and whose _bFileRead flag, raised by ClearEverything, decides whether the result
 * counts as saved. Changing the sprite size or Show Used redraws the atlas grid, and picking a
 * sprite in the tree starts a 20 ms timer that plays its frames in the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Definer
{
    public class MainForm : Form
    {
        private DatFile _objDatFile;
        private List<Tileset> _lstTilesets = new List<Tileset>();
        private List<GbObj> _lstObjects = new List<GbObj>();
        /// <summary>
        /// Kept outside _lstTilesets; the tree and the Show Used marks add it after the named
        /// tilesets.
        /// </summary>
        private Tileset _tsGlobal = new Tileset("Global");
        /// <summary>
        /// The loaded image, never drawn on, because RedrawAtlas paints on a copy; null means there
        /// is no atlas.
        /// </summary>
        private Bitmap _bmpAtlas;
        /// <summary>
        /// The sprite the timer steps; TreeSelected sets it and ClearEverything leaves it as it is.
        /// </summary>
        private Sprite _spPlaying;
        /// <summary>
        /// True only inside LoadWith, so controls that a load sets do not mark the document
        /// modified.
        /// </summary>
        private bool _bLoading;
        /// <summary>
        /// Raised by ClearEverything during a load; it tells LoadWith that a file was really read.
        /// </summary>
        private bool _bFileRead;

        /// <summary>
        /// Both start disabled; the tests show that a change enables them and MarkSaved disables
        /// them again.
        /// </summary>
        private ToolStripMenuItem _mnuSave = new ToolStripMenuItem("&Save") { Enabled = false };
        private ToolStripButton _btnSaveAll = new ToolStripButton("Save All") { Enabled = false };
        private ToolStripStatusLabel _lblStatus = new ToolStripStatusLabel();
        /// <summary>
        /// A Minimum of 1 keeps the grid loops in RedrawAtlas from stepping by zero; these two
        /// values set the cell size for the grid, the marks and the preview.
        /// </summary>
        private NumericUpDown _nudSpriteWidth = new NumericUpDown() { Minimum = 1, Maximum = int.MaxValue, Value = 32 };
        private NumericUpDown _nudSpriteHeight = new NumericUpDown() { Minimum = 1, Maximum = int.MaxValue, Value = 32 };
        private CheckBox _chkShowUsed = new CheckBox() { Text = "Show Used", AutoSize = true };
        private TreeView _tvData = new TreeView() { Dock = DockStyle.Left, Width = 360 };
        private PictureBox _picPreview = new PictureBox() { Name = "picPreview", Size = new Size(96, 96), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        private PictureBox _picAtlas = new PictureBox() { Name = "picAtlas", SizeMode = PictureBoxSizeMode.AutoSize };
        /// <summary>
        /// Each tick passes its 20 ms to Sprite.Step, so a Delay of 200 takes ten ticks.
        /// </summary>
        private Timer _tmrPreview = new Timer() { Interval = 20 };

        public Settings Settings { get; set; } = new Settings();
        // Set by PrefsFile.LoadUserPrefs; reopened once the form holds its DatFile.
        public string LastOpenedFile { get; set; } = "";

        public MainForm()
        {
            Text = "Definer";
            Size = new Size(1000, 700);
            ToolStripMenuItem mnuFile = new ToolStripMenuItem("&File");
            mnuFile.DropDownItems.Add("&Open...", null, (s, e) => OpenFile());
            mnuFile.DropDownItems.Add(_mnuSave);
            mnuFile.DropDownItems.Add("Save &As...", null, (s, e) => _objDatFile.SaveAll(true));
            mnuFile.DropDownItems.Add("Load A&tlas...", null, (s, e) => LoadAtlasFromUser());
            mnuFile.DropDownItems.Add("E&xit", null, (s, e) => Close());
            _mnuSave.Click += (s, e) => _objDatFile.SaveAll(false);
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(mnuFile);
            ToolStrip tools = new ToolStrip();
            tools.Items.Add(_btnSaveAll);
            StatusStrip status = new StatusStrip();
            status.Items.Add(_lblStatus);
            FlowLayoutPanel pnlTop = new FlowLayoutPanel() { Dock = DockStyle.Top, Height = 104 };
            pnlTop.Controls.AddRange(new Control[] { new Label() { Text = "Sprite width", AutoSize = true }, _nudSpriteWidth,
                new Label() { Text = "Sprite height", AutoSize = true }, _nudSpriteHeight, _chkShowUsed, _picPreview });
            Panel pnlAtlas = new Panel() { Dock = DockStyle.Fill, AutoScroll = true };
            pnlAtlas.Controls.Add(_picAtlas);
            // Docked in reverse order of adding: the filling atlas panel goes first.
            Controls.AddRange(new Control[] { pnlAtlas, _tvData, pnlTop, tools, menu, status });
            MainMenuStrip = menu;

            _nudSpriteWidth.ValueChanged += ControlChanged;
            _nudSpriteHeight.ValueChanged += ControlChanged;
            _chkShowUsed.CheckedChanged += ControlChanged;
            _tvData.AfterSelect += TreeSelected;
            _tmrPreview.Tick += (s, e) => _spPlaying.Step(_tmrPreview.Interval);
            // Closing is cancelled whenever CheckPromptToSave returns false.
            FormClosing += (s, e) => e.Cancel = !_objDatFile.CheckPromptToSave();

            _objDatFile = new DatFile(this);
            _btnSaveAll.Click += _objDatFile._btnSaveAll_Click;
            // File.Exists is false for an empty path, so with no remembered file nothing opens;
            // going through LoadWith makes a reopened file count as saved.
            if (File.Exists(LastOpenedFile))
            {
                LoadWith(() => _objDatFile.LoadFilePath(LastOpenedFile));
            }
        }

        public string GetProgramVersion()
        {
            return "1.0";
        }

        public void SetStatus(string strStatus)
        {
            _lblStatus.Text = strStatus;
        }

        /// <summary>
        /// These return the form's own controls, so setting a value through them fires the same
        /// events a user would; the tests set the sprite width this way.
        /// </summary>
        public ToolStripMenuItem GetSaveToolStripMenuItem()
        {
            return _mnuSave;
        }

        public ToolStripButton GetSaveAllButton()
        {
            return _btnSaveAll;
        }

        public CheckBox GetShowUsed()
        {
            return _chkShowUsed;
        }

        public NumericUpDown GetNudSpriteWidth()
        {
            return _nudSpriteWidth;
        }

        public NumericUpDown GetNudSpriteHeight()
        {
            return _nudSpriteHeight;
        }

        /// <summary>
        /// These return the live lists and tileset, not copies, so whatever a load puts in them is
        /// exactly what the tree and the atlas draw.
        /// </summary>
        public List<Tileset> GetTilesets()
        {
            return _lstTilesets;
        }

        public List<GbObj> GetObjects()
        {
            return _lstObjects;
        }

        public Tileset GetGlobalTileset()
        {
            return _tsGlobal;
        }

        /// <summary>
        /// Nothing is loaded when CheckPromptToSave returns false.
        /// </summary>
        private void OpenFile()
        {
            if (_objDatFile.CheckPromptToSave())
            {
                LoadWith(_objDatFile.LoadAll);
            }
        }

        /// <summary>
        /// Runs a load with the control events quiet; a file that was read is marked saved, which
        /// names it in the title, and a load that throws is shown with what it read so far.
        /// </summary>
        private void LoadWith(Action actLoad)
        {
            // Both flags are reset first so that no state from an earlier load carries into this
            // one.
            _bLoading = true;
            _bFileRead = false;
            try
            {
                actLoad();
                // A load that never reaches ClearEverything, such as one given an empty path,
                // leaves the modified state as it was.
                if (_bFileRead)
                {
                    _objDatFile.MarkSaved();
                }
            }
            catch (Exception ex)
            {
                // The exception is handled here and not rethrown, so _bLoading below is always
                // reset and the form stays usable.
                RefreshAllViews();
                MessageBox.Show("Failed to load file.\r\n" + ex.Message);
            }
            _bLoading = false;
        }

        /// <summary>
        /// Handles both size boxes and Show Used; during a load it only redraws.
        /// </summary>
        private void ControlChanged(object sender, EventArgs e)
        {
            if (!_bLoading)
            {
                _objDatFile.MarkModified();
            }
            RedrawAtlas();
        }

        /// <summary>
        /// DatFile clears only when it has a file to read, so a load that gets here replaces the
        /// document.
        /// </summary>
        public void ClearEverything()
        {
            // LoadWith reads this after the load to call MarkSaved.
            _bFileRead = true;
            // Stopped so that the preview no longer plays a sprite from the replaced document.
            _tmrPreview.Stop();
            _picPreview.Image = null;
            _lstTilesets.Clear();
            _lstObjects.Clear();
            _tsGlobal.Sprites.Clear();
            // With both the atlas and its path emptied, there is no atlas until the load calls
            // TryLoadAtlas with a readable file.
            _bmpAtlas = null;
            _objDatFile.LastLoadedAtlasFileLocation = "";
        }

        public void RefreshAllViews()
        {
            _tvData.BeginUpdate();
            _tvData.Nodes.Clear();
            // The Global tileset is listed last, after the named ones.
            foreach (Tileset ts in _lstTilesets.Concat(new Tileset[] { _tsGlobal }))
            {
                TreeNode tnTileset = _tvData.Nodes.Add("Tileset " + ts.Name);
                foreach (Sprite sp in ts.Sprites)
                {
                    TreeNode tnSprite = tnTileset.Nodes.Add("Sprite " + sp.Name + ", loop " + sp.Loop);
                    // Only sprite nodes carry a Tag, so only they start the preview in
                    // TreeSelected.
                    tnSprite.Tag = sp;
                    foreach (Frame f in sp.Frames)
                    {
                        tnSprite.Nodes.Add("Frame row " + f.Row + ", col " + f.Col + ", delay " + f.Delay + ", blocks L " + f.BlockL + " R " + f.BlockR + " B " + f.BlockB + " T " + f.BlockT);
                    }
                }
            }
            for (int i = 0; i < _lstObjects.Count; i++)
            {
                // Objects have no name, so they are numbered from 1 in list order.
                TreeNode tnObj = _tvData.Nodes.Add("Object " + (i + 1));
                foreach (Prop prop in _lstObjects[i].Props)
                {
                    tnObj.Nodes.Add(prop.Name + " = " + prop.Value + " (" + prop.Type + ")");
                }
            }
            _tvData.ExpandAll();
            _tvData.EndUpdate();
            // Redrawn because the Show Used marks depend on the frames just listed.
            RedrawAtlas();
        }

        private void LoadAtlasFromUser()
        {
            string strFile = Globals.GetValidUserFile(".png", "PNG (*.png)|*.png|All Files(*.*)|*.*");
            if (strFile != "")
            {
                TryLoadAtlas(strFile);
                // The document is marked modified whenever a file was chosen, even when
                // TryLoadAtlas could not read it.
                _objDatFile.MarkModified();
            }
        }

        /// <summary>
        /// Never throws: an empty path or an unreadable file leaves no atlas and says so.
        /// </summary>
        public void TryLoadAtlas(string strPath)
        {
            // Cleared first so that a failed read leaves no atlas rather than the previous one.
            _bmpAtlas = null;
            try
            {
                // The pixels are copied into a new Bitmap and the file's image is disposed, which
                // releases the lock Image.FromFile keeps on the file.
                using (Image img = Image.FromFile(strPath))
                {
                    _bmpAtlas = new Bitmap(img);
                }
                // Recorded only after a successful read, so a failure keeps the earlier location.
                _objDatFile.LastLoadedAtlasFileLocation = strPath;
                SetStatus("Loaded atlas '" + strPath + "'");
            }
            catch (Exception ex)
            {
                SetStatus("No atlas: could not load '" + strPath + "': " + ex.Message);
            }
            RedrawAtlas();
        }

        /// <summary>
        /// Shows the atlas cut into Sprite width x Sprite height cells, with every cell that a
        /// frame uses marked when Show Used is checked.
        /// </summary>
        private void RedrawAtlas()
        {
            _picAtlas.Image = null;
            if (_bmpAtlas == null)
            {
                return;
            }
            // Drawing on a copy keeps the grid lines and marks out of _bmpAtlas, so each redraw
            // starts from the loaded pixels.
            Bitmap bmp = new Bitmap(_bmpAtlas);
            int iW = (int)_nudSpriteWidth.Value;
            int iH = (int)_nudSpriteHeight.Value;
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush brUsed = new SolidBrush(Color.FromArgb(128, Color.Magenta)))
            {
                // Lines fall at every multiple of the cell size from 0: a 12 px wide atlas with a
                // width of 4 gets lines at x = 0, 4 and 8.
                for (int x = 0; x < bmp.Width; x += iW)
                {
                    g.DrawLine(Pens.Gray, x, 0, x, bmp.Height);
                }
                for (int y = 0; y < bmp.Height; y += iH)
                {
                    g.DrawLine(Pens.Gray, 0, y, bmp.Width, y);
                }
                if (_chkShowUsed.Checked)
                {
                    // Frames from every tileset are marked, the Global one included; a cell used
                    // by two frames gets the half-transparent magenta twice.
                    foreach (Frame f in _lstTilesets.Concat(new Tileset[] { _tsGlobal }).SelectMany(ts => ts.Sprites).SelectMany(sp => sp.Frames))
                    {
                        // Row and Col are cell indexes: row 0, col 1 with 4x4 cells fills the
                        // square from (4,0) to (8,4).
                        g.FillRectangle(brUsed, f.Col * iW, f.Row * iH, iW, iH);
                    }
                }
            }
            _picAtlas.Image = bmp;
        }

        private void TreeSelected(object sender, TreeViewEventArgs e)
        {
            _picPreview.Image = null;
            // A node without a Sprite tag gives null here, which stops the timer and leaves the
            // preview empty.
            _spPlaying = e.Node.Tag as Sprite;
            _tmrPreview.Enabled = _spPlaying != null;
            if (_spPlaying != null)
            {
                // Start shows the first frame at once instead of after the first tick.
                _spPlaying.Start();
            }
        }

        /// <summary>
        /// Draws the frame's atlas cell (Col x Sprite width, Row x Sprite height) in the preview.
        /// </summary>
        public void UpdateSpriteFrameDelegate(Frame f)
        {
            int iW = (int)_nudSpriteWidth.Value;
            int iH = (int)_nudSpriteHeight.Value;
            // Sized to one cell; with no atlas it stays an empty bitmap.
            Bitmap bmp = new Bitmap(iW, iH);
            if (_bmpAtlas != null)
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // With 4x4 cells, a frame at row 0, col 2 copies source pixels 8 to 11 across
                    // and 0 to 3 down; the 96x96 Zoom box scales the result up.
                    g.DrawImage(_bmpAtlas, new Rectangle(0, 0, iW, iH), new Rectangle(f.Col * iW, f.Row * iH, iW, iH), GraphicsUnit.Pixel);
                }
            }
            _picPreview.Image = bmp;
        }
    }
}
