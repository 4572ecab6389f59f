/*
 * Provides a drop-down property-grid editor for Color values that handles alpha separately from
 * RGB. EditValue builds the drop-down once, seeds it from the current value, and blocks in
 * DropDownControl until it closes. It then returns either the original value or the new colour,
 * depending on whether anything was picked. The SelectedColor property is where every state change
 * happens: the palette grid and the sorted list of known colours feed it through SelectedRGB,
 * which keeps the current alpha, and the track bar feeds it through SelectedAlpha, which keeps
 * RGB. SelectedColor then pushes the result back into each control and the hex label, and keys
 * previewed on every control cancel, clear or snap the colour.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms.Design;

namespace QuavaFen
{
    public class AlphaColorEditor : UITypeEditor
    {
        /// <summary>
        /// Taken from the provider on each edit and kept, so the close handlers, which run later
        /// from control events, can end the drop-down.
        /// </summary>
        IWindowsFormsEditorService editorService;
        /// <summary>
        /// Built on the first edit and reused for later ones, so the controls keep their state,
        /// such as the selected tab, between edits.
        /// </summary>
        Control EditorControl;
        TabControl TabControl;
        TabPage PaletteTab;
        TabPage NamesTab;
        ColorListBox NamesListBox;
        TrackBar TrackBar;
        Label ColorValueLabel;
        Button TransparentButton;
        ColorPalette Palette;

        /// <summary>
        /// Set by the SelectedColor setter whenever the colour actually changes. EditValue clears
        /// it after seeding, so it ends true only if something was picked; Escape clears it again
        /// so that the original value is returned.
        /// </summary>
        bool ColorSet;
        /// <summary>
        /// When true, the setter still records the colour but skips updating the controls; Delete
        /// sets it just before clearing and closing.
        /// </summary>
        bool ColorDone;

        Color _SelectedColor;

        public AlphaColorEditor() { }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context != null && provider != null)
            {
                editorService = (IWindowsFormsEditorService)
                    provider.GetService(typeof(IWindowsFormsEditorService));

                if (editorService != null)
                {
                    if (EditorControl == null)
                    {
                        EditorControl = GetEditorControl();
                    }

                    // Writes the backing field directly, bypassing the setter, so the seeding
                    // assignment below is not skipped as unchanged when it equals the colour left
                    // from the previous edit, and the controls get refreshed.
                    _SelectedColor = Color.FromArgb(1, 0, 0, 0);

                    ColorDone = false;
                    if (value == null)
                    {
                        SelectedColor = Color.Empty;
                    }
                    else
                    {
                        SelectedColor = (Color)value;
                    }
                    // The seeding assignment above set ColorSet; clearing it here means only
                    // changes made while the drop-down is open count.
                    ColorSet = false;

                    // Blocks until the drop-down closes, whether from a click in the palette or
                    // list, the Transparent button, Delete, or the service itself.
                    editorService.DropDownControl(EditorControl);

                    // Starting from null, Empty or Transparent, the alpha is 0, and SelectedRGB
                    // keeps the current alpha, so a pick would stay invisible. For example, from
                    // Empty, clicking Red yields red with alpha 0, which is raised to 255 here.
                    // Empty (from Delete) and Transparent itself are left alone.
                    if (value == null || ((Color)value).IsEmpty || Math2.Matches((Color)value, Color.Transparent))
                    {
                        if (ColorSet)
                        { // If the default had an alpha of 0 make it 255
                            if (SelectedColor.A == 0 && !Math2.Matches(SelectedColor, Color.Transparent))
                            {
                                if (!SelectedColor.IsEmpty)
                                {
                                    SelectedColor = AlphaColorConverter.FromArgb(255, SelectedColor);
                                }
                            }
                        }
                    }

                    // Nothing was picked, or Escape was pressed, so the original object is handed
                    // back unchanged.
                    if (!ColorSet)
                    {

                        return value;
                    }
                    else
                    {

                        return SelectedColor;
                    }
                }
            }
            // Without a context, provider or editor service, no drop-down is shown and the base
            // editor decides the result.
            return base.EditValue(context, provider, value);
        }

        /// <summary>
        /// Every change funnels through here. The field is assigned before the controls are
        /// updated, so when the track bar, list or palette raise their own change events and call
        /// back in, the equality check ends the recursion.
        /// </summary>
        Color SelectedColor
        {
            get { return _SelectedColor; }
            set
            {
                Color nc = AlphaColorConverter.RenameColor(value);
                if (_SelectedColor == nc) return;
                _SelectedColor = nc;
                ColorSet = true;
                if (ColorDone) return;

                TrackBar.Value = SelectedAlpha;

                if (_SelectedColor.IsKnownColor && !_SelectedColor.IsSystemColor)
                {
                    // Named colours show hex and name; for example, Red gives "#FFFF0000 Red".
                    // ToArgb is negative whenever alpha is 128 or more, but X08 prints its
                    // two's-complement bits. Other colours show only hex.
                    ColorValueLabel.Text = string.Format("#{0:X08} {1}", _SelectedColor.ToArgb(), _SelectedColor.Name);
                }
                else
                {
                    ColorValueLabel.Text = string.Format("#{0:X08}", _SelectedColor.ToArgb());
                }
                // Hides the Transparent button when pressing it would change nothing.
                TransparentButton.Visible = SelectedColor != Color.Transparent;
                // Both pickers fall back to matching on RGB, so a half-transparent red still
                // highlights Red. Their ColorChanged events come back through SelectedRGB, which
                // keeps the current alpha and so leaves the colour unchanged.
                NamesListBox.SelectedColor = SelectedColor;
                Palette.SelectedColor = SelectedColor;
            }
        }

        /// <summary>
        /// Gets the opaque version of the current colour. The setter replaces RGB but keeps the
        /// current alpha, except for Transparent, which is taken whole so its alpha stays 0.
        /// </summary>
        Color SelectedRGB
        {
            get { return AlphaColorConverter.FromArgb(255, SelectedColor); }
            set
            {
                // Compares packed ARGB values, so a difference only in name does not count as a
                // change.
                if (SelectedColor.ToArgb() == value.ToArgb()) return;

                if (value == Color.Transparent)
                {
                    SelectedColor = value;
                }
                else
                {
                    SelectedColor = AlphaColorConverter.FromArgb(SelectedAlpha, value);
                }
            }
        }

        /// <summary>
        /// Gets the alpha channel of the current colour; setting it keeps RGB, so the track bar
        /// never changes the hue.
        /// </summary>
        byte SelectedAlpha
        {
            get { return SelectedColor.A; }
            set
            {
                if (SelectedAlpha == value) return;

                SelectedColor = AlphaColorConverter.FromArgb(value, SelectedColor);
            }
        }

        /// <summary>
        /// Builds the drop-down: a tab control with the palette and the names list on top, then a
        /// row holding the hex label and Transparent button, then an alpha track bar docked at the
        /// bottom.
        /// </summary>
        Control GetEditorControl()
        {
            System.Windows.Forms.Panel PanelControl = new System.Windows.Forms.Panel();
            PanelControl.Dock = DockStyle.Fill;

                TabControl = new TabControl();
                TabControl.Dock = DockStyle.Top;

                PaletteTab = new System.Windows.Forms.TabPage("Palette");
                NamesTab = new System.Windows.Forms.TabPage("Names");

                NamesListBox = new ColorListBox();
                NamesListBox.Dock = DockStyle.Fill;
                NamesTab.Controls.Add(NamesListBox);
                var cols = from c in AlphaColorConverter.KnownColors(false, true)
                           orderby c.Name
                           select (object)c;
                NamesListBox.Items.AddRange(cols.ToArray());
                // Any mouse click in the list closes the drop-down.
                NamesListBox.Close += CloseDropDown;
                NamesListBox.ColorChanged += NamesListBox_ColorChanged;

                Palette = new ColorPalette();
                Palette.Dock = DockStyle.Fill;
                PaletteTab.Controls.Add(Palette);
                Palette.Close += CloseDropDown;
                Palette.ColorChanged += Palette_ColorChanged;

                TabControl.TabPages.Add(PaletteTab);
                TabControl.TabPages.Add(NamesTab);
                TabControl.Height = 240;
            PanelControl.Controls.Add(TabControl);

            TrackBar = new TrackBar();
            TrackBar.Dock = DockStyle.Bottom;
            TrackBar.Minimum = 0;
            TrackBar.Maximum = 255;
            // Covers the full alpha range; arrow keys step by 8 and Page Up/Down by 16.
            TrackBar.SmallChange = 8;
            TrackBar.LargeChange = 16;
            TrackBar.TickFrequency = 8;
            TrackBar.ValueChanged += TrackBar_ValueChanged;

            ColorValueLabel = new Label();
            ColorValueLabel.Font = new Font("Lucida Sans Typewriter", ColorValueLabel.Font.Size * 1.2f);
            ColorValueLabel.TextAlign = ContentAlignment.MiddleLeft;
            ColorValueLabel.AutoSize = true;
            ColorValueLabel.Text = "#________";

            // Panel height is the three rows plus 8 px to spare; the label sits 2 px above the
            // docked track bar.
            PanelControl.Height = TabControl.Height + ColorValueLabel.Height + TrackBar.Height + 8;
            ColorValueLabel.Top = PanelControl.Height - TrackBar.Height - ColorValueLabel.Height - 2;
            TransparentButton = new Button();
            TransparentButton.AutoSize = true;
            TransparentButton.Text = "Transparent";
            // The button shares the label's row; its horizontal position is set on resize so it
            // stays right-aligned.
            TransparentButton.Top = ColorValueLabel.Top;
            TransparentButton.Click += TransparentButton_Click;

            PanelControl.Controls.Add(ColorValueLabel);
            PanelControl.Controls.Add(TransparentButton);
            PanelControl.Controls.Add(TrackBar);
            // The key handler is attached to the panel and to each focusable child, because
            // preview events go to whichever control has focus.
            PanelControl.PreviewKeyDown += PreviewKeyDown;
            PanelControl.Resize += PanelControl_Resize;

            TabControl.PreviewKeyDown += PreviewKeyDown;
            Palette.PreviewKeyDown += PreviewKeyDown;
            NamesListBox.PreviewKeyDown += PreviewKeyDown;
            TrackBar.PreviewKeyDown += PreviewKeyDown;

            // Focus landing on the tab strip is passed to the active page's content, so arrow keys
            // work there at once.
            TabControl.GotFocus += TabControl_GotFocus;

            return PanelControl;
        }

        void PanelControl_Resize(object sender, EventArgs e)
        {
            Panel PanelControl = sender as Panel;
            // Right-aligns the button against the panel's current width.
            TransparentButton.Left = PanelControl.Width - TransparentButton.Width;
        }

        void TransparentButton_Click(object sender, EventArgs e)
        {
            // Assigned through the setter, so ColorSet becomes true and Transparent is returned;
            // EditValue's alpha fix skips it because it matches Transparent.
            SelectedColor = Color.Transparent;
            CloseDropDown(null, EventArgs.Empty);
        }

        void TabControl_GotFocus(object sender, EventArgs e)
        {
            if (TabControl.SelectedTab == PaletteTab)
            {
                Palette.Focus();
            }
            else
            {
                NamesListBox.Focus();
            }
        }

        void PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            Keys k = e.KeyCode;
            switch (k)
            {
                case Keys.Escape:
                    // Escape only clears the flag, so EditValue returns the original value
                    // whenever the drop-down closes afterwards.
                    this.ColorSet = false;
                    break;
                case Keys.Delete:
                    // ColorDone is set first so the setter skips syncing the controls to Empty.
                    // ColorSet still becomes true unless the colour was already Empty, so Empty is
                    // returned.
                    this.ColorDone = true;
                    SelectedColor = Color.Empty;
                    CloseDropDown(null, EventArgs.Empty);
                    break;
                case Keys.OemPeriod:
                    double distance;
                    // Snaps to the colour NearestKnownColor returns and switches to the Names tab,
                    // where the setter has already selected it in the list.
                    Color nearest = AlphaColorConverter.NearestKnownColor(SelectedColor, out distance, false);
                    if (nearest != SelectedColor)
                    {
                        SelectedColor = nearest;
                        TabControl.SelectedTab = NamesTab;
                    }
                    break;
            }
        }

        void TrackBar_ValueChanged(object sender, EventArgs e)
        {
            // The bar's range is 0 to 255, so the cast to byte cannot wrap.
            SelectedAlpha = (byte)TrackBar.Value;
        }

        void NamesListBox_ColorChanged(object sender, EventArgs e)
        {
            // The list reports Empty when the colour matched no item; ignoring it keeps a cleared
            // selection from wiping the current colour.
            if (NamesListBox.SelectedColor.IsEmpty) return;
            SelectedRGB = NamesListBox.SelectedColor;
        }

        void CloseDropDown(object sender, EventArgs e)
        {
            if (editorService != null)
            {
                editorService.CloseDropDown();
            }
        }

        void Palette_ColorChanged(object sender, EventArgs e)
        {
            // Empty means no cell is selected, as when SelectedColor found no match; that must not
            // clear the current colour.
            if (Palette.SelectedColor.IsEmpty) return;
            SelectedRGB = Palette.SelectedColor;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Makes the property grid show a drop-down arrow for the value.
            return UITypeEditorEditStyle.DropDown;
        }

        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            // Lets the grid draw a swatch beside the value through PaintValue.
            return true;
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
            // A null value paints nothing; any other value is unboxed as a Color.
            if (e.Value != null)
            {
                Color c = (Color)e.Value;
                Rectangle r = e.Bounds;
                r.Inflate(-r.Width / 4, -r.Height / 4);
                e.Graphics.DrawRectangle(Pens.Black, r);
                using (SolidBrush b = new SolidBrush(c))
                {
                    e.Graphics.FillRectangle(b, e.Bounds);
                }

            }
        }

        /// <summary>
        /// A list box of colours, each drawn as a swatch with its name. Its SelectedColor maps any
        /// colour to the best-matching item and raises ColorChanged; Close fires on any click.
        /// </summary>
        public class ColorListBox : ListBox
        {
            public ColorListBox()
            {
                this.DrawMode = DrawMode.OwnerDrawFixed;
                this.Sorted = true;
                this.ItemHeight = 20;
                this.BorderStyle = BorderStyle.FixedSingle;
            }

            public event EventHandler ColorChanged;

            public event EventHandler Close;

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);

                // Raised after the base handling, so the click has already been processed by the
                // list.
                if (Close != null)
                    Close(this, EventArgs.Empty);
            }

            protected override void OnSelectedValueChanged(EventArgs e)
            {
                base.OnSelectedValueChanged(e);

                // No selection maps to Empty, which the setter turns into index -1.
                Color c = SelectedItem == null ? Color.Empty : (Color)SelectedItem;
                SelectedColor = c;
            }

            Color _SelectedColor;

            /// <summary>
            /// The setter looks for an item with the exact ARGB first, then by RGB alone. For
            /// example, 0x80FF0000 with no exact item matches one whose low 24 bits are FF0000.
            /// With no match, FirstOrDefault yields default(Color), which is Empty, so the
            /// selection is cleared. The stored value is the item, not the argument, so its alpha
            /// may differ.
            /// </summary>
            public Color SelectedColor
            {
                get { return _SelectedColor; }
                set
                {
                    if (SelectedColor == value) return;

                    Color c = value;
                    if (!c.IsEmpty)
                    {
                        int argb = value.ToArgb();
                        Color selcolor = this.Items.OfType<Color>().
                            FirstOrDefault(col => col.ToArgb() == argb);

                        if (selcolor.IsEmpty)
                        {
                            argb = argb & 0x00FFFFFF;
                            selcolor = this.Items.OfType<Color>().
                                FirstOrDefault(col => (col.ToArgb() & 0x00FFFFFF) == argb);
                        }

                        c = selcolor;
                    }

                    if (_SelectedColor != c)
                    {
                        // Stored before the list selection changes, so the OnSelectedValueChanged
                        // that follows sees an equal value and returns.
                        _SelectedColor = c;
                        if (c.IsEmpty)
                        {
                            this.SelectedIndex = -1;
                        }
                        else
                        {
                            this.SelectedItem = c;
                        }

                        if (ColorChanged != null)
                            ColorChanged(this, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Swatch width is twice the row height, then shrunk by 2 px per side; with ItemHeight
            /// 20 the box is 36 by 16, inset 2 px. The name starts 4 px to its right and is centred
            /// vertically.
            /// </summary>
            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                e.DrawBackground();

                Color c = (Color)Items[e.Index];

                Rectangle r = e.Bounds;
                r.Width = e.Bounds.Height * 2;
                r.Inflate(-2, -2);

                using (SolidBrush b = new SolidBrush(c))
                {
                    e.Graphics.FillRectangle(b, r);
                }

                e.Graphics.DrawRectangle(SystemPens.WindowText, r);

                // draw the text
                Rectangle textRect = e.Bounds;
                textRect.X = r.Right + 4;

                StringFormat sf = StringFormat.GenericDefault;
                sf.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString(c.Name, this.Font, SystemBrushes.WindowText, textRect, sf);

                // selected
                if ((e.State & DrawItemState.Selected) != 0)
                {
                    e.DrawFocusRectangle();
                }
                base.OnDrawItem(e);
            }
        } // class ColorListBox

        /// <summary>
        /// A grid of fixed colours picked by mouse or arrow keys. SelectedCell holds the state, and
        /// SelectedColor maps to and from it by RGB.
        /// </summary>
        public class ColorPalette : UserControl
        {
            /// <summary>
            /// Indexed [row, column], 6 rows by 8 columns. Each column is one hue family, and
            /// column 0 runs from white down to black. Points use X for the column and Y for the
            /// row.
            /// </summary>
            readonly Color[,] colors;
            Size sizeCell;
            Rectangle rcPalette;
            /// <summary>
            /// Negative inflate that shrinks each drawn swatch by 2 px per side, leaving a gap
            /// between cells.
            /// </summary>
            readonly Size sizeMargin = new Size(-2, -2);

            public event EventHandler ColorChanged;
            public event EventHandler Close;

            public ColorPalette()
            {
                colors = new Color[6, 8];
                colors[0, 0] = Color.White;
                colors[1, 0] = Color.FromArgb(224, 224, 224);
                colors[2, 0] = Color.Silver;
                colors[3, 0] = Color.Gray;
                colors[4, 0] = Color.FromArgb(64, 64, 64);
                colors[5, 0] = Color.Black;

                colors[0, 1] = Color.FromArgb(255, 192, 192);
                colors[1, 1] = Color.FromArgb(255, 128, 128);
                colors[2, 1] = Color.Red;
                colors[3, 1] = Color.FromArgb(192, 0, 0);
                colors[4, 1] = Color.Maroon;
                colors[5, 1] = Color.FromArgb(64, 0, 0);

                colors[0, 2] = Color.FromArgb(255, 224, 192);
                colors[1, 2] = Color.FromArgb(255, 192, 128);
                colors[2, 2] = Color.FromArgb(255, 128, 0);
                colors[3, 2] = Color.FromArgb(192, 64, 0);
                colors[4, 2] = Color.FromArgb(128, 64, 0);
                colors[5, 2] = Color.FromArgb(128, 64, 64);

                colors[0, 3] = Color.FromArgb(255, 255, 192);
                colors[1, 3] = Color.FromArgb(255, 255, 128);
                colors[2, 3] = Color.Yellow;
                colors[3, 3] = Color.FromArgb(192, 192, 0);
                colors[4, 3] = Color.Olive;
                colors[5, 3] = Color.FromArgb(64, 64, 0);

                colors[0, 4] = Color.FromArgb(192, 255, 192);
                colors[1, 4] = Color.FromArgb(128, 255, 128);
                colors[2, 4] = Color.Lime;
                colors[3, 4] = Color.FromArgb(0, 192, 0);
                colors[4, 4] = Color.Green;
                colors[5, 4] = Color.FromArgb(0, 64, 0);

                colors[0, 5] = Color.FromArgb(192, 255, 255);
                colors[1, 5] = Color.FromArgb(128, 255, 255);
                colors[2, 5] = Color.Cyan;
                colors[3, 5] = Color.FromArgb(0, 192, 192);
                colors[4, 5] = Color.Teal;
                colors[5, 5] = Color.FromArgb(0, 64, 64);

                colors[0, 6] = Color.FromArgb(192, 192, 255);
                colors[1, 6] = Color.FromArgb(128, 128, 255);
                colors[2, 6] = Color.Blue;
                colors[3, 6] = Color.FromArgb(0, 0, 192);
                colors[4, 6] = Color.Navy;
                colors[5, 6] = Color.FromArgb(0, 0, 64);

                colors[0, 7] = Color.FromArgb(255, 192, 255);
                colors[1, 7] = Color.FromArgb(255, 128, 255);
                colors[2, 7] = Color.Fuchsia;
                colors[3, 7] = Color.FromArgb(192, 0, 192);
                colors[4, 7] = Color.Purple;
                colors[5, 7] = Color.FromArgb(64, 0, 64);

                // Runs the layout once so sizeCell and rcPalette are set before the first paint or
                // click; base receives a null argument.
                OnSizeChanged(null);
            }

            private int Rows { get { return colors.GetLength(0); } }
            private int Cols { get { return colors.GetLength(1); } }

            protected Rectangle CellRect(Point cell)
            {
                // Out-of-range cells, such as (-1,-1) for no selection, give an empty rectangle.
                if (cell.X < 0 || cell.X >= Cols || cell.Y < 0 || cell.Y >= Rows) return Rectangle.Empty;

                return new Rectangle(rcPalette.Location + new Size(sizeCell.Width * cell.X, sizeCell.Height * cell.Y), sizeCell);
            }

            protected Point PtToCell(Point pt)
            {
                // Points in the centring border return (-1,-1). Otherwise integer division picks
                // the cell: with the palette at (4,4) and 20 by 30 cells, point (45,70) gives
                // (41/20, 66/30) = column 2, row 2.
                if (!rcPalette.Contains(pt)) return new Point(-1, -1);

                return new Point((pt.X - rcPalette.Location.X) / sizeCell.Width, (pt.Y - rcPalette.Location.Y) / sizeCell.Height);
            }

            public Color CellColor(Point cell)
            {
                if (cell.X < 0 || cell.X >= Cols || cell.Y < 0 || cell.Y >= Rows) return Color.Empty;

                return colors[cell.Y, cell.X];
            }

            /// <summary>
            /// (-1,-1) means no cell is selected.
            /// </summary>
            Point _SelectedCell = new Point(-1, -1);
            private Point SelectedCell
            {
                get { return _SelectedCell; }
                set
                {
                    if (_SelectedCell != value)
                    {
                        // Repaints only the old and new cells. For the (-1,-1) cell, CellRect is
                        // empty, and Invalidate with an empty rectangle repaints the whole
                        // control.
                        this.Invalidate(CellRect(_SelectedCell));
                        _SelectedCell = value;
                        this.Invalidate(CellRect(_SelectedCell));
                        // Raised on every change, including those made through SelectedColor; the
                        // editor routes it to SelectedRGB.
                        if (ColorChanged != null)
                            ColorChanged(this, EventArgs.Empty);
                    }
                }
            }
            public Color SelectedColor
            {
                get { return CellColor(SelectedCell); }
                set
                {
                    if (value.IsEmpty)
                    {
                        SelectedCell = new Point(-1, -1);
                        return;
                    }
                    // Matching ignores alpha. The scan is row by row and takes the first hit; no
                    // hit clears the selection.
                    int argb = value.ToArgb() & 0x00FFFFFF;
                    for (int row = 0; row < Rows; row++)
                    {
                        for (int col = 0; col < Cols; col++)
                        {
                            Point cell = new Point(col, row);
                            if ((CellColor(cell).ToArgb() & 0x00FFFFFF) == argb)
                            {
                                SelectedCell = cell;
                                return;
                            }
                        }
                    }
                    SelectedCell = new Point(-1, -1);
                }
            }
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                // Cells take the client size less 8 px, split evenly and rounded down, and the
                // grid is centred. For example, width 200 gives (192/8) = 24 px cells and a 192 px
                // grid starting at x = 4; height 210 gives 33 px cells and a 198 px grid starting
                // at y = 6.
                int cw = (this.ClientRectangle.Width - 8) / Cols;
                int ch = (this.ClientRectangle.Height - 8) / Rows;

                sizeCell = new Size(cw, ch);

                cw = sizeCell.Width * Cols;
                ch = sizeCell.Height * Rows;
                rcPalette = new Rectangle((this.ClientRectangle.Width - cw) / 2, (this.ClientRectangle.Height - ch) / 2, cw, ch);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                // The focus rectangle is drawn only while the control has focus, so the selected
                // cell is repainted whenever focus changes.
                this.Invalidate(CellRect(SelectedCell));
                base.OnGotFocus(e);
            }

            protected override void OnLostFocus(EventArgs e)
            {
                this.Invalidate(CellRect(SelectedCell));
                base.OnLostFocus(e);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                for (int r = 0; r < Rows; r++)
                {
                    for (int c = 0; c < Cols; c++)
                    {
                        Point cell = new Point(c, r);
                        Rectangle rcCell = CellRect(cell);
                        // Shrinks the swatch by the margin so the cells stay separated.
                        rcCell.Inflate(sizeMargin);
                        using (SolidBrush b = new SolidBrush(CellColor(cell)))
                        {
                            e.Graphics.FillRectangle(b, rcCell);
                        }
                        ControlPaint.DrawBorder3D(e.Graphics, rcCell);
                    }
                }

                // Only X is checked, because every path sets both coordinates in range or both to
                // -1.
                if (SelectedCell.X != -1)
                {
                    Rectangle rcCell = CellRect(SelectedCell);
                    if (this.ContainsFocus)
                    {
                        ControlPaint.DrawFocusRectangle(e.Graphics, rcCell);
                    }
                    // The highlight border sits one pixel inside the cell, within the focus
                    // rectangle.
                    rcCell.Inflate(-1, -1);
                    ControlPaint.DrawBorder(e.Graphics, rcCell, SystemColors.Highlight, ButtonBorderStyle.Solid);
                }
                base.OnPaint(e);
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                Point c = PtToCell(new Point(e.X, e.Y));
                // Clicks in the border around the grid are ignored.
                if (c.X != -1)
                {
                    SelectedCell = c;
                }
                base.OnMouseDown(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Capture is held while a button is down after a press in the control, so dragging
                // moves the selection across cells.
                if (this.Capture)
                {
                    Point c = PtToCell(new Point(e.X, e.Y));
                    if (c.X != -1)
                    {
                        SelectedCell = c;
                    }
                }
                base.OnMouseMove(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                // Releasing outside the grid keeps the selection made by dragging but leaves the
                // drop-down open.
                if (this.Capture && rcPalette.Contains(e.X, e.Y))
                {
                    if (Close != null)
                        Close(this, EventArgs.Empty);
                }
                base.OnMouseUp(e);
            }

            protected override bool IsInputKey(Keys keyData)
            {
                // Arrow keys would otherwise move focus to another control and never reach
                // OnKeyDown.
                switch (keyData)
                {
                    case Keys.Left:
                    case Keys.Right:
                    case Keys.Up:
                    case Keys.Down:
                        return true;
                }
                return base.IsInputKey(keyData);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                Size offset;
                // KeyData includes modifiers, so combinations such as Shift with an arrow fall
                // through to default.
                switch (e.KeyData)
                {
                    case Keys.Up:
                        offset = new Size(0, -1);
                        break;
                    case Keys.Down:
                        offset = new Size(0, 1);
                        break;
                    case Keys.Left:
                        offset = new Size(-1, 0);
                        break;
                    case Keys.Right:
                        offset = new Size(1, 0);
                        break;
                    default:
                        base.OnKeyDown(e);
                        return;
                }
                // Moves with wraparound on each axis: from (7,2), Right gives (8,2), which wraps
                // to (0,2). With no selection, Right turns (-1,-1) into (0,-1), which wraps to
                // (0,5), the bottom-left cell.
                Point cell = SelectedCell + offset;
                if (cell.X < 0) cell.X = Cols - 1;
                else if (cell.X >= Cols) cell.X = 0;
                if (cell.Y < 0) cell.Y = Rows - 1;
                else if (cell.Y >= Rows) cell.Y = 0;
                SelectedCell = cell;
                e.Handled = true;
                base.OnKeyDown(e);
            }
        } // class ColorPalette

    }
}
