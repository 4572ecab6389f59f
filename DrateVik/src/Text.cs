/*
 * Text turns a string into geometry. Measure draws on a 1x1 bitmap to read the font metrics, then
 * builds a GraphicsPath of the string's outline with y growing downward. GetBackingUnit turns that
 * path into a Layer, flips y, applies LocalXform and then Xform. LocalXform holds the scale that
 * makes a capital letter Height tall, plus the alignment offset. The TextString and Font setters
 * pass Measure to SetProperty, so the measurements depend only on those two properties. Height,
 * XScale and the alignments only feed LocalXform, which is recomputed each time it is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using QuavaFen;

namespace DrateVik {

    //
    // Text is not a primitive and can be inserted into a drawing. Its backing unit is a layer
    // generated from the outline of the font.
    //
    // The height is specified as the height in which a capital letter would fit. xscale
    // specifies the horizontal scale applied to the text.
    //
    public class Text:ProxyUnit
    {
        private HorzAlignment _HorzAlign;
        private VertAlignment _VertAlign;

        /// <summary>
        /// GDI+ path coordinates grow downward, so this factor flips y in DrawOffset, XYScale and
        /// GetBackingUnit.
        /// </summary>
        protected const double YScale = -1.0;

        #region Constructor

        public Text()
        {
            // Height and XScale stay at their field default of 0 here, and the DefaultValue
            // attributes do not change that; XYScale clamps such values to ±0.01.
            Font = new Font("Arial", 100, GraphicsUnit.Pixel);
        }

        public Text(Vector2 location, double height, double xscale,
            string text, double rotation, HorzAlignment horzAlign, VertAlignment vertAlign, Font font)
        {
            HorzAlign = horzAlign;
            VertAlign = vertAlign;
            Height = height;
            XScale = xscale;
            Xform.Rotate(rotation, true);
            Center = location;
            TextString = text;
            // Font is assigned last. If the TextString setter measures earlier, Measure finds a
            // null Font and uses SystemFonts.DefaultFont, so this assignment is what gives the
            // final metrics.
            Font = font ?? new Font("Arial", 100, GraphicsUnit.Pixel);
        }
        #endregion

        #region Clone

        public override Unit Clone()
        {
            var t = new Text
            {
                TextString = TextString,
                HorzAlign = HorzAlign,
                VertAlign = VertAlign,
                Height = Height,
                XScale = XScale,
                Font = Font // no need to clone font, do not modify it after setting it
            };
            return CopySettings(t);
        }

        #endregion

        #region Text
        double _Height;
        double _XScale;
        public GraphicsPath Path;
        protected Font _Font;
        protected string _Text = "";

        [SerializableProperty("Text"), DefaultValue("Text")]
        public string TextString
        {
            get { return _Text; }
            set
            {
                // Null is stored as an empty string, so readers of TextString never see null.
                this.SetProperty(ref _Text, value ?? "", nameof(TextString), true, () => Measure());
            }
        }
        #endregion

        #region HorzAlign

        [SerializableProperty, DefaultValue(HorzAlignment.Near)]
        public HorzAlignment HorzAlign
        {
            get { return _HorzAlign; }
            set
            {
                this.SetProperty(ref _HorzAlign, value, nameof(HorzAlign));
            }
        }
        #endregion

        #region VertAlign

        [SerializableProperty, DefaultValue(VertAlignment.Near)]
        public VertAlignment VertAlign
        {
            get { return _VertAlign; }
            set
            {
                this.SetProperty(ref _VertAlign, value, nameof(VertAlign));
            }
        }
        #endregion

        #region Read-Only Measurements

        public float CapHeight { get; protected set; }
        public float EmWidth { get; protected set; }
        public float Ascent { get; protected set; }
        public float Descent { get; protected set; }
        // Size of white space to left and right of text.
        public float PadLeft { get { return (float)TextBounds.Left; } }
        /// <summary>
        /// TextSize is the measured box and TextBounds is the ink extent. With TextSize.x 200 and
        /// TextBounds.Right 190, PadRight is 10.
        /// </summary>
        public float PadRight { get { return (float)(TextSize.x - TextBounds.Right);} }
        public Vector2 TextSize { get; protected set; }

        // Calculate the offset necessary to move the text to the current alignment. This
        // is a 0-origin value.
        protected Vector2 DrawOffset   
        {
            get
            {
                // Offsets are in measured, unscaled units. Near, Center and Far use the full
                // measured box, including padding. Left and Right use the ink bounds, so Right
                // moves the ink's right edge, Left+Width, to x 0.
                double x = 0;
                double y = 0;
                switch (HorzAlign)
                {
                    case HorzAlignment.Center:
                        // With TextSize.x 200, Center gives x = -100.
                        x = -TextSize.x / 2;
                        break;
                    case HorzAlignment.Far:
                        x = -TextSize.x;
                        break;
                    case HorzAlignment.Left:
                        x = -TextBounds.Left;
                        break;
                    case HorzAlignment.Right:
                        x = -TextBounds.Width - TextBounds.Left;
                        break;
                    case HorzAlignment.Near:
                        break;
                    default:
                        break;
                }

                switch (VertAlign)
                {
                    // Vertical offsets are multiplied by YScale to match the flipped frame.
                    // Baseline moves the baseline, which lies Ascent below the top of the box, to
                    // the origin. Cap moves the capital tops there: with Ascent 90 and CapHeight
                    // 72, y = -18.
                    case VertAlignment.Center:
                        y = YScale * TextSize.y / 2;
                        break;
                    case VertAlignment.Far:
                        y = YScale * TextSize.y;
                        break;
                    case VertAlignment.Cap:
                        y = YScale * (Ascent - CapHeight);
                        break;
                    case VertAlignment.Baseline:
                        y = YScale * Ascent;
                        break;
                    case VertAlignment.Near:
                        break;
                    default:
                        break;
                }

                return new Vector2(x, y);
            }
        }
        
        protected Rect2 TextBounds { get; set; }

        // Returns the x and y scale required to fit the contents to the width and
        // height chosen scaled by the text dimensions
        public Vector2 XYScale
        {
            get
            {
                double height = Height;
                // A zero scale would collapse the text. Values that Math2.FuzzyEQ0 treats as zero
                // at tolerance 0.01 become 0.01 with the same sign, and zero itself becomes 0.01.
                if (Math2.FuzzyEQ0(Height, 0.01))
                {
                    height = Height >= 0.0 ? 0.01 : -0.01;
                }

                double xscale = XScale;
                if (Math2.FuzzyEQ0(XScale, 0.01))
                {
                    xscale = XScale >= 0.0 ? 0.01 : -0.01;
                }
                // Dividing by CapHeight makes a capital M exactly Height tall. With Height 10 and
                // CapHeight 72, ppscale is about 0.139, so the scale is (0.139*XScale, -0.139).
                float ppscale = (float)height / CapHeight;
                return new Vector2(ppscale*xscale, ppscale*YScale);
            }
        }

        protected Matrix2 LocalXform
        {
            get
            {
                var scale = XYScale;
                var result = Matrix2.ScaleMatrix(scale);
                // DrawOffset is in measured units, so it is multiplied by the same scale before
                // being added as a translation.
                result.Translate(scale * DrawOffset, true);
                return result;
            }
        }

        // The baseline of the text
        public Line BaseLine
        {
            // The reference lines start as lines across the measured box at y 0, the top of the
            // box. Each is shifted with Offset by the relevant metric, here Ascent for the
            // baseline, and then mapped by LocalXform only. They are therefore in the text's local
            // frame, without Xform.
            get { var bl = (Line) new Line(new Vector2(), new Vector2(TextSize.x, 0)).Offset(-Ascent).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The line of unpadded text
        public Line UnpaddedBaseLine
        {
            get
            {
                // Same as BaseLine, but the ends are trimmed by PadLeft and PadRight so the line
                // spans only the ink.
                var bl = (Line)new Line(new Vector2(PadLeft, 0), new Vector2(TextSize.x-PadRight, 0)).Offset(-Ascent).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The line occupied by ascenders (above baseline)
        public Line AscentLine
        {
            get
            {
                // No offset: the top of the measured box is where the ascent starts.
                var bl = new Line(new Vector2(), new Vector2(TextSize.x, 0));
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The line occupied by descenders
        public Line DescentLine
        {
            get
            {
                // Shifted by Ascent plus Descent, the bottom of the font cell.
                var bl = (Line) new Line(new Vector2(), new Vector2(TextSize.x, 0)).Offset(-Ascent - Descent).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The line occupied by capitals
        public Line CapLine
        {
            get
            {
                // Capitals rise CapHeight above the baseline, hence the shift of Ascent minus
                // CapHeight from the top.
                var bl = (Line) new Line(new Vector2(), new Vector2(TextSize.x, 0)).Offset(-Ascent + CapHeight).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The left edge of the text area
        public Line PadLeftLine
        {
            get
            {
                // A vertical line the full TextSize.y tall, shifted sideways by the pad.
                var bl = (Line) new Line(new Vector2(), new Vector2(0, TextSize.y)).Offset(PadLeft).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }

        // The right edge of the text area
        public Line PadRightLine
        {
            get
            {
                var bl = (Line) new Line(new Vector2(), new Vector2(0, TextSize.y)).Offset(TextSize.x-PadRight).First();
                bl.Transform(LocalXform);
                return bl;
            }
        }
        #endregion

        #region Implementation
        protected void Measure()
        {
            // SystemFonts.DefaultFont covers a Font that is still null, as during construction.
            var font = Font ?? SystemFonts.DefaultFont;
            // Empty text is measured as a placeholder, so the sizes and paths are not degenerate.
            string s = String.IsNullOrEmpty(TextString) ? "<text>" : TextString;
            // The bitmap exists only to supply a Graphics for MeasureString and DpiY; both are
            // disposed on exit.
            using (var bmp = new Bitmap(1,1))
            {
                using (var gr = Graphics.FromImage(bmp))
                {
                    TextSize = Helpers.Vector2(gr.MeasureString(s, font));
                    float dpi = gr.DpiY;
                    int emy = font.FontFamily.GetEmHeight(font.Style);
                    // This converts the font size to pixels: points*dpi/72. The default 100-pixel
                    // Arial is 75 points, which at 96 DPI gives emh 100.
                    float emh = font.SizeInPoints*dpi/72;
                    
                    // Family metrics are in design units, so each is scaled by emh/emy. A cell
                    // ascent of half the em height gives Ascent = emh/2.
                    Ascent = font.FontFamily.GetCellAscent(font.Style)*emh/emy;
                    Descent = font.FontFamily.GetCellDescent(font.Style)*emh/emy;
                    LineSpacing = font.FontFamily.GetLineSpacing(font.Style)*emh/emy;

                    // Get height of capital letters. Underlines and strikeouts must be
                    // removed from this calc.
                    var fs = font.Style;
                    // The HasFlag check matters because XOR toggles: without it, the flag would be
                    // set instead of cleared.
                    if (fs.HasFlag(FontStyle.Underline)) fs = fs ^ FontStyle.Underline;
                    if (fs.HasFlag(FontStyle.Strikeout)) fs = fs ^ FontStyle.Strikeout;
                    Rect2 r;
                    using (var path = new GraphicsPath())
                    {
                        // The bounds of an "M" outline give the capital height and EmWidth. Abs
                        // keeps CapHeight positive whatever the orientation of the rectangle.
                        path.AddString("M", font.FontFamily, (int) fs, emh, new PointF(), new StringFormat());
                        r = Helpers.Rect2(path.GetBounds());
                    }

                    CapHeight = (float) Math.Abs(r.Height);
                    EmWidth = (float) r.Width;
                    // The previous path is disposed before it is replaced, since each Measure call
                    // allocates a new one.
                    Path?.Dispose();
                    Path = new GraphicsPath();
                    // Unlike the "M" probe, the string path keeps the full style, so underline and
                    // strikeout count in TextBounds.
                    Path.AddString(s, font.FontFamily, (int) font.Style, emh, new PointF(), new StringFormat());
                    TextBounds = Helpers.Rect2(Path.GetBounds());
                }
            }
        }
        #endregion

        #region Height

        [SerializableProperty, DefaultValue(10.0), TypeConverter(typeof(FormattingConverter)), Formatting("0.####")]
        public double Height
        {
            get { return _Height; }
            set
            {
                this.SetProperty(ref _Height, value, nameof(Height));
            }
        }
        #endregion

        #region XScale

        [SerializableProperty, DefaultValue(1.0), TypeConverter(typeof(FormattingConverter)), Formatting("0.####")]
        public double XScale
        {
            get { return _XScale; }
            set
            {
                this.SetProperty(ref _XScale, value, nameof(XScale));
            }
        }
        #endregion

        #region Unit Implementation

        public override Unit GetBackingUnit()
        {
            // Measure runs lazily if no path exists yet.
            if (Path == null) Measure();
            var text = Layer.FromGraphicsPath(Path);
            // Order matters: flip y first, then apply the scale and alignment in the text's own
            // frame, and finally place and rotate with Xform.
            text.ScaleVector(new Vector2(1, YScale));
            text.Transform(LocalXform);
            text.Transform(Xform);
            return text;
        }
        #endregion

        #region Font

        [SerializableProperty]    
        public Font Font
        {
            get { return _Font; }
            set
            {
                this.SetProperty(ref _Font, value, nameof(Font), true, () => Measure());
            }
        }
        
        public string FontName
        {
            get { return Font.Name; }
            set
            {
                if (FontName != value)
                {
                    // FontName, Bold and Italic never modify the existing Font. They build a new
                    // one and assign it through Font, and they skip the assignment when the value
                    // is unchanged.
                    Font = new Font(value, Font.Size, Font.Style);
                }
            }
        }

        public bool Bold
        {
            get { return Font.Bold; }
            set
            {
                if (Bold != value)
                {
                    // MakeFontStyle keeps only the bold and italic bits, so toggling Bold or
                    // Italic drops underline and strikeout.
                    Font = new Font(Font, MakeFontStyle(value, Italic));
                }
            }
        }

        public bool Italic
        {
            get { return Font.Italic; }
            set
            {
                if (Italic != value)
                {
                    Font = new Font(Font, MakeFontStyle(Bold, value));
                }
            }
        }

        internal static FontStyle MakeFontStyle(bool bold, bool italic)
        {
            // MakeFontStyle(true, true) gives Bold | Italic, and (false, false) gives Regular.
            FontStyle fs = bold ? FontStyle.Bold : FontStyle.Regular;
            if (italic) fs |= FontStyle.Italic;
            return fs;
        }
        #endregion

        #region Fix
        public override void Fix(int places)
        {
            // The fields are written directly, bypassing SetProperty and its handling; only Height
            // and XScale are rounded.
            _Height = Math2.Fix(_Height, places);
            _XScale = Math2.Fix(_XScale, places);
        }
        #endregion

        #region LineSpacing
        // Returns the vertical distance between successive lines of text
        public float LineSpacing { get; protected set; }
        #endregion

        #region Controls
        public override List<ControlVertex> Controls()
        {
            // The list holds five handles: translate at Center, rotate, and three scale handles
            // bound to XExtent, YExtent and XYExtent.
            var cvs = new List<ControlVertex>();
            cvs.Add(new ControlVertex(ControlTypes.Translate, ControlIcons.Plus, () => Center, v => Center = v));
            cvs.Add(new ControlVertex(ControlTypes.Rotate, ControlIcons.Rotate, () => RotationVector, v => RotationVector = v));
            cvs.Add(new ControlVertex(ControlTypes.Scale, ControlIcons.Square, () => XExtent, v => XExtent = v));
            cvs.Add(new ControlVertex(ControlTypes.Scale, ControlIcons.Square, () => YExtent, v => YExtent = v));
            cvs.Add(new ControlVertex(ControlTypes.Scale, ControlIcons.Resize, () => XYExtent, v => XYExtent = v));
            return cvs;
        }
        #endregion

        public override string ToString()
        {
            return $"Text [{TextString}]";
        }
    }
}
