using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QuavaFen {
    // The geometry enums. DrateVik's Poly stack spells some members otherwise: those names are aliases of the same values.

    /// <summary> turning direction (y up); DrateVik's POS is a solid's CW, NEG a hole's CCW </summary>
    [TypeConverter(typeof(FirstNameEnumConverter))]
    public enum DIR {
        /// <summary>
        /// CW is 0, so default(DIR) is CW.
        /// </summary>
        CW,
        CCW,
        POS = CW,
        NEG = CCW,
        WSclockwiseCW = CW,
        WScounterclockwiseCCW = CCW,
        Left = CCW,
    }

    public static class DIRExt {
        /// <summary>
        /// Through the aliases, POS.not() is NEG.
        /// </summary>
        public static DIR not(this DIR dir) => dir == DIR.CW ? DIR.CCW : DIR.CW;
    }

    public enum INTERSECTION {
        NONE,
        CROSS,
        COINCIDENT,
        TANGENT,
        NO_CROSS,
        MITER,
        ARROW,
        NODE,
        Point = CROSS,
        BoundaryOverlap = COINCIDENT,
        OVERLAP = TANGENT,
        TOUCH = NO_CROSS,
        BoundaryVertex = NO_CROSS,
    }

    /// <summary> side of a directed line </summary>
    public enum CLASSIFYLR {
        LEFT,
        RIGHT,
        LINE,
        BEYOND = LINE,
    }

    /// <summary> place along a directed line, for a point on it </summary>
    public enum CLASSIFYFB {
        BEHIND,
        START,
        BETWEEN,
        END,
        BEYOND,
    }

    /// <summary> place of a point relative to a directed line segment </summary>
    public enum CLASSIFY {
        LEFT,
        RIGHT,
        BEHIND,
        BEYOND,
        BETWEEN,
        ORIGIN,
        DESTINATION,
        BEGIN = BETWEEN,
        END = BEYOND,
    }

    public enum CONTAIN {
        INSIDE = 0,
        BOUNDARY = 1,
        OUTSIDE = 2,
        Inside = INSIDE,
        OnBoundary = BOUNDARY,
        Outside = OUTSIDE,
        /// <summary>
        /// ALL equals INSIDE, so a switch can have only one of them as a case label.
        /// </summary>
        ALL = INSIDE,
    }

    public enum PROXIMITY {
        None,
        Near,
        At,
    }

    /// <summary> a Line is a segment, a Ray starts at StartPoint, an Infinite line runs both ways </summary>
    [TypeConverter(typeof(FirstNameEnumConverter))]
    public enum LINETYPE {
        Line,
        Infinite,
        Ray,
        /// <summary>
        /// Aliases go by value as written: LINE and EXTENDED equal Ray, RAY equals Infinite, NYET
        /// equals Line.
        /// </summary>
        LINE = Ray,
        NYET = Line,
        RAY = Infinite,
        EXTENDED = Ray,
    }

    public enum LineCaps {
        Flat = 0,
        Square,
        Round,
        Triangle,
        SquareAnchor,
        RoundAnchor,
        DiamondAnchor,
        ArrowAnchor,
    }

    [TypeConverter(typeof(FirstNameEnumConverter))]
    public enum CubicShapes {
        Linear,
        Arch,
        Cusp,
        Loop,
        OneInflection,
        TwoInflections,
        Line = Linear,
        J = Arch,
    }

    public enum PixIndexRole {
        None,
        Entry,
        Exit,
        Coincident,
    }

    public enum BoolOps {
        Union,
        Intersection,
        Not,
    }

    public static class BasicHelper {
        /// <summary> the direction after the transform: a mirroring matrix turns it round </summary>
        public static DIR Transform(DIR dir, Matrix2 mat) => mat.Determinant < 0 ? dir.not() : dir;
    }

    /// <summary> shows an enum with alias members (property grid) under the name declared first for each value, each value once </summary>
    public class FirstNameEnumConverter : EnumConverter {
        public FirstNameEnumConverter(Type type) : base(type) {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
                return EnumType.GetFields(BindingFlags.Public | BindingFlags.Static).First(f => f.GetValue(null).Equals(value)).Name;
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
            new StandardValuesCollection(Enum.GetValues(EnumType).Cast<object>().Distinct().ToArray());
    }
}
