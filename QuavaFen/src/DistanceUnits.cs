/*
 * Type converters and a drop-down editor for numeric properties shown in a WinForms PropertyGrid.
 * FormattingConverter and RoundedUnitsConverter print a number with the decimal places from a
 * FormattingAttribute, the second also appending a unit string, and ParseStringConverter<T> builds
 * T from text through T's static Parse(string). ScrubberEditor drops down a panel holding a
 * Scrubber between two arrow buttons. Each step the Scrubber reports is scaled by a step size,
 * converted from display units to storage units, written straight to the property and read back.
 * EditValue must fill the editor's fields before opening the drop-down, because the event handlers
 * read them while it is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace QuavaFen
{
    public class FormattingConverter : BaseTypeConverter
    {
        public override string ConvertValueToString(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value == null)
                return null;

            // The decimal places come from the property's FormattingAttribute, or 2 when it has
            // none.
            int places = ((FormattingAttribute)context.PropertyDescriptor.Attributes[typeof(FormattingAttribute)])?.Places ?? 2;
            // Convert.ChangeType widens any convertible numeric value, such as an int or a float,
            // to double before formatting.
            double db = (double)Convert.ChangeType(value, typeof(double), Conversion.InvariantCulture);
            return Math2.Str(db, places);
        }

        public override object ConvertStringToValue(string s, ITypeDescriptorContext context, System.Globalization.CultureInfo culture)
        {
            // type.BaseType is the type every result is converted to, and type.IsNullable decides
            // whether blank text may give null.
            NullableType type = new NullableType(context.PropertyDescriptor.PropertyType);
            // Blank or whitespace text gives null for a nullable property and 0 of the base type
            // otherwise, so clearing the cell of a non-nullable property sets it to zero.
            if (string.IsNullOrWhiteSpace(s))
                if (type.IsNullable)
                    return null;
                else
                    return Convert.ChangeType(0.0, type.BaseType, Conversion.InvariantCulture);

            // Text is parsed with the invariant culture whatever the culture argument is, and text
            // that does not parse throws out of this method.
            return Convert.ChangeType(double.Parse(s, Conversion.InvariantCulture), type.BaseType, Conversion.InvariantCulture);
        }
    }

    public class RoundedUnitsConverter : BaseTypeConverter
    {
        public override string ConvertValueToString(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value == null)
                return null;

            UnitsAttribute unitsA = context.PropertyDescriptor.Attributes[typeof(UnitsAttribute)] as UnitsAttribute;
            // A missing UnitsAttribute leaves units null, and the number is then returned without
            // a suffix.
            string units = unitsA != null ? unitsA.UnitString : null;
            int places = ((FormattingAttribute)context.PropertyDescriptor.Attributes[typeof(FormattingAttribute)])?.Places ?? 2;

            double db = (double)Convert.ChangeType(value, typeof(double), Conversion.InvariantCulture);
            string s = Math2.Str(db, places);
            // The units follow after one space, so UnitString "m" turns the formatted number into
            // that number plus " m".
            return units == null ? s : s + " " + units;
        }

        public override object ConvertStringToValue(string s, ITypeDescriptorContext context, System.Globalization.CultureInfo culture)
        {
            // Parsing is left wholly to BaseTypeConverter.
            return base.ConvertStringToValue(s, context, culture);
        }
    }

    public class ParseStringConverter<T> : StringConverter
    {
        //See http://stackoverflow.com/questions/89826/advanced-custom-type-properties-in-the-propertygrid/12996716#12996716

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Only a public static Parse taking a single string matches. Without one, the
                // value falls through to StringConverter, and an exception thrown inside Parse
                // comes back wrapped in a TargetInvocationException.
                MethodInfo mi = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
                if (mi != null)
                    return mi.Invoke(null, new object[] { value });
            }
            return base.ConvertFrom(context, culture, value);
        }
    }

    public class ScrubberEditor : System.Drawing.Design.UITypeEditor
    {
        /// <summary>
        /// The fields below are shared between EditValue and the event handlers that run while the
        /// drop-down is open. EditorControl and Tip are built once and reused for later edits.
        /// </summary>
        IWindowsFormsEditorService editorService;
        Control EditorControl;
        Scrubber Scrubber;
        bool Changed;
        double Value;
        ToolTip Tip;
        ITypeDescriptorContext context;
        NullableType PropertyType;

        /// <summary>
        /// SmallChange is the amount, in display units, added for each scrubber step, and
        /// LargeChangeFactor is the number of steps taken by Shift-click, PageUp or PageDown.
        /// </summary>
        double SmallChange;
        int LargeChangeFactor;
        /// <summary>
        /// Non-null only while the property's storage units belong to a different measurement
        /// system than the one currently shown.
        /// </summary>
        DistanceUnitsAttribute UnitsAttribute;

        //-----------------------------------------------------------------------------------------
        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
        }

        //-----------------------------------------------------------------------------------------
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // With no context, no provider or no editor service, editing falls back to the base
            // UITypeEditor.
            if (context != null && provider != null)
            {
                this.context = context;
                editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (editorService != null)
                {
                    if (Tip == null)
                    {
                        Tip = new ToolTip();
                    }

                    if (EditorControl == null)
                        EditorControl = GetEditorControl();

                    System.Windows.Forms.GridItem gi = context as System.Windows.Forms.GridItem;
                    // The grid item carries the editor control in its Tag only while the drop-down
                    // is open, and the Tag is cleared afterwards.
                    if (gi != null)
                        gi.Tag = EditorControl;
                    EditorControl.Height = 35;

                    UnitsAttribute = (DistanceUnitsAttribute)context.PropertyDescriptor.Attributes[typeof(DistanceUnitsAttribute)];
                    // When the stored units already match the current system, no conversion is
                    // needed and the attribute is dropped. For example, metric storage with
                    // Units.Metric selected gives null.
                    if (UnitsAttribute != null && (MetricDistanceConverter.IsMetricDistanceUnits(UnitsAttribute.DistanceUnits) == (MetricConverter.Units == Units.Metric)))
                        UnitsAttribute = null;

                    IEnumerable<PropertyStepsAttribute> sca = context.PropertyDescriptor.Attributes.OfType<PropertyStepsAttribute>();
                    // With one PropertyStepsAttribute, its steps are used. With several, the one
                    // whose Qualifier units match the current system wins, or the first if none
                    // matches. With none, the default is 0.1 per step and 5 steps per large
                    // change.
                    if (sca.Count() == 1)
                    {
                        PropertyStepsAttribute sc = sca.First();
                        SmallChange = sc.SmallChange;
                        // The factor is rounded to whole steps: LargeChange 2 over SmallChange 0.5
                        // gives 4, and 0.25 over 0.1 gives 2.5, which Math.Round takes to 2.
                        LargeChangeFactor = (int)Math.Round(sc.LargeChange / SmallChange);
                    }
                    else if (sca.Count() > 1)
                    {
                        PropertyStepsAttribute sc = sca.FirstOrDefault(a => a.Qualifier != null && MetricDistanceConverter.IsMetricDistanceUnits((DistanceUnits)a.Qualifier) == (MetricConverter.Units == Units.Metric));
                        if (sc == null)
                            sc = sca.First();
                        SmallChange = sc.SmallChange;
                        LargeChangeFactor = (int)Math.Round(sc.LargeChange / SmallChange);
                    }
                    else
                    {
                        SmallChange = 0.1;
                        LargeChangeFactor = 5;
                    }

                    PropertyType = new NullableType(context.PropertyDescriptor.PropertyType);
                    Changed = false;
                    // A null property value starts the scrubber at zero.
                    Value = StorageUnitsToDisplayUnits(value ?? 0.0);
                    // DropDownControl blocks until the drop-down closes, and Scrubber_Changed
                    // writes each step to the property in the meantime.
                    editorService.DropDownControl(EditorControl);
                    Tip.Hide(EditorControl);
                    if (gi != null)
                        gi.Tag = null;

                    // When no step was taken, the original value is written back and returned
                    // unchanged.
                    if (!Changed)
                    {
                        context.PropertyDescriptor.SetValue(context.Instance, value);
                        return value;
                    }

                    // The last displayed value is converted back to storage units and becomes the
                    // edit's result.
                    return DisplayUnitsToStorageUnits(Value);
                }
            }
            return base.EditValue(context, provider, value);
        }

        //-----------------------------------------------------------------------------------------
        void Scrubber_Changed(object sender, EventArgs e)
        {
            int change = (e as Scrubber.ScrubberChangeEventArgs).Change;
            if (change == 0)
                return;
            // Steps scale by SmallChange in display units: a Value of 1.0, a change of -3 and a
            // SmallChange of 0.1 give 0.7.
            double newValue = Value + change * SmallChange;

            object value = DisplayUnitsToStorageUnits(newValue);

            context.PropertyDescriptor.SetValue(context.Instance, value);
            // The value is read back so that the next step starts from what the property actually
            // holds rather than from the requested value.
            object stored = context.PropertyDescriptor.GetValue(context.Instance);
            Value = StorageUnitsToDisplayUnits(stored);
            string s = ContextProxy.ValueToString(stored, context.PropertyDescriptor);
            // The tooltip sits 20 pixels above the control and shows the stored value as the
            // property's converter renders it.
            Tip.Show(s + "    ", EditorControl, 0, -20);
            Changed = true;
        }

        //-----------------------------------------------------------------------------------------
        object DisplayUnitsToStorageUnits(double value)
        {
            // Display units are the attribute's OtherUnits and storage units are its
            // DistanceUnits; this method converts display to storage, the reverse of
            // StorageUnitsToDisplayUnits.
            if (UnitsAttribute != null)
                value = MetricDistanceConverter.ConvertUnits(value, UnitsAttribute.OtherUnits, UnitsAttribute.DistanceUnits);

            // For an integer property, Convert.ChangeType rounds to the nearest whole number with
            // ties to even, so 2.5 stores 2 and 3.5 stores 4.
            return Convert.ChangeType(value, PropertyType.BaseType, Conversion.InvariantCulture);
        }

        //-----------------------------------------------------------------------------------------
        double StorageUnitsToDisplayUnits(object value)
        {
            double v = (double)Convert.ChangeType(value, typeof(double), Conversion.InvariantCulture);
            if (UnitsAttribute != null)
                v = MetricDistanceConverter.ConvertUnits(v, UnitsAttribute.DistanceUnits, UnitsAttribute.OtherUnits);
            return v;
        }

        //-----------------------------------------------------------------------------------------
        Control GetEditorControl()
        {
            // The Scrubber is added before the buttons. WinForms docks from the last-added control
            // back, so the buttons claim their edges first and the Fill scrubber takes the space
            // between them.
            Panel Pnl = new Panel() { Tag = "Scrubber", Dock = DockStyle.Fill };
            Button Left = new Button()
            {
                Image = ImageHelper.LoadImageResource("ArrowLeft.png"),
                BackColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Left
            };
            // Each button is 6 pixels wider than its arrow image.
            Left.Width = Left.Image.Width + 6;
            Left.Click += LeftBtn_Click;
            Button Right = new Button()
            {
                Image = ImageHelper.LoadImageResource("ArrowRight.png"),
                BackColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Right
            };
            Right.Width = Right.Image.Width + 6;
            Right.Click += RightBtn_Click;
            Scrubber = new Scrubber() { Dock = DockStyle.Fill };
            Scrubber.Changed += Scrubber_Changed;
            Pnl.Controls.Add(Scrubber);
            Pnl.Controls.Add(Left);
            Pnl.Controls.Add(Right);

            // The same key handler goes on all four controls, so the keys work whichever of them
            // has focus.
            Pnl.PreviewKeyDown += PreviewKeyDown;
            Scrubber.PreviewKeyDown += PreviewKeyDown;
            Left.PreviewKeyDown += PreviewKeyDown;
            Right.PreviewKeyDown += PreviewKeyDown;

            return Pnl;
        }

        //-----------------------------------------------------------------------------------------
        private void PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Arrow keys go through the button handlers, so holding Shift with an arrow key
                // also makes a large step.
                case Keys.Left:
                case Keys.Down:
                    LeftBtn_Click(EditorControl, EventArgs.Empty);
                    break;
                case Keys.Up:
                case Keys.Right:
                    RightBtn_Click(EditorControl, EventArgs.Empty);
                    break;
                case Keys.PageUp:
                    Scrubber.Change(+LargeChangeFactor);
                    break;
                case Keys.PageDown:
                    Scrubber.Change(-LargeChangeFactor);
                    break;
                // Home, End and Escape are matched only to leave them without a step.
                case Keys.Home:
                case Keys.End:
                case Keys.Escape:
                    break;
            }
        }

        //-----------------------------------------------------------------------------------------
        private void RightBtn_Click(object sender, EventArgs e)
        {
            // Only Shift held alone makes a large step; Shift combined with another modifier makes
            // a single step.
            if (Control.ModifierKeys == Keys.Shift)
                Scrubber.Change(LargeChangeFactor);
            else
                Scrubber.Change(1);
        }

        private void LeftBtn_Click(object sender, EventArgs e)
        {
            if (Control.ModifierKeys == Keys.Shift)
                Scrubber.Change(-LargeChangeFactor);
            else
                Scrubber.Change(-1);
        }
    }

    public class Scrubber : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Value is the running total of steps and is used only to offset the painted ticks.
        /// </summary>
        private int Value = 0;
        int xStart;

        /// <summary>
        /// Four pixels of horizontal drag make one step.
        /// </summary>
        readonly int PixelsPerChange = 4;
        private Pen hiPen;
        private Pen loPen;

        public Scrubber()
        {
            // The control paints itself double-buffered to avoid flicker as the ticks move.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            BackColor = Color.Black;
            hiPen = new System.Drawing.Pen(Color.White, 5);
            hiPen.EndCap = hiPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            loPen = new System.Drawing.Pen(Color.Gray, 5);
            loPen.EndCap = loPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            this.OnSizeChanged(null);
        }

        // -----------------------------------------------------------------------------
        public event EventHandler Changed;

        public class ScrubberChangeEventArgs : EventArgs
        {
            public int Change { get; protected set; }
            public ScrubberChangeEventArgs(int change) { Change = change; }
        }

        // -----------------------------------------------------------------------------
        public void Change(int delta)
        {
            // The event carries the delta rather than the running total, and the repaint shifts
            // the ticks by the same number of pixels.
            Value += delta;
            Changed?.Invoke(this, new ScrubberChangeEventArgs(delta));
            Invalidate();
        }

        // -----------------------------------------------------------------------------
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // Ticks are spaced 15 pixels apart and offset by Value, so they move one pixel per
            // step. A negative Value starts the first tick left of the edge, so Value -4 gives x =
            // -4.
            int x = Value % 15;
            while (x < ClientRectangle.Width)
            {
                // The gray line is drawn 3 pixels right and 1 lower first, as a shadow under the
                // white line.
                e.Graphics.DrawLine(loPen, x + 3, 6, x + 3, ClientRectangle.Height - 7);
                e.Graphics.DrawLine(hiPen, x, 5, x, ClientRectangle.Height - 8);
                x += 15;
            }
        }

        // -----------------------------------------------------------------------------
        protected override void OnMouseDown(MouseEventArgs e)
        {
            xStart = e.X;
            base.OnMouseDown(e);
        }

        // -----------------------------------------------------------------------------
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            // WinForms captures the mouse while a button is held, so moves count only during a
            // drag.
            if (Capture)
            {
                // Integer division truncates toward zero, and xStart resets to the current point.
                // A 7-pixel move therefore gives one step and the other 3 pixels are dropped.
                int delta = (e.X - xStart) / PixelsPerChange;
                if (delta != 0)
                {
                    xStart = e.X;
                    Change(delta);
                }
            }
            base.OnMouseMove(e);
        }
    }
}
