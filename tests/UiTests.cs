/*
 * Tests application-wide services: settings saved to XML and loaded, Dynamo property descriptions,
 * the undo queue's level limit and redo, colour and distance conversions, the property browser's
 * saved layout, debug flags, EventProxy wiring, SafeInvokeEvent, image filters, theme renderers
 * and the multi-select tree. The static constructor runs Program.InitSettings before the first
 * test, and tests that rely on AppSettings depend on that. Tests that change the global theme or
 * debug flags set them again before they end.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using DrateVik;
using QuavaFen;
using Xunit;

public class UiTests
{
    // The start's settings joins (Program.InitSettings), once per test run.
    static UiTests()
    {
        // InitSettings is private to the program, so it is found by reflection and invoked with no
        // arguments.
        typeof(MainForm).Assembly.GetType("DrateVik.Program").GetMethod("InitSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    /// <summary>
    /// A fake undo client whose whole document is one int, kept as the content of the state's Doc
    /// element; LoadUndo casts that element back to int.
    /// </summary>
    class Client : IUndoClient
    {
        public int Doc;
        public bool DocChanged { get; set; }
        public UndoState SaveUndo() => new UndoState { Doc = new XElement("Doc", Doc) };
        public void LoadUndo(UndoState state) => Doc = (int)state.Doc;
    }

    [Fact]
    public void SettingsAreSavedAndReloaded()
    {
        // The current theme is kept so that finally restores it both in memory and in the saved
        // file.
        var theme = ColorThemes.Theme;
        try
        {
            ColorThemes.Theme = ColorThemes.Themes.Chocolate;
            AppSettings.SaveSettings();
            // The test expects the settings file next to the user's local app-data folder, in its
            // parent directory.
            var file = Path.Combine(Path.GetDirectoryName(Application.LocalUserAppDataPath), "Settings.xml");
            Assert.Contains("<Theme>Chocolate</Theme>", new XmlSettings(file)["Settings"]);
            ColorThemes.Theme = ColorThemes.Themes.Light;
            // Loading has to bring back Chocolate over the Light set just before.
            AppSettings.LoadSettings();
            Assert.Equal(ColorThemes.Themes.Chocolate, ColorThemes.Theme);
        }
        finally
        {
            ColorThemes.Theme = theme;
            AppSettings.SaveSettings();
        }
    }

    [Fact]
    public void DynamoEditsItsObjectsProperties()
    {
        // Described by the DynInfo XML of ColorThemes: only its two members, under their display names.
        var options = ColorThemes.ThemeOptions;
        var props = TypeDescriptor.GetProperties(options);
        Assert.Equal(new[] { "Standard color themes", "The background color defining the custom color theme" },
            props.Cast<PropertyDescriptor>().Select(p => p.Description));
        Assert.Equal("Custom Theme Color", props["CustomTheme"].DisplayName);
        // Setting through the descriptor writes through to the static ColorThemes.CustomTheme.
        props["CustomTheme"].SetValue(options, Color.Navy);
        Assert.Equal(Color.Navy, ColorThemes.CustomTheme);
        Assert.Equal("Navy", props["CustomTheme"].Converter.ConvertToString(Color.Navy));
        ColorThemes.CustomTheme = Color.Black;

        // No DynInfo entry: the class's own properties; a read-only one stays so, a setter's error comes through.
        var queue = new UndoQueue(new Client());
        var dyn = Dynamo.FromDynInfo(queue);
        props = TypeDescriptor.GetProperties(dyn);
        props["UndoLevels"].SetValue(dyn, 5);
        Assert.Equal(5, queue.UndoLevels);
        Assert.True(props["DoUndoEnable"].IsReadOnly);
        // 5 is accepted while 11 throws from the setter, and the exception reaches the caller of
        // SetValue.
        Assert.ThrowsAny<Exception>(() => props["UndoLevels"].SetValue(dyn, 11));
        // A string gets no Dynamo, so the result is null.
        Assert.Null(Dynamo.FromDynInfo("text"));
    }

    [Fact]
    public void UndoQueueKeepsOrderAndLevels()
    {
        var client = new Client();
        // Two levels; ResetUndoState starts the queue with the current state before the three
        // steps.
        var queue = new UndoQueue(client) { UndoLevels = 2 };
        queue.ResetUndoState();
        for (int i = 1; i <= 3; i++)
        {
            client.Doc = i;
            queue.AddUndo();
        }
        Assert.True(client.DocChanged);
        queue.DoUndo();
        // States 1, 2 and 3 were added; with 2 levels, undo goes back to 2 and then to 1, and no
        // further.
        Assert.Equal(2, client.Doc);
        queue.DoUndo();
        Assert.Equal(1, client.Doc);
        Assert.False(queue.DoUndoEnable); // only 2 levels kept
        queue.DoRedo();
        Assert.Equal(2, client.Doc);
        // A new step after a redo drops the remaining redo steps.
        client.Doc = 7;
        queue.AddUndo();
        Assert.False(queue.DoRedoEnable);

        // a state that later steps trimmed away empties the list when restored
        var state = queue.GetState();
        for (int i = 1; i <= 3; i++)
        {
            client.Doc = i;
            queue.AddUndo();
        }
        queue.RestoreState(state);
        Assert.False(queue.DoUndoEnable);
    }

    [Fact]
    public void ColoursConvertWithAlpha()
    {
        // Three hex digits expand each digit to a pair with alpha 255, six digits give alpha 255,
        // and eight digits put the alpha first (0x80 = 128).
        Assert.Equal(Color.FromArgb(255, 0xaa, 0xbb, 0xcc).ToArgb(), AlphaColorConverter.StringToColor("#abc").ToArgb());
        Assert.Equal(255, AlphaColorConverter.StringToColor("#102030").A);
        Assert.Equal(Color.FromArgb(128, Color.Red).ToArgb(), AlphaColorConverter.StringToColor("#80FF0000").ToArgb());
        // An alpha and a colour name parse to a translucent named colour, which converts back with
        // no space after the comma.
        Assert.Equal("128,Red", AlphaColorConverter.ColorToString(AlphaColorConverter.StringToColor("128, red")));
        Assert.Throws<ArgumentOutOfRangeException>(() => AlphaColorConverter.StringToColor("300,1,2,3"));
    }

    [Fact]
    public void BrowserLayoutKeepsGridSplitter()
    {
        // A holder on a fresh temp file, so no earlier layout is loaded.
        var holder = new SettingsStringHolder(new XmlSettings(Path.GetTempFileName() + ".xml"), "Browser");
        using (var pb = new PropertyBrowser(holder) { Size = new Size(400, 500) })
        {
            pb.Show();
            pb.propertyGrid.SetLabelWidth(150);
            // The label width is allowed a couple of pixels either side of 150.
            Assert.InRange(pb.propertyGrid.GetLabelWidth(), 148, 152);
            // Closing writes the layout into the holder; a new browser on the same holder gets
            // back the size and the label width.
            pb.Close();
        }
        Assert.Contains("GridLabelWidth", holder.Value);
        using (var pb = new PropertyBrowser(holder))
        {
            pb.Show();
            Assert.Equal(new Size(400, 500), pb.Size);
            Assert.InRange(pb.propertyGrid.GetLabelWidth(), 148, 152);
        }
    }

    enum Probe { On, Off }

    [Fact]
    public void DebugFlagsPersist()
    {
        // Registering the enum adds one flag per member, named enum_member, each starting off.
        dbg.Register(typeof(Probe));
        Assert.Contains(new System.Collections.Generic.KeyValuePair<string, bool>("Probe_On", false), dbg.Flags);
        dbg.SetFlag("Probe_On", true);
        dbg.SaveDebugFlags();
        // The flags that are on are saved as a comma-separated list under DebugFlags; after
        // turning the flag off and saving again it is gone.
        Assert.Contains("Probe_On", AppSettings.SettingsHolder["DebugFlags"].Split(','));
        dbg.SetFlag("Probe_On", false);
        dbg.SaveDebugFlags();
        Assert.DoesNotContain("Probe_On", AppSettings.SettingsHolder["DebugFlags"].Split(','));
    }

    [Fact]
    public void DistancesConvertBetweenUnits()
    {
        Assert.Equal(25.4, MetricDistanceConverter.ConvertUnits(1, DistanceUnits.Inches, DistanceUnits.Millimeters), 9);
        Assert.Equal(12, MetricDistanceConverter.ConvertUnits(1, DistanceUnits.Feet, DistanceUnits.Inches), 9);
        Assert.False(MetricDistanceConverter.IsMetric[(int)DistanceUnits.Miles]);
    }

    class ProxyBase
    {
        public int Base, Derived;
        /// <summary>
        /// Marked handlers are named control_event; this one is protected and lives on the base
        /// class.
        /// </summary>
        [EventProxy] protected void okButton_TextChanged() => Base++;
    }

    class ProxySink : ProxyBase
    {
        /// <summary>
        /// Here the control name itself holds an underscore, and the test expects it to reach
        /// ok_button and not okButton.
        /// </summary>
        [EventProxy] void ok_button_TextChanged() => Derived++;
    }

    class ProxySource
    {
        public Button okButton = new Button(), ok_button = new Button();
    }

    [Fact]
    public void EventProxiesWireEachHandlerOnceToItsControl()
    {
        var source = new ProxySource();
        var sink = new ProxySink();
        EventProxy.ConnectProxies(source, sink);
        source.okButton.Text = "a";                     // a base class's handler, wired once
        source.ok_button.Text = "b";                    // a control named with an underscore
        // Each counter is exactly 1: every handler is wired once and only to its own control.
        Assert.Equal(1, sink.Base);
        Assert.Equal(1, sink.Derived);
    }

    class Target : Control
    {
        public void Handler(object sender, EventArgs e) { }
    }

    [Fact]
    public void SafeInvokeEventSkipsADisposedControl()
    {
        var gone = new Target();
        gone.Dispose();
        int calls = 0;
        EventHandler evt = gone.Handler;
        evt += (s, e) => calls++;
        // The first handler's target is a disposed control; the lambda after it still runs once.
        Helpers.SafeInvokeEvent(evt, null, EventArgs.Empty);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void FiltersKeepAlphaAndTakeIndexedBitmaps()
    {
        var m = Filter.ContrastBrightnessMatrix(1.5f, 0.2f);   // the alpha of a colour row (r, g, b, 0.5, 1)
        // Alpha out is 0.5 * m[3][3] + m[4][3]; staying 0.5 means the matrix leaves alpha
        // unchanged.
        Assert.Equal(0.5f, 0.5f * m[3][3] + m[4][3]);
        // Graphics.FromImage cannot draw on an indexed pixel format, so this checks that
        // ProcessBitmap still gives a 2x2 result for such a bitmap.
        using (var bmp = new Bitmap(2, 2, PixelFormat.Format8bppIndexed))
        using (var attr = new ImageAttributes())
        using (var outBmp = Filter.ProcessBitmap(bmp, attr))
            Assert.Equal(new Size(2, 2), outBmp.Size);
    }

    [Fact]
    public void ThemeChangeDisposesTheRendererItReplaces()
    {
        using (var form = new Form())
        {
            var strip = new ToolStrip();
            form.Controls.Add(strip);
            ColorThemes.ChangeTheme(form, Color.Navy);
            var old = strip.Renderer;
            // The renderer's public ForePen is read by reflection so the pen can be tested after
            // the renderer is replaced.
            var pen = (Pen)old.GetType().GetField("ForePen").GetValue(old);
            ColorThemes.ChangeTheme(form, Color.Gray);
            Assert.NotSame(old, strip.Renderer);
            // After the second theme change the old renderer's pen is disposed, so reading its
            // Width throws.
            Assert.ThrowsAny<Exception>(() => pen.Width);
        }
    }

    [Fact]
    public void TreeSelectionTakesAFilterOfItself()
    {
        using (var tree = new TreeViewMS())
        {
            var a = tree.Nodes.Add("a");
            var b = tree.Nodes.Add("b");
            tree.SelectedNodes = new[] { a, b };
            // The query is lazy and reads SelectedNodes itself, so the setter receives a sequence
            // that depends on the very selection it replaces.
            tree.SelectedNodes = tree.SelectedNodes.Where(n => n != a);
            Assert.Equal(new[] { b }, tree.SelectedNodes);
        }
    }
}
