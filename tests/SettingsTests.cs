/*
 * Tests the settings library through the Sample class, whose attributes choose each property's
 * converter, editor, standard values or date format. Each test gets a property's descriptor from
 * TypeDescriptor (Prop) and passes a ContextProxy built on that descriptor to the converter or
 * editor, so the attributes and the property's type reach the conversion. The tests cover lists
 * that survive XML through SaveProperties and LoadProperties, the grid converters, the
 * suggested-string drop-down with a stub editor service, designer verbs invoked by command ID, and
 * an AttributeSet round trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.Linq;
using QuavaFen;
using Xunit;

// Settings, property grid converters and editors and XML persistence (QuavaFen)
public class SettingsTests
{
    /// <summary>
    /// Each property takes part in one feature under test through its attributes; Count and Scale
    /// start at 3 and 2, so a cleared value that becomes 0 is visible.
    /// </summary>
    public class Sample
    {
        [SerializableProperty]
        public List<string> Names { get; set; }
        [SerializableProperty]
        public string[] Tags { get; set; }

        [TypeConverter(typeof(FormattingConverter))]
        public int Count { get; set; } = 3;
        [TypeConverter(typeof(FormattingConverter))]
        public float Scale { get; set; } = 2;

        /// <summary>
        /// The test expects index 1 to convert to "High", so the entries of this list are taken by
        /// position.
        /// </summary>
        [TypeConverter(typeof(ListConverter)), StandardValues(typeof(int?), "Low:High")]
        public int? Level { get; set; }

        /// <summary>
        /// The drop-down stub selects index 2, and the test expects that to return "Courier".
        /// </summary>
        [Editor(typeof(SuggestedStringEditor), typeof(System.Drawing.Design.UITypeEditor)), StandardValues(typeof(string), "*:Arial:Courier")]
        public string Font { get; set; }

        /// <summary>
        /// The test expects "10:30 +05:00" for a value at +5 hours, so zzz shows the value's own
        /// offset and not the machine's.
        /// </summary>
        [TypeConverter(typeof(DateTimeFormatConverter)), DateTimeFormat("HH:mm zzz")]
        public DateTimeOffset Stamp { get; set; }

        /// <summary>
        /// Invoking this verb resets Count from 3 to 0, which is how the verb test sees that it
        /// ran.
        /// </summary>
        [DesignerVerb]
        public void Reset(object sender, EventArgs e) => Count = 0;
    }

    /// <summary>
    /// Descriptors from TypeDescriptor carry the attributes above, so their Converter and GetEditor
    /// give the types that the attributes name.
    /// </summary>
    static PropertyDescriptor Prop(string name) => TypeDescriptor.GetProperties(typeof(Sample))[name];

    [Fact]
    public void StringListsSurviveXml()
    {
        var root = new XElement("Sample");
        root.SaveProperties(new Sample { Names = new List<string> { "one", "two" }, Tags = new[] { "a", "b" } });
        var loaded = (Sample)root.LoadProperties(new Sample());
        Assert.Equal(new[] { "one", "two" }, loaded.Names);
        Assert.Equal(new[] { "a", "b" }, loaded.Tags);
        // the schema-instance namespace is the standard one
        var nil = XElement.Parse("<a xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:nil='true'/>");
        Assert.Equal("true", nil.GetAttribute(Xml3.xsiNS + "nil"));
    }

    [Fact]
    public void GridConvertersGiveThePropertysType()
    {
        // a cleared number is zero of the property's own type
        var sample = new Sample();
        foreach (var name in new[] { "Count", "Scale" })
        {
            var p = Prop(name);
            // SetValue goes through reflection, which rejects a boxed value of the wrong type, so
            // the converter has to return an int for Count and a float for Scale.
            p.SetValue(sample, p.Converter.ConvertFromString(new ContextProxy(p), ""));
        }
        Assert.Equal(0, sample.Count);
        Assert.Equal(0f, sample.Scale);

        // a nullable list's empty entry has a name, and the name gives it back
        var level = Prop("Level");
        // The test does not fix the text given for null; it only requires that this text converts
        // back to null.
        var name0 = level.Converter.ConvertToString(new ContextProxy(level), null);
        Assert.Null(level.Converter.ConvertFromString(new ContextProxy(level), name0));
        Assert.Equal("High", level.Converter.ConvertToString(new ContextProxy(level), 1));

        // a DateTimeOffset keeps its own offset
        var stamp = Prop("Stamp");
        Assert.Equal("10:30 +05:00", stamp.Converter.ConvertToString(new ContextProxy(stamp), new DateTimeOffset(2024, 5, 6, 10, 30, 0, TimeSpan.FromHours(5))));
    }

    class DropDown : IServiceProvider, IWindowsFormsEditorService
    {
        public Control Shown;
        /// <summary>
        /// Returns itself for every service type, so the editor finds the
        /// IWindowsFormsEditorService it asks for.
        /// </summary>
        public object GetService(Type serviceType) => this;
        /// <summary>
        /// Stands in for the user by picking index 2 at once; Shown keeps the list so the test can
        /// check afterwards that it was disposed.
        /// </summary>
        public void DropDownControl(Control control) { Shown = control; ((ListBox)control).SelectedIndex = 2; }
        public void CloseDropDown() { }
        public DialogResult ShowDialog(Form dialog) => DialogResult.Cancel;
    }

    [Fact]
    public void SuggestedStringEditorReleasesItsList()
    {
        var font = Prop("Font");
        var service = new DropDown();
        var editor = (SuggestedStringEditor)font.GetEditor(typeof(System.Drawing.Design.UITypeEditor));
        Assert.Equal("Courier", editor.EditValue(new ContextProxy(font), service, "Arial"));
        Assert.True(service.Shown.IsDisposed);
    }

    [Fact]
    public void VerbsAndAttributeSetsRoundTrip()
    {
        var sample = new Sample();
        var verbs = new DesignerVerbServer(sample);
        var id = verbs.Verbs[0].CommandID;
        // A new CommandID with the same Guid and ID is used, so the server has to match the
        // command by value and not by the instance it handed out.
        Assert.True(verbs.GlobalInvoke(new CommandID(id.Guid, id.ID)));
        Assert.Equal(0, sample.Count);

        var node = new XElement("Member");
        // A RefreshProperties attribute is written into the node, and an empty set that loads the
        // node exposes it as Refresh.
        new AttributeSet(new RefreshPropertiesAttribute(RefreshProperties.Repaint)).SaveXml(node);
        var set = new AttributeSet();
        set.LoadXml(node);
        Assert.Equal(RefreshProperties.Repaint, set.Refresh);
    }
}
