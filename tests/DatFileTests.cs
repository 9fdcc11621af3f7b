/*
 * Drive a real MainForm together with the DatFile it makes for itself, feeding it .dat text and a
 * small PNG atlas written into a fresh temp folder. The cases cover reading every kind of line, a
 * saved file that reads back the same with its revision counted and a backup written, and parse
 * errors that end one load without spoiling the next. They also cover the modified flag, prefs
 * bringing the last file back at start, atlas marking, and frame stepping in the preview.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Definer;
using Xunit;

public class DatFileTests
{
    // A new folder each test, with the prefs under it, so no test reopens another's file.
    private string _strDir = Path.Combine(Path.GetTempPath(), "definer-tests", Guid.NewGuid().ToString());

    public DatFileTests()
    {
        Directory.CreateDirectory(_strDir);
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so prefs written during a test
        // stay in that test's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_strDir, "config"));
    }

    private string Write(string strName, string strText)
    {
        string strPath = Path.Combine(_strDir, strName);
        File.WriteAllText(strPath, strText);
        return strPath;
    }

    // Three 4x4 cells in a row: red, lime, blue.
    private string WriteAtlas()
    {
        string strPath = Path.Combine(_strDir, "atlas.png");
        using (Bitmap bmp = new Bitmap(12, 4))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.FillRectangle(Brushes.Red, 0, 0, 4, 4);
            g.FillRectangle(Brushes.Lime, 4, 0, 4, 4);
            g.FillRectangle(Brushes.Blue, 8, 0, 4, 4);
            bmp.Save(strPath);
        }
        return strPath;
    }

    // The DatFile that the form made for itself, as the program joins the two.
    private static DatFile DatOf(MainForm form)
    {
        // Reads the private field by its name, so renaming that field breaks every test here.
        return (DatFile)typeof(MainForm).GetField("_objDatFile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static Color CenterOf(MainForm form, string strPicture)
    {
        Bitmap bmp = (Bitmap)((PictureBox)form.Controls.Find(strPicture, true)[0]).Image;
        return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
    }

    /// <summary>
    /// Holds a comment line, a trailing comment, a sprite outside any tileset that lands in the
    /// Global tileset as glob, an empty tileset, an empty atlas path, and FRA lines with seven,
    /// three and two numbers; the two-number line keeps Frame's default Delay of 200.
    /// </summary>
    private const string Everything = "# hand written\nCFVR 1.0\nCFREV 5\nCFBAK True\nCFBAKL \"Bak\"\nCFSHUSED True\n" +
        "SPRW 32 # cell width\nSPRH 16\nCFATLF \"\"\nSPRB \"glob\"\nFRA 0 0 50\nSPRE\nTSB \"walls\"\nSPRB \"torch\"\nSPLP \"True\"\n" +
        "FRA 1 2 300 True False True False\nFRA 0 1 100\nFRA 3 4\nSPRE\nTSE\nTSB \"floors\"\nTSE\n" +
        "OBB\nOBPR \"hp\" System.Int32 \"10\" Int\nOBPR \"speed\" System.Single \"1.5\" Float\nOBE\n" +
        "OBB\nOBPR \"solid\" System.Boolean \"True\" Bool\nOBPR \"name\" System.String \"big door\" String\nOBE";

    [Fact]
    public void LoadReadsEveryKindOfLineAndCancelKeepsIt()
    {
        MainForm form = new MainForm();
        DatFile dat = DatOf(form);
        string strFile = Write("all.dat", Everything);
        dat.LoadFilePath(strFile);

        Assert.True(form.Settings.AlwaysSaveBackup);
        Assert.Equal("Bak", form.Settings.BackupLocation);
        Assert.True(form.GetShowUsed().Checked);
        Assert.Equal(32, form.GetNudSpriteWidth().Value);
        Assert.Equal(16, form.GetNudSpriteHeight().Value);
        Assert.Equal(new[] { "walls", "floors" }, form.GetTilesets().Select(ts => ts.Name));
        Sprite sp = form.GetTilesets()[0].Sprites.Single();
        Assert.Equal("torch", sp.Name);
        Assert.True(sp.Loop);
        Frame f = sp.Frames[0];
        Assert.Equal(new object[] { 1, 2, 300, true, false, true, false }, new object[] { f.Row, f.Col, f.Delay, f.BlockL, f.BlockR, f.BlockB, f.BlockT });
        Assert.Equal(new[] { 100, 200 }, sp.Frames.Skip(1).Select(fr => fr.Delay));
        Assert.Equal("glob", form.GetGlobalTileset().Sprites.Single().Name);
        Assert.Equal(2, form.GetObjects().Count);
        Assert.Equal("big door", form.GetObjects()[1].Props[1].Value);

        // An empty path changes nothing: the tilesets and the current file name stay as the load
        // above left them.
        dat.LoadFilePath("");
        Assert.Equal(2, form.GetTilesets().Count);
        Assert.Equal(strFile, dat.GetCurrentFileName());
    }

    [Fact]
    public void SaveReloadsToTheSameDataWithTheRevisionCountedAndABackup()
    {
        MainForm form = new MainForm();
        DatFile dat = DatOf(form);
        string strFile = Write("all.dat", Everything);
        dat.LoadFilePath(strFile);
        // The file starts at CFREV 5, so one save writes 6.
        Assert.True(dat.SaveAll(false));

        string strSaved = File.ReadAllText(strFile);
        Assert.Contains("CFREV 6\n", strSaved);
        // CFBAKL gives the relative location Bak, so the single backup lands in Bak beside the
        // file and holds the same text as the file.
        Assert.Equal(strSaved, File.ReadAllText(Directory.GetFiles(Path.Combine(_strDir, "Bak")).Single()));

        MainForm formAgain = new MainForm();
        DatOf(formAgain).LoadFilePath(strFile);
        Frame[] frames = form.GetTilesets()[0].Sprites[0].Frames.ToArray();
        Frame[] framesAgain = formAgain.GetTilesets()[0].Sprites[0].Frames.ToArray();
        // Anonymous types compare by value, so each frame is matched field by field, in order.
        Assert.Equal(frames.Select(f => new { f.Row, f.Col, f.Delay, f.BlockL, f.BlockR, f.BlockB, f.BlockT }),
            framesAgain.Select(f => new { f.Row, f.Col, f.Delay, f.BlockL, f.BlockR, f.BlockB, f.BlockT }));
        Assert.Equal(new[] { "walls", "floors" }, formAgain.GetTilesets().Select(ts => ts.Name));
        Assert.Equal(50, formAgain.GetGlobalTileset().Sprites.Single().Frames.Single().Delay);
        // The values come back typed from the type names in OBPR: int 10, float 1.5f, a bool and a
        // string.
        Assert.Equal(new object[] { 10, 1.5f, true, "big door" }, formAgain.GetObjects().SelectMany(o => o.Props).Select(p => p.Value));
        Assert.Equal(new[] { "Int", "Float", "Bool", "String" }, formAgain.GetObjects().SelectMany(o => o.Props).Select(p => p.Type.ToString()));
    }

    /// <summary>
    /// The cases are a version other than 1.0, an object started while a sprite is still open, and
    /// an unknown prop type name.
    /// </summary>
    [Theory]
    [InlineData("CFVR 9.9\n", "wanted 1.0, got 9.9")]
    [InlineData("TSB \"a\"\nSPRB \"s\"\nOBB\n", "Sprite was being loaded")]
    [InlineData("OBB\nOBPR \"a\" System.Int32 \"1\" Number\n", "Number")]
    public void ParseErrorsEndTheLoadAndTheNextGoodFileStillLoads(string strBad, string strMessage)
    {
        MainForm form = new MainForm();
        DatFile dat = DatOf(form);
        Exception ex = Assert.ThrowsAny<Exception>(() => dat.LoadFilePath(Write("bad.dat", strBad)));
        Assert.Contains(strMessage, ex.Message);

        // The same form then loads a good file and holds only that file's data, with nothing left
        // from the failed load.
        dat.LoadFilePath(Write("good.dat", "TSB \"t\"\nSPRB \"s\"\nSPRE\nTSE\nOBB\nOBE\n"));
        Assert.Equal("s", form.GetTilesets().Single().Sprites.Single().Name);
        Assert.Single(form.GetObjects());
    }

    [Fact]
    public void ChangingSpriteWidthMarksModifiedAndMarkSavedClearsIt()
    {
        MainForm form = new MainForm();
        DatFile dat = DatOf(form);
        Assert.Equal("", dat.GetCurrentFileName());

        // Setting Value fires ValueChanged, and outside a load ControlChanged marks the document
        // modified; with no file, the title ends in just the star.
        form.GetNudSpriteWidth().Value = 40;
        Assert.Equal("Definer - *", form.Text);
        Assert.True(form.GetSaveToolStripMenuItem().Enabled);
        Assert.True(form.GetSaveAllButton().Enabled);

        dat.MarkSaved();
        Assert.Equal("Definer - ", form.Text);
        Assert.False(form.GetSaveToolStripMenuItem().Enabled);
        Assert.False(form.GetSaveAllButton().Enabled);
    }

    [Fact]
    public void PrefsComeBackAndTheLastFileReopensAtStart()
    {
        string strFile = Write("all.dat", Everything);
        // A first form loads the file; the new form below is expected to start with its settings
        // restored and the file already open.
        DatOf(new MainForm()).LoadFilePath(strFile);

        MainForm form = new MainForm();
        Assert.True(form.Settings.AlwaysSaveBackup);
        Assert.Equal("Bak", form.Settings.BackupLocation);
        Assert.Equal("Definer - " + strFile, form.Text);
        Assert.Equal(2, form.GetTilesets().Count);
    }

    [Fact]
    public void AtlasShowsUsedCellsAndIsSavedWhileAMissingOneStillLoadsTheRest()
    {
        string strAtlas = WriteAtlas();
        MainForm form = new MainForm();
        DatFile dat = DatOf(form);
        // The atlas is 12x4 with 4x4 cells and Show Used on. FRA 0 1 uses the lime cell, so its
        // pixel (6, 2) is tinted, while the red (2, 2) and the blue (10, 2) lie off the grid lines
        // at x = 0, 4 and 8 and stay as drawn.
        string strFile = Write("atlas.dat", "SPRW 4\nSPRH 4\nCFSHUSED True\nCFATLF \"" + strAtlas + "\"\nTSB \"t\"\nSPRB \"s\"\nFRA 0 1\nSPRE\nTSE\n");
        dat.LoadFilePath(strFile);
        Bitmap bmpShown = (Bitmap)((PictureBox)form.Controls.Find("picAtlas", true)[0]).Image;
        Assert.NotEqual(Color.Lime.ToArgb(), bmpShown.GetPixel(6, 2).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), bmpShown.GetPixel(2, 2).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), bmpShown.GetPixel(10, 2).ToArgb());
        dat.SaveAll(false);
        // The atlas path read from CFATLF is written back on save.
        Assert.Contains("CFATLF \"" + strAtlas + "\"\n", File.ReadAllText(strFile));

        // The atlas file does not exist, yet the tileset still loads and the atlas box is left
        // empty.
        dat.LoadFilePath(Write("missing.dat", "CFATLF \"" + Path.Combine(_strDir, "none.png") + "\"\nTSB \"t\"\nTSE\n"));
        Assert.Single(form.GetTilesets());
        Assert.Null(((PictureBox)form.Controls.Find("picAtlas", true)[0]).Image);
    }

    [Fact]
    public void SpritePreviewStepsThroughFramesAndWrapsOnlyWhenLooping()
    {
        string strAtlas = WriteAtlas();
        MainForm form = new MainForm();
        // Three 100 ms frames over the red, lime and blue cells, with looping on.
        DatOf(form).LoadFilePath(Write("anim.dat", "SPRW 4\nSPRH 4\nCFATLF \"" + strAtlas + "\"\nTSB \"t\"\nSPRB \"s\"\nSPLP \"True\"\nFRA 0 0 100\nFRA 0 1 100\nFRA 0 2 100\nSPRE\nTSE\n"));
        Sprite sp = form.GetTilesets()[0].Sprites[0];
        Func<int> previewColor = () => CenterOf(form, "picPreview").ToArgb();

        sp.Start();
        Assert.Equal(Color.Red.ToArgb(), previewColor());
        // 50 ms is short of the 100 ms Delay; the next 50 reaches it and shows lime, each 100
        // after that moves one frame, and the step after blue wraps to red.
        sp.Step(50);
        Assert.Equal(Color.Red.ToArgb(), previewColor());
        sp.Step(50);
        Assert.Equal(Color.Lime.ToArgb(), previewColor());
        sp.Step(100);
        Assert.Equal(Color.Blue.ToArgb(), previewColor());
        sp.Step(100);
        Assert.Equal(Color.Red.ToArgb(), previewColor());

        // Without Loop, the third step finds the last frame and returns, so blue stays.
        sp.Loop = false;
        sp.Start();
        sp.Step(100);
        sp.Step(100);
        sp.Step(100);
        Assert.Equal(Color.Blue.ToArgb(), previewColor());
    }
}
