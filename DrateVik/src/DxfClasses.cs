/*
 * Maps DXF drawing records onto C# classes, one class per record kind. The DXFType attribute on
 * each class gives its record name, an optional section name, an optional end marker name, a flag
 * and the oldest format version. The DXFCode attribute on each property gives the DXF group code,
 * whether the property is required, and for arrays the code of the property that holds their
 * count. Most classes are plain data holders; the few computed properties (Visible, Closed, Text,
 * Transform and the ellipse angles) derive values from the stored group-code fields.
 */
using QuavaFen;
using DrateVik;
using System.ComponentModel;
using static DrateVik.DXFData;

namespace DrateVik
{
    /// <summary>
    /// A BLOCK record whose attribute names ENDBLK as its end marker, so a block runs from this
    /// record to a DXFEndBlock. Its Entities list holds the entities defined inside the block.
    /// </summary>
    [DXFType("BLOCK", "", "ENDBLK", true, AcadVersions.AC1006)]
    public class DXFBlock : DXFBlockItem
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbBlockBegin")]
        public string SubClassBlock { get; set; }

        [DXFCode(2, true, 0)]
        public override string Name { get => base.Name; set => base.Name = value; }

        [DXFCode(70, true, 0)]
        public int Flags { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 BasePoint { get; set; }

        [DXFCode(3, true, 0)]
        public string BlockName { get; set; }

        [DXFCode(4, false, 0)]
        public string Description { get; set; }

        /// <summary>
        /// Group code -1 appears only on list properties here (Entities, Vertexes, Objects), which
        /// hold nested records rather than a single group value.
        /// </summary>
        [DXFCode(-1, false, 0)]
        public DXFItemList<DXFEntity> Entities { get; set; }
    }

