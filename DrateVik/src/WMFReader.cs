/*
 * Converts a Windows Metafile into a Folder of styled Poly shapes. LoadFile resets the per-file
 * drawing state and calls WalkRecords, which parses the record stream directly and passes each
 * record to MetafileCallback in the form a GDI+ enumeration callback receives. The callback keeps
 * a table of pens, brushes and placeholder objects, tracks the selected pen and brush, and turns
 * drawing records into Polys that SetupPoly styles from that selection. Unsupported features are
 * collected as messages that travel with the result. After parsing, the layer is flipped
 * vertically and the Folder is post-processed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik
{
    public class WMFReader
    {
        /// <summary>
        /// The list is created on the first error, so it stays null until something is reported.
        /// </summary>
        private void Error(string msg)
        {
            if (ErrorMessages == null)
                ErrorMessages = new List<string>();
            ErrorMessages.Add(msg);
        }

        /// <summary>
        /// An entry in the object table. Other marks objects such as palettes and fonts that are
        /// never drawn with but still occupy a slot.
        /// </summary>
        private class DCObject
        {
            public enum DCObjectType
            {
                Brush = 0,
                Pen = 1,
                Other = 2
            }

            public DCObjectType ObjType;
            public Color Color;
            /// <summary>
            /// Pen width taken from the first short of the pen's width field; zero for brushes and
            /// placeholders.
            /// </summary>
            public float Width;

            public override string ToString()
            {
                return $"{ObjType} : {Color}";
            }
        }

        private Layer pathLayer;
        private Poly pathPoly;
        /// <summary>
        /// Holds only the sign of the window extent (-1, 0 or 1), multiplied into the coordinates
        /// of shapes read after a SetWindowExt record.
        /// </summary>
        private short scaleX, scaleY;
        /// <summary>
        /// Maps table indices to objects; select and delete records refer to these keys.
        /// </summary>
        private Dictionary<int, DCObject> Objects;
        private DCObject Pen, Brush;
        private Color TextColor;
        private Color BkColor;
        /// <summary>
        /// Set once a RestoreDC record is seen, so every later SetupPoly call logs that saved state
        /// is not restored.
        /// </summary>
        private bool Restore;
        private List<string> ErrorMessages;

        public Folder LoadFile(string fileName)
        {
            using (var bm = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bm))
            {
                // The fields persist on the instance, so each load resets them; scale starts at 1
                // until a SetWindowExt record changes it.
                pathLayer = new Layer();
                pathPoly = null;
                scaleX = scaleY = 1;
                Objects = new Dictionary<int, DCObject>();
                Pen = Brush = null;
                TextColor = Color.Black;
                BkColor = Color.White;
                Restore = false;
                try
                {
                    WalkRecords(fileName);
                }
                catch (Exception e)
                {
                    // OK keeps the shapes added before the failing record and builds the Folder
                    // from them; Cancel rethrows the exception.
                    if (MessageBox.Show(e.ToString(), "Error parsing file; continue?", MessageBoxButtons.OKCancel) ==
                        DialogResult.Cancel)
                        throw;
                }

                // Negates y for the whole layer once, on top of any per-record sign from the
                // window extent.
                pathLayer.ScaleVector((1, -1));

                // LoadErrors is null when no error was reported.
                var f = new Folder(pathLayer) { LoadErrors = ErrorMessages };
                f.SmoothArcs(2);
                f.Fit(Folder.WorkspaceBounds);
                f.Trim();
                f.OptimizeStyle();
                return f;
            }
        }

        /// <summary>
        /// Feed the file's records to MetafileCallback as Graphics.EnumerateMetafile would
        /// (Mono does not implement it)
        /// </summary>
        private void WalkRecords(string fileName)
        {
            var bytes = System.IO.File.ReadAllBytes(fileName);
            // A placeable file starts with this 32-bit marker and a 22-byte header that comes
            // before the standard header.
            var pos = BitConverter.ToUInt32(bytes, 0) == 0x9AC6CDD7 ? 22 : 0; // placeable header
            // The standard header stores its own size in 16-bit words at offset 2, so a value of 9
            // skips 18 bytes.
            pos += BitConverter.ToUInt16(bytes, pos + 2) * 2;                 // META_HEADER
            // Pinning keeps the array from moving, so the pointers passed to the callback stay
            // valid until the handle is freed.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // Each record needs at least a 4-byte size and a 2-byte function number.
                while (pos + 6 <= bytes.Length)
                {
                    // Record sizes are counted in 16-bit words. A size of 5 means 10 bytes: 6
                    // bytes of header and two shorts of parameters.
                    var size = (int)BitConverter.ToUInt32(bytes, pos) * 2;
                    var function = BitConverter.ToUInt16(bytes, pos + 4);
                    // Function 0 ends the stream. A size below the header length or one that runs
                    // past the file also stops the walk, without an error.
                    if (function == 0 || size < 6 || pos + size > bytes.Length)
                        break;
                    // GDI+ numbers its WMF record types as 0x10000 plus the WMF function, so
                    // function 0x0201 becomes WmfSetBkColor. The pointer skips the 6-byte header,
                    // so only the parameters are passed.
                    MetafileCallback((EmfPlusRecordType)(0x10000 | function), 0, size - 6,
                        handle.AddrOfPinnedObject() + pos + 6, null);
                    pos += size;
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Reuses an open path Poly or creates one, then restyles it from the current pen and
        /// brush.
        /// </summary>
        private void StartPoly()
        {
            if (pathPoly == null)
                pathPoly = new Poly();
            SetupPoly(pathPoly);
        }

        /// <summary>
        /// Moves the open path Poly into the layer. An open outline loses its fill and its Top and
        /// Bottom settings. Clearing pathPoly makes the next StartPoly begin a new one.
        /// </summary>
        private void FinishPoly()
        {
            if (pathPoly != null)
            {
                pathLayer.Add(pathPoly);
                if (!pathPoly.Closed)
                {
                    pathPoly.Style.FillColor = Color.Empty;
                    pathPoly.Style.Top = null;
                    pathPoly.Style.Bottom = null;
                }
                pathPoly = null;
            }
        }

        /// <summary>
        /// Without a selected pen the outline is black with no width set. Without a selected brush
        /// the fill is transparent.
        /// </summary>
        private void SetupPoly(Poly p)
        {
            if (Restore)
                Error("RestoreDC is unsupported");

            p.Style.LineColor = Pen?.Color ?? Color.Black;
            p.Style.LineWidth = Pen?.Width;
            p.Style.FillColor = Brush?.Color ?? Color.Transparent;
        }

        /// <summary>
        /// Stores the new object under the lowest unused index. With 0, 1 and 2 in use and 1
        /// deleted, the next object gets 1, which keeps indices in step with the file's select and
        /// delete records.
        /// </summary>
        private void AddObject(DCObject.DCObjectType type, Color color, float width = 0f)
        {
            var dco = new DCObject { ObjType = type, Color = color, Width = width };
            int i = 0;
            while (Objects.TryGetValue(i, out _))
                i++;
            Objects.Add(i, dco);
        }

        /// <summary>
        /// Removing an index that is absent does nothing.
        /// </summary>
        private void DeleteObject(int i)
        {
            Objects.Remove(i);
        }

        /// <summary>
        /// An unknown index throws KeyNotFoundException, which ends the walk and reaches the prompt
        /// in LoadFile. Selecting an Other object changes neither the pen nor the brush.
        /// </summary>
        private void SelectObject(int i)
        {
            var dco = Objects[i];
            switch (dco.ObjType)
            {
                case DCObject.DCObjectType.Brush:
                    Brush = dco;
                    break;
                case DCObject.DCObjectType.Pen:
                    Pen = dco;
                    break;
            }
        }

        /// <summary>
        /// Called once per record with the parameters as raw bytes. It always returns true, the
        /// enumeration signal for continuing.
        /// </summary>
        private bool MetafileCallback(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data,
            PlayRecordCallback callbackData)
        {
            if (data == IntPtr.Zero)
                return true;

            // Parameters are read as 16-bit words. An odd trailing byte is dropped.
            var dataArray = new short[dataSize / 2];

            // A colour spans two shorts: red is the low byte of the first, green its high byte and
            // blue the low byte of the second. For example, 0x3412 and 0x0056 give R=0x12, G=0x34,
            // B=0x56.
            Color ColorFromData(int index)
            {
                return AlphaColorConverter.RenameColor(Color.FromArgb(dataArray[index] & 0xff,
                    dataArray[index] >> 8 & 0xff, dataArray[index + 1] & 0xff));
            }

            Marshal.Copy(data, dataArray, 0, dataArray.Length);
            switch (recordType)
            {
                case EmfPlusRecordType.WmfCreateBrushIndirect:
                    // Style 1 yields a transparent brush. Any other style is treated as solid,
                    // using the colour at shorts 1–2, and styles other than 0 are logged.
                    if (dataArray[0] == 1)
                        AddObject(DCObject.DCObjectType.Brush, Color.Transparent);
                    else
                    {
                        if (dataArray[0] != 0)
                            Error($"unsupported Brush style: {dataArray[0]}");
                        AddObject(DCObject.DCObjectType.Brush, ColorFromData(1));
                    }

                    break;
                case EmfPlusRecordType.WmfCreatePenIndirect:
                    // Style 5 yields a transparent pen. Styles 0 and 6 pass silently and others
                    // are logged. The width is short 1 and the colour is at shorts 3–4.
                    if (dataArray[0] == 5)
                        AddObject(DCObject.DCObjectType.Pen, Color.Transparent, dataArray[1]);
                    else
                    {
                        if (dataArray[0] != 0 && dataArray[0] != 6)
                            Error($"unsupported Pen style: {dataArray[0]}");
                        AddObject(DCObject.DCObjectType.Pen, ColorFromData(3), dataArray[1]);
                    }

                    break;
                case EmfPlusRecordType.WmfCreatePalette:
                    // The palette is never used, but it takes a table slot so later indices still
                    // match.
                    AddObject(DCObject.DCObjectType.Other, Color.Empty);
                    break;
                case EmfPlusRecordType.WmfSelectObject:
                    SelectObject(dataArray[0]);
                    break;
                case EmfPlusRecordType.WmfDeleteObject:
                    DeleteObject(dataArray[0]);
                    break;
                case EmfPlusRecordType.WmfSetTextColor:
                    TextColor = ColorFromData(0);
                    break;
                case EmfPlusRecordType.WmfSetBkColor:
                    BkColor = ColorFromData(0);
                    break;
                case EmfPlusRecordType.WmfSetROP2:
                    // Only raster mode 13 is accepted without a message. Others are logged but
                    // still drawn normally.
                    if (dataArray[0] != 13)
                        Error($"Unsupported SetROP2: {dataArray[0]}");
                    break;
                case EmfPlusRecordType.WmfRectangle:
                case EmfPlusRecordType.WmfEllipse:
                {
                    // The parameters list the corners in reverse, so shorts 3,2 form the first
                    // corner and shorts 1,0 the opposite one.
                    var rect = new Rect2((dataArray[3], dataArray[2]), (dataArray[1], dataArray[0]));
                    // Flushing the open path first keeps shapes in the layer in file order.
                    FinishPoly();
                    Poly shape;
                    switch (recordType)
                    {
                        case EmfPlusRecordType.WmfEllipse:
                            shape = new Poly(new EllipticalArc(rect));
                            break;
                        default:
                            shape = new Poly(rect);
                            break;
                    }

                    var m = new Matrix2();
                    m.Scale((scaleX, scaleY));
                    shape.Transform(m);
                    SetupPoly(shape);
                    // Closed is set after styling, so the shape keeps the brush fill.
                    shape.Closed = true;
                    pathLayer.Add(shape);
                }
                    break;
                case EmfPlusRecordType.WmfRoundRect:
                {
                    FinishPoly();
                    // Parameters are the corner height and width, then the two corners in reverse.
                    // A corner width of 20 and height of 10 give radii of 10 and 5.
                    var rect = new Rect2((dataArray[5], dataArray[4]), (dataArray[3], dataArray[2]));
                    double w2 = dataArray[1] / 2.0, h2 = dataArray[0] / 2.0;
                    var roundRect = new Poly(rect, w2, h2);
                    var m = new Matrix2();
                    m.Scale((scaleX, scaleY));
                    roundRect.Transform(m);
                    SetupPoly(roundRect);
                    pathLayer.Add(roundRect);
                    roundRect.Reverse();
                }
                    break;
                case EmfPlusRecordType.WmfSetWindowOrg:
                    break;
                case EmfPlusRecordType.WmfSetWindowExt:
                    // Only the signs are kept. A negative y extent (short 0) mirrors later y
                    // coordinates, and a zero extent collapses them to 0.
                    scaleY = (short)Math.Sign(dataArray[0]);
                    scaleX = (short)Math.Sign(dataArray[1]);
                    break;
                case EmfPlusRecordType.WmfLineTo:
                case EmfPlusRecordType.WmfMoveTo:
                case EmfPlusRecordType.WmfRealizePalette:
                case EmfPlusRecordType.WmfSelectPalette:
                case EmfPlusRecordType.WmfFillRegion:
                case EmfPlusRecordType.WmfCreateFontIndirect:
                    // A font still takes a table slot so later select and delete indices stay
                    // aligned. It is added before the unsupported message.
                    if (recordType == EmfPlusRecordType.WmfCreateFontIndirect)
                        AddObject(DCObject.DCObjectType.Other, Color.Empty);
                    Error($"Unsupported WMF record type: {recordType}");
                    break;
                case EmfPlusRecordType.WmfSetMapMode:
                case EmfPlusRecordType.WmfSetStretchBltMode:
                case EmfPlusRecordType.WmfSetPolyFillMode:
                case EmfPlusRecordType.WmfSaveDC:
                case EmfPlusRecordType.WmfRestoreDC:
                case EmfPlusRecordType.WmfSetBkMode:
                case EmfPlusRecordType.WmfSetTextAlign:
                case EmfPlusRecordType.WmfSetRelAbs:
                case EmfPlusRecordType.WmfEscape:
                    // These records change nothing, except that RestoreDC raises the flag that
                    // SetupPoly reports.
                    if (recordType == EmfPlusRecordType.WmfRestoreDC)
                        Restore = true;
                    break;
                case EmfPlusRecordType.WmfPolygon:
                case EmfPlusRecordType.WmfPolyline:
                {
                    // Short 0 is the point count n, followed by n x,y pairs, so n=3 needs 7
                    // shorts. A bad count logs an error and skips the record.
                    if (dataArray.Length < 1 || dataArray[0] < 0 || 1 + 2 * dataArray[0] > dataArray.Length)
                    {
                        Error($"Invalid point count in WMF record: {recordType}");
                        break;
                    }

                    var n = dataArray[0];
                    var j = 1;
                    var vs = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        vs[i] = (dataArray[j] * scaleX, dataArray[j + 1] * scaleY);
                        j += 2;
                    }

                    // A polygon becomes a closed Poly with fill. A polyline goes through the path
                    // Poly and is flushed at once, so FinishPoly removes its fill.
                    if (recordType == EmfPlusRecordType.WmfPolygon)
                    {
                        FinishPoly();
                        var poly = new Poly(vs, true);
                        SetupPoly(poly);
                        pathLayer.Add(poly);
                    }
                    else if (recordType == EmfPlusRecordType.WmfPolyline)
                    {
                        StartPoly();
                        pathPoly.AddVectors(vs);
                        FinishPoly();
                    }
                }
                    break;
                case EmfPlusRecordType.WmfPolyPolygon:
                {
                    // Short 0 is the polygon count n, the next n shorts are per-polygon point
                    // counts, and all points follow. With counts 4 and 3, the points start at
                    // index 3: the first polygon uses shorts 3–10 and the second 11–16.
                    if (dataArray.Length < 1 || dataArray[0] < 0 || 1 + dataArray[0] > dataArray.Length)
                    {
                        Error($"Invalid polygon count in WMF record: {recordType}");
                        break;
                    }

                    var n = (int)dataArray[0];
                    var o = 1;
                    var d = o + n;
                    FinishPoly();
                    for (var j = 0; j < n; j++)
                    {
                        var pts = dataArray[o++];
                        // A bad count stops the loop only. Polygons already added stay, and the
                        // rest of the record is skipped.
                        if (pts < 0 || d + 2 * pts > dataArray.Length)
                        {
                            Error($"Invalid point count in WMF record: {recordType}");
                            break;
                        }

                        var vs = new Vector2[pts];
                        for (var i = 0; i < pts; i++)
                        {
                            vs[i] = (dataArray[d] * scaleX, dataArray[d + 1] * scaleY);
                            d += 2;
                        }

                        var poly = new Poly(vs, true);
                        SetupPoly(poly);
                        pathLayer.Add(poly);
                    }
                }
                    break;
                case EmfPlusRecordType.WmfArc:
                case EmfPlusRecordType.WmfPie:
                case EmfPlusRecordType.WmfChord:
                {
                    FinishPoly();
                    // The bounding box comes from shorts 7–4 in reverse. The radial points at
                    // shorts 3,2 and 1,0 are passed to the arc in that order and swept clockwise.
                    var box = new Rect2((dataArray[7], dataArray[6]), (dataArray[5], dataArray[4]));
                    var s = new Vector2(dataArray[1], dataArray[0]);
                    var e = new Vector2(dataArray[3], dataArray[2]);
                    var arc = new EllipticalArc(box.Center, box.Width / 2, box.Height / 2, e, s, 0, DIR.CW);
                    var m = new Matrix2();
                    m.Scale((scaleX, scaleY));
                    arc.Transform(m);
                    var p = new Poly(arc);
                    switch (recordType)
                    {
                        case EmfPlusRecordType.WmfPie:
                            // A pie joins both arc ends to the centre; a chord joins the end back
                            // to the start. A plain arc stays open.
                            p.AddLast(new Line(p.EndPoint, arc.Center), new Line(arc.Center, p.StartPoint));
                            p.Closed = true;
                            break;
                        case EmfPlusRecordType.WmfChord:
                            p.AddLast(new Line(p.EndPoint, p.StartPoint));
                            p.Closed = true;
                            break;
                    }

                    SetupPoly(p);
                    pathLayer.Add(p);
                }
                    break;
                default:
                    // Any other record whose type name contains Create still takes a placeholder
                    // slot, so later object indices keep their meaning.
                    if (recordType.ToString().Contains("Create"))
                        AddObject(DCObject.DCObjectType.Other, Color.Empty);
                    Error($"Unsupported WMF record type: {recordType}");
                    break;
            }

            return true;
        }
    }
}