    /// <summary>
    /// The ENDBLK record that closes a DXFBlock; it carries only its subclass marker besides what
    /// DXFBlockItem provides.
    /// </summary>
    [DXFType("ENDBLK", "", "", false, AcadVersions.AC1006)]
    public class DXFEndBlock : DXFBlockItem
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbBlockEnd")]
        public string SubClassBlock { get; set; }
    }

    /// <summary>
    /// The ENTITIES section: a SECTION record with ENTITIES as its section name and ENDSEC as its
    /// end marker, holding the drawing's top-level entities.
    /// </summary>
    [DXFType("SECTION", "ENTITIES", "ENDSEC", false, AcadVersions.AC1006)]
    public class DXFEntities : DXFSection
    {
        [DXFCode(-1, false, 0)]
        public DXFItemList<DXFEntity> Entities { get; set; }

    }

    /// <summary>
    /// Base class for every drawing entity here, holding the group codes shared by all of them:
    /// handle, owner, layer, linetype, color, linetype scale and visibility.
    /// </summary>
    [DXFType("SECTION:ENTITIES", "", "", false, AcadVersions.AC1006)]
    public class DXFEntity : DXFItem
    {
        /// <summary>
        /// Handle and Owner are overridden only to attach group codes 5 and 330; reading and
        /// writing still go through DXFItem.
        /// </summary>
        [DXFCode(5, true, 0)]
        public override int Handle { get => base.Handle; set => base.Handle = value; }

        [DXFCode(330, true, 0)]
        public override int Owner { get => base.Owner; set => base.Owner = value; }

        /// <summary>
        /// DefaultValue from System.ComponentModel only records a default as metadata and does not
        /// assign it, so a new instance still starts with null here.
        /// </summary>
        [DXFCode(100, true, 0), DefaultValue("AcDbEntity")]
        public string SubClassEntity { get; set; }

        [DXFCode(8, true, 0)]
        public string LayerName { get; set; }

        [DXFCode(6, false, 0)]
        public string LinetypeName { get; set; }

        /// <summary>
        /// Nullable, unlike the other optional integers, so an absent color (null) can be told
        /// apart from color number 0.
        /// </summary>
        [DXFCode(62, false, 0)]
        public int? ColorNumber { get; set; }

        /// <summary>
        /// Declares 1 as the default but, like every DefaultValue here, does not set it; a freshly
        /// constructed entity has LinetypeScale 0.
        /// </summary>
        [DXFCode(48, false, 0), DefaultValue(1d)]
        public double LinetypeScale { get; set; }

        /// <summary>
        /// Stores the raw group 60 value; it is protected, so callers go through Visible instead.
        /// </summary>
        [DXFCode(60, false, 0)]
        protected int Invisible { get; set; }
        /// <summary>
        /// Only 0 counts as visible, so any nonzero Invisible value reads as false. Setting Visible
        /// writes exactly 0 or 1, so a stored value such as 2 becomes 1 after setting false.
        /// </summary>
        public bool Visible
        {
            get { return Invisible == 0; }
            set { Invisible = value ? 1 : 0; }
        }
    }

    /// <summary>
    /// Any other entity inside a block
    /// </summary>
    [DXFType("BLOCK:*", "", "", false, AcadVersions.AC1006)]
    public class DXFBlockEntity : DXFEntity
    {
    }

    /// <summary>
    /// A four-corner face; all four corners are required, and EdgeFlags is optional.
    /// </summary>
    [DXFType("3DFACE", "", "", false, AcadVersions.AC1006)]
    public class DXF3DFace : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbFace")]
        public string SubClassFace { get; set; }


        [DXFCode(10, true, 0)]
        public Vector3 Corner0 { get; set; }

        [DXFCode(11, true, 0)]
        public Vector3 Corner1 { get; set; }

        [DXFCode(12, true, 0)]
        public Vector3 Corner2 { get; set; }

        [DXFCode(13, true, 0)]
        public Vector3 Corner3 { get; set; }

        [DXFCode(70, false, 0)]
        public int EdgeFlags { get; set; }

    }

    /// <summary>
    /// Derives from DXFCircle, so an arc carries the circle's subclass marker, center, radius,
    /// thickness and extrusion, followed by its own AcDbArc marker and the two angles.
    /// </summary>
    [DXFType("ARC", "", "", false, AcadVersions.AC1006)]
    public class DXFArc : DXFCircle
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbArc")]
        public string SubClassArc { get; set; }


        [DXFCode(50, true, 0)]
        public double StartAngle { get; set; }

        [DXFCode(51, true, 0)]
        public double EndAngle { get; set; }
    }

    /// <summary>
    /// A circle; Center and Radius are required, while Thickness and ExtrusionDirection are
    /// optional.
    /// </summary>
    [DXFType("CIRCLE", "", "", false, AcadVersions.AC1006)]
    public class DXFCircle : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbCircle")]
        public string SubClassCircle { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 Center { get; set; }

        [DXFCode(40, true, 0)]
        public double Radius { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }
    }

    /// <summary>
    /// Marked with AC1012 as its oldest version, as are LWPOLYLINE, MTEXT and SPLINE; every other
    /// record type here uses AC1006.
    /// </summary>
    [DXFType("ELLIPSE", "", "", false, AcadVersions.AC1012)]
    public class DXFEllipse : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbEllipse")]
        public string SubClassEllipse { get; set; }


        [DXFCode(10, true, 0)]
        public Vector3 Center { get; set; }

        /// <summary>
        /// Endpoint of major axis, relative to center of ellipse
        /// </summary>
        [DXFCode(11, true, 0)]
        public Vector3 MajorAxisEndpoint { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        /// <summary>
        /// Ratio of minor axis to major axis (0.0 to 1.0)
        /// </summary>
        [DXFCode(40, true, 0)]
        public double Ratio { get; set; }

        [DXFCode(41, true, 0)]
        public double StartParameter { get; set; }

        [DXFCode(42, true, 0)]
        public double EndParameter { get; set; }

        /// <summary>
        /// Taken from the PolarAngle of MajorAxisEndpoint converted to Vector2. Because the
        /// endpoint is stored relative to the center, no subtraction of Center is needed.
        /// </summary>
        public double MajorAxisAngle
        {
            get { return ((Vector2)MajorAxisEndpoint).PolarAngle; }
        }

        /// <summary>
        /// The start parameter is passed through Math2.RadToDeg and added to MajorAxisAngle, so the
        /// result follows the major axis direction rather than the X axis; EndAngle works the same
        /// way with EndParameter.
        /// </summary>
        public double StartAngle
        {
            get { return MajorAxisAngle + Math2.RadToDeg(StartParameter); }
        }

        public double EndAngle
        {
            get { return MajorAxisAngle + Math2.RadToDeg(EndParameter); }
        }

        /// <summary>
        /// The Length of the Vector2 conversion of MajorAxisEndpoint; as with MajorAxisAngle, the
        /// center is not involved.
        /// </summary>
        public double MajorRadius
        {
            get { return ((Vector2)MajorAxisEndpoint).Length; }
        }

        /// <summary>
        /// Scales the major radius by Ratio: a MajorRadius of 10 with Ratio 0.5 gives a MinorRadius
        /// of 5.
        /// </summary>
        public double MinorRadius
        {
            get { return MajorRadius * Ratio; }
        }
    }

    /// <summary>
    /// A boundary edge used as an element of DXFHatch.StartEndPoints. It has no DXFType attribute,
    /// so it is reached only through that array.
    /// </summary>
    public class DXFStartEndPoints
    {
        /// <summary>
        /// Sets EdgeType explicitly, because DefaultValue(1) alone would leave it at 0.
        /// </summary>
        public DXFStartEndPoints() { EdgeType = 1; }

        [DXFCode(72, true, 0), DefaultValue(1)]
        public int EdgeType { get; set; }

        [DXFCode(10, true, 0)]
        public Vector2 StartPoint { get; set; }

        [DXFCode(11, true, 0)]
        public Vector2 EndPoint { get; set; }
    }

    /// <summary>
    /// A hatch with a single boundary loop made of line edges and a list of seed points. The count
    /// fields (91, 93, 98) default to 1 or 0 and must agree with the arrays they describe.
    /// </summary>
    [DXFType("HATCH", "", "", false, AcadVersions.AC1006)]
    public class DXFHatch : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbHatch")]
        public string SubClassHatch { get; set; }


        /// <summary>
        /// Group code 10 is shared by ElevationPoint, the StartEndPoints elements and SeedPoints,
        /// so these values cannot be told apart by code alone; their declaration order is where
        /// they differ.
        /// </summary>
        [DXFCode(10, true, 0)]
        public Vector3 ElevationPoint { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        /// <summary>
        /// Optional here, whereas DXFBlock and DXFInsert mark group 2 as required.
        /// </summary>
        [DXFCode(2, false, 0)]
        public override string Name { get => base.Name; set => base.Name = value; }

        [DXFCode(70, true, 0), DefaultValue(1)]
        public int SolidFillFlag { get; set; }

        [DXFCode(71, true, 0), DefaultValue(1)]
        public int AssociativityFlag { get; set; }

        [DXFCode(91, true, 0), DefaultValue(1)]
        public int CntBoundaryLoops { get; set; }

        [DXFCode(92, true, 0), DefaultValue(1)]
        public int BoundaryPathTypeFlag { get; set; }

        /// <summary>
        /// Holds the number of StartEndPoints elements; the array's DXFCode names 93 as its count
        /// code, so this value and the array length must match.
        /// </summary>
        [DXFCode(93, true, 0)]
        public int NumberOfEdges { get; set; }

        /// <summary>
        /// Each element contributes group 72 followed by groups 10 and 11 through
        /// DXFStartEndPoints.
        /// </summary>
        [DXFCode(10, false, 93)]
        public DXFStartEndPoints[] StartEndPoints { get; set; }

        [DXFCode(75, true, 0)]
        public int HatchStyle { get; set; }

        [DXFCode(76, true, 0), DefaultValue(1)]
        public int HatchPatternType { get; set; }

        [DXFCode(98, true, 0)]
        public int NumberOfSeedPoints { get; set; }

        /// <summary>
        /// Marked required, yet its count comes from NumberOfSeedPoints, which defaults to 0, so an
        /// empty array is a valid state.
        /// </summary>
        [DXFCode(10, true, 98)]
        public Vector2[] SeedPoints { get; set; }

        [DXFCode(450, true, 0)]
        public int SolidOrGradient { get; set; }

        [DXFCode(453, false, 0)]
        public int NumberOfColors { get; set; }

        [DXFCode(460, false, 0)]
        public double Rotation { get; set; }

        [DXFCode(461, false, 0)]
        public double GradientDefinition { get; set; }


    }

    /// <summary>
    /// A block reference. Name holds the block's name, and the placement comes from the insertion
    /// point, per-axis scale and rotation, plus optional column and row counts and spacing.
    /// </summary>
    [DXFType("INSERT", "", "", false, AcadVersions.AC1006)]
    public class DXFInsert : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbBlockReference")]
        public string SubClassInsert { get; set; }

        [DXFCode(66, false, 0)]
        public int VariableAttributesFlag { get; set; }

        [DXFCode(2, true, 0)]
        public override string Name { get => base.Name; set => base.Name = value; }

        [DXFCode(10, true, 0)]
        public Vector3 InsertionPoint { get; set; }

        [DXFCode(41, false, 0), DefaultValue(1d)]
        public double Xscale { get; set; }

        [DXFCode(42, false, 0), DefaultValue(1d)]
        public double Yscale { get; set; }

        [DXFCode(43, false, 0), DefaultValue(1d)]
        public double Zscale { get; set; }

        [DXFCode(50, false, 0)]
        public double Rotation { get; set; }

        [DXFCode(70, false, 0)]
        public int ColCount { get; set; }

        [DXFCode(71, false, 0)]
        public int RowCount { get; set; }

        [DXFCode(44, false, 0)]
        public double ColSpacing { get; set; }

        [DXFCode(45, false, 0)]
        public double RowSpacing { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        /// <summary>
        /// Packs the three scale fields into one Vector3 and unpacks it on set, so Scaling.z is the
        /// same value as Zscale.
        /// </summary>
        public Vector3 Scaling
        {
            get
            {
                return new Vector3(Xscale, Yscale, Zscale);
            }
            set
            {
                Xscale = value.x;
                Yscale = value.y;
                Zscale = value.z;
            }
        }

        /// <summary>
        /// Builds a new 2D matrix on each read, so changing the matrix it returns does not change
        /// the insert. Only Xscale, Yscale, Rotation and InsertionPoint feed it; Zscale,
        /// ExtrusionDirection and the column and row settings are ignored.
        /// </summary>
        public Matrix2 Transform
        {
            get
            {
                Matrix2 m = new Matrix2();

                // Scaling comes first, then rotation, then translation. Reordering these calls
                // would generally give a different matrix, because scaling, rotation and
                // translation do not commute.
                m.Scale(new Vector2(Xscale, Yscale), true);
                m.Rotate(Rotation, true);
                m.Translate((Vector2)InsertionPoint, true);

                return m;
            }
        }
    }

    [DXFType("LINE", "", "", false, AcadVersions.AC1006)]
    public class DXFLine : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbLine")]
        public string SubClassLine { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 StartPoint { get; set; }

        [DXFCode(11, true, 0)]
        public Vector3 EndPoint { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }
    }

    /// <summary>
    /// One vertex of a lightweight polyline, with optional widths, bulge and vertex id.
    /// </summary>
    [TypeConverter(typeof(CustomExpandableObjectConverter))]
    public class DXFLWPolyPoint
    {
        [DXFCode(10, true, 0)]
        public Vector2 Vertex { get; set; }

        [DXFCode(40, false, 0)]
        public double StartWidth { get; set; }

        [DXFCode(41, false, 0)]
        public double EndWidth { get; set; }

        [DXFCode(42, false, 0)]
        public double Bulge { get; set; }

        [DXFCode(91, false, 0)]
        public int VertexID { get; set; }
    }

    [DXFType("LWPOLYLINE", "", "", false, AcadVersions.AC1012)]
    public class DXFLWPolyline : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbPolyline")]
        public string SubClassPolyline { get; set; }

        /// <summary>
        /// Holds the vertex count; LWPolyPoints names 90 as its count code, so this must equal the
        /// array length.
        /// </summary>
        [DXFCode(90, true, 0)]
        public int NumberOfVertices { get; set; }

        [DXFCode(70, false, 0)]
        public int Flags { get; set; }

        [DXFCode(43, false, 0)]
        public double ConstantWidth { get; set; }

        [DXFCode(38, false, 0)]
        public double Elevation { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(10, false, 90)]
        public DXFLWPolyPoint[] LWPolyPoints { get; set; }

        /// <summary>
        /// Bit 0 of Flags.
        /// </summary>
        public bool Closed
        {
            get
            {
                return (Flags & 1) == 1;
            }
            set
            {
                // Toggles bit 0 only when it differs from the requested value, keeping the other
                // bits. With Flags 8, setting true gives 9 and setting false returns it to 8.
                // Without this check, setting true on 9 would flip it back to 8.
                if (Closed != value)
                {
                    Flags = Flags ^ 1;
                }
            }
        }
    }

    /// <summary>
    /// Multi-line text. The visible string is split between TextString (group 1) and the optional
    /// AdditionalText array (group 3); use Text to get it whole.
    /// </summary>
    [DXFType("MTEXT", "", "", false, AcadVersions.AC1012)]
    public class DXFMText : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbMText")]
        public string SubClassMText { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 InsertionPoint { get; set; }

        [DXFCode(40, false, 0)]
        public double InitialHeight { get; set; }

        [DXFCode(41, false, 0)]
        public double Width { get; set; }

        [DXFCode(71, false, 0)]
        public int AttachmentPoint { get; set; }

        [DXFCode(72, false, 0), DefaultValue(1)]
        public int DrawingDirection { get; set; }

        [DXFCode(1, true, 0)]
        public string TextString { get; set; }

        /// <summary>
        /// Has no count code, unlike the other arrays here, so its length comes only from how many
        /// group 3 values it holds.
        /// </summary>
        [DXFCode(3, false, 0)]
        public string[] AdditionalText { get; set; }

        public string Text
        {
            get
            {
                // Joins AdditionalText in array order, then appends TextString. AdditionalText
                // ["ab", "cd"] with TextString "ef" gives "abcdef". A null AdditionalText yields
                // just TextString.
                string t = "";
                if (AdditionalText != null) foreach (var s in AdditionalText)
                        t += s;
                return t + TextString; // the 250 character chunks of code 3 come before the rest in code 1
            }
        }

        [DXFCode(7, false, 0)]
        public string StyleName { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        [DXFCode(11, false, 0)]
        public Vector3 XaxisDirection { get; set; }

        [DXFCode(50, false, 0)]
        public double Rotation { get; set; }

        [DXFCode(73, false, 0), DefaultValue(1)]
        public int LineSpacingStyle { get; set; }

        [DXFCode(44, false, 0), DefaultValue(1d)]
        public double LineSpacingFactor { get; set; }

        [DXFCode(90, false, 0)]
        public int BackgroundFill { get; set; }
    }

    /// <summary>
    /// An old-style polyline whose attribute names SEQEND as its end marker; its vertices are
    /// separate VERTEX records collected in Vertexes.
    /// </summary>
    [DXFType("POLYLINE", "", "SEQEND", false, AcadVersions.AC1006)]
    public class DXFPolyline : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDb2dPolyline")]
        public string SubClassPolyline { get; set; }

        /// <summary>
        /// Marked required with a declared default of 1, which, as elsewhere, is not assigned at
        /// construction.
        /// </summary>
        [DXFCode(66, true, 0), DefaultValue(1)]
        public int EntitiesFollowFlag { get; set; }

        [DXFCode(10, true, 0)]
        public Vector2 Elevation { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(70, false, 0)]
        public int Flags { get; set; }

        [DXFCode(40, false, 0)]
        public double StartWidth { get; set; }

        [DXFCode(41, false, 0)]
        public double EndWidth { get; set; }

        [DXFCode(71, false, 0)]
        public int PolyfaceMeshMVertexCount { get; set; }

        [DXFCode(72, false, 0)]
        public int PolyfaceMeshNVertexCount { get; set; }

        [DXFCode(73, false, 0)]
        public int SmootSurfaceMDensity { get; set; }

        [DXFCode(74, false, 0)]
        public int SmootSurfaceNDensity { get; set; }

        [DXFCode(75, false, 0)]
        public int CurvesAndSmootSurfaceType { get; set; }

        /// <summary>
        /// Holds the VERTEX records that come between this POLYLINE and its SEQEND.
        /// </summary>
        [DXFCode(-1, false, 0)]
        public DXFItemList<DXFVertex> Vertexes { get; set; }

        /// <summary>
        /// Same bit-0 logic as DXFLWPolyline.Closed: the XOR runs only when the value changes, so
        /// other flag bits survive.
        /// </summary>
        public bool Closed
        {
            get
            {
                return (Flags & 1) == 1;
            }
            set
            {
                if (Closed != value)
                {
                    Flags = Flags ^ 1;
                }
            }
        }
    }

    /// <summary>
    /// One spline knot: its value (group 40) and an optional weight (group 41).
    /// </summary>
    [TypeConverter(typeof(CustomExpandableObjectConverter))]
    public class DXFKnot
    {
        [DXFCode(40, true, 0)]
        public double Value { get; set; }

        [DXFCode(41, false, 0), DefaultValue(1)]
        public double Weight { get; set; }
    }

    /// <summary>
    /// A spline. The counts in groups 72, 73 and 74 give the lengths of Knots, ControlPoints and
    /// FitPoints, so each count must match its array.
    /// </summary>
    [DXFType("SPLINE", "", "", false, AcadVersions.AC1012)]
    public class DXFSpline : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbSpline")]
        public string SubClassSpline { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        [DXFCode(70, true, 0)]
        public int SplineFlags { get; set; }

        [DXFCode(71, true, 0)]
        public int SplineCurveDegree { get; set; }

        [DXFCode(72, true, 0)]
        public int NumberOfKnots { get; set; }

        [DXFCode(73, true, 0)]
        public int NumberOfControlPoints { get; set; }

        [DXFCode(74, true, 0)]
        public int NumberOfFitPoints { get; set; }

        [DXFCode(42, false, 0), DefaultValue(0.0000001d)]
        public double KnotTolerance { get; set; }

        [DXFCode(43, false, 0), DefaultValue(0.0000001d)]
        public double ControlPointTolerance { get; set; }

        [DXFCode(44, false, 0), DefaultValue(0.0000000001d)]
        public double FitTolerance { get; set; }

        [DXFCode(12, false, 0)]
        public Vector3 StartTangent { get; set; }

        [DXFCode(13, false, 0)]
        public Vector3 EndTangent { get; set; }

        /// <summary>
        /// Knots share group code 40 with DXFKnot.Value, and their count is read from group 72,
        /// NumberOfKnots.
        /// </summary>
        [DXFCode(40, false, 72)]
        public DXFKnot[] Knots { get; set; }

        [DXFCode(10, true, 73)]
        public Vector3[] ControlPoints { get; set; }

        [DXFCode(11, false, 74)]
        public Vector3[] FitPoints { get; set; }
    }

    /// <summary>
    /// Single-line text. AlignPoint1 and Height are required; justification and the second
    /// alignment point are optional.
    /// </summary>
    [DXFType("TEXT", "", "", false, AcadVersions.AC1006)]
    public class DXFText : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbText")]
        public string SubClassText { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 AlignPoint1 { get; set; }

        [DXFCode(40, true, 0)]
        public double Height { get; set; }

        [DXFCode(1, true, 0)]
        public string TextString { get; set; }

        [DXFCode(50, false, 0)]
        public double Rotation { get; set; }

        [DXFCode(41, false, 0)]
        public double XScale { get; set; }

        [DXFCode(51, false, 0)]
        public double ObliqueAngle { get; set; }

        [DXFCode(7, false, 0)]
        public string StyleName { get; set; }

        [DXFCode(71, false, 0)]
        public int TextGenFlags { get; set; }

        [DXFCode(72, false, 0)]
        public int HorzJust { get; set; }

        [DXFCode(11, false, 0)]
        public Vector3 AlignPoint2 { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        /// <summary>
        /// A second AcDbText subclass marker placed just before the vertical justification. This
        /// matches the DXF TEXT layout, where group 73 follows a repeated AcDbText marker.
        /// </summary>
        [DXFCode(100, true, 0), DefaultValue("AcDbText")]
        public string SubClassText2 { get; set; }

        [DXFCode(73, false, 0)]
        public int VertJust { get; set; }
    }

    /// <summary>
    /// A polyline vertex that carries two subclass markers in order, AcDbVertex then AcDb2dVertex,
    /// both required.
    /// </summary>
    [DXFType("VERTEX", "", "", false, AcadVersions.AC1006)]
    public class DXFVertex : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbVertex")]
        public string SubClassVertex { get; set; }

        [DXFCode(100, true, 0), DefaultValue("AcDb2dVertex")]
        public string SubClass2dVertex { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 Vertex { get; set; }

        [DXFCode(40, false, 0)]
        public double StartWidth { get; set; }

        [DXFCode(41, false, 0)]
        public double EndWidth { get; set; }

        [DXFCode(42, false, 0)]
        public double Bulge { get; set; }

        [DXFCode(70, true, 0)]
        public int Flags { get; set; }

        [DXFCode(50, false, 0)]
        public double CurveFitTangentDirection { get; set; }

        [DXFCode(71, false, 0)]
        public int PolyfaceMeshVertexIndex0 { get; set; }

        [DXFCode(72, false, 0)]
        public int PolyfaceMeshVertexIndex1 { get; set; }

        [DXFCode(73, false, 0)]
        public int PolyfaceMeshVertexIndex2 { get; set; }

        [DXFCode(74, false, 0)]
        public int PolyfaceMeshVertexIndex3 { get; set; }

        [DXFCode(91, false, 0)]
        public int VertexID { get; set; }
    }

    /// <summary>
    /// A single point with an optional thickness, extrusion and angle.
    /// </summary>
    [DXFType("POINT", "", "", false, AcadVersions.AC1006)]
    public class DXFPoint : DXFEntity
    {
        [DXFCode(100, true, 0), DefaultValue("AcDbPoint")]
        public string SubClassPoint { get; set; }

        [DXFCode(10, true, 0)]
        public Vector3 Location { get; set; }

        [DXFCode(39, false, 0)]
        public double Thickness { get; set; }

        [DXFCode(210, false, 0)]
        public Vector3 ExtrusionDirection { get; set; }

        [DXFCode(50, false, 0)]
        public double Angle { get; set; }
    }

    /// <summary>
    /// The OBJECTS section, whose list is typed to DXFItem rather than DXFEntity, so it can hold
    /// non-entity records such as DXFDictionary.
    /// </summary>
    [DXFType("SECTION", "OBJECTS", "ENDSEC", false, AcadVersions.AC1006)]
    public class DXFObjects : DXFSection
    {
        [DXFCode(-1, false, 0)]
        public DXFItemList<DXFItem> Objects { get; set; }

    }

    /// <summary>
    /// A dictionary that holds one name (group 3) and one owner (group 350) as single values, so it
    /// can store only one entry.
    /// </summary>
    [DXFType("DICTIONARY", "", "", false, AcadVersions.AC1006)]
    public class DXFDictionary : DXFItem
    {
        [DXFCode(5, true, 0)]
        public override int Handle { get => base.Handle; set => base.Handle = value; }

        [DXFCode(330, true, 0)]
        public override int Owner { get => base.Owner; set => base.Owner = value; }

        [DXFCode(100, true, 0), DefaultValue("AcDbDictionary")]
        public string SubClassDictionary { get; set; }

        [DXFCode(3, false, 0)]
        public string EntryName { get; set; }

        [DXFCode(350, false, 0)]
        public int EntryOwner { get; set; }
    }
}
