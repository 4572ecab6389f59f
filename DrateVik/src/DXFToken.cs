/*
 * Holds one DXF group as a numeric code plus a typed value, and links tokens into a list. Read
 * consumes two lines from an IDXFReader, a code line and then a value line, and the Value setter
 * converts the value text into the CLR type that CodeTypeOfCode picks for that code. Write does
 * the reverse, writing the code and a formatted value, and skips handles and code 100 unless the
 * writer is verbose. Vector walks forward through linked tokens whose codes rise by 10, filling
 * the components of one point.
 */
using QuavaFen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace DrateVik
{
    /// <summary>
    /// Lets property grids expand a token to show its Code, Value and LineNumber.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXFToken : LListNode<DXFToken>
    {
        protected int _Code;
        protected dynamic _Value;
        protected int _LineNumber;

        public DXFToken(int code, object value)
        {
            // _Code must be set before Value, because the setter reads CodeType to choose a
            // conversion; otherwise every value would be converted as code 0, a String.
            _Code = code;
            Value = value;
        }

        /// <summary>
        /// Runs once, before the type is first used, and registers an expandable description
        /// provider for lists of tokens.
        /// </summary>
        static DXFToken()
        {
            ExpandableTypeDescriptionProvider<List<DXFToken>>.AddProvider(false);
        }

        public int Code
        {
            [DebuggerStepThrough]
            get => _Code;
        }

        public dynamic Value
        {
            [DebuggerStepThrough]
            get => _Value;
            // String input is parsed by code category, and any other input is cast. Parse errors
            // (FormatException, OverflowException) leave the setter, and Read catches them.
            set
            {
                if (value is string)
                {
                    string str = (string)value;
                    // Only non-string codes are trimmed, so leading and trailing spaces in text
                    // values survive. Blank text gives the code's default, e.g. code 40 with "   "
                    // stores 0.0 and code 290 stores false.
                    if (TypeOfCode(Code) != typeof(string))
                    {
                        str = str.Trim();
                        if (string.IsNullOrWhiteSpace(str))
                        {
                            _Value = DefaultValueOfCode(Code);
                            return;
                        }
                    }
                    switch (CodeType)
                    {
                        case DXFCodeTypes.String:
                        case DXFCodeTypes.Comment:
                        case DXFCodeTypes.Unknown:
                            _Value = str;
                            break;

                        case DXFCodeTypes.Double:
                            _Value = double.Parse(str, Conversion.InvariantCulture);
                            break;

                        case DXFCodeTypes.Int16:
                        case DXFCodeTypes.Int32:
                            _Value = int.Parse(str, Conversion.InvariantCulture);
                            break;

                        case DXFCodeTypes.Int64:
                            _Value = long.Parse(str, Conversion.InvariantCulture);
                            break;

                        case DXFCodeTypes.HexHandle:
                            // Hex text has no prefix, e.g. "1F" becomes 31. Eight digits with the
                            // top bit set, such as "FFFFFFFF", parse as negative ints, and Write
                            // then skips them.
                            _Value = int.Parse(str, NumberStyles.AllowHexSpecifier, Conversion.InvariantCulture);
                            break;

                        case DXFCodeTypes.HexBinaryChunk:
                            _Value = str;
                            break;

                        case DXFCodeTypes.Bool:
                            // Any non-zero integer counts as true, e.g. "2" gives true and "0"
                            // gives false.
                            _Value = int.Parse(str, Conversion.InvariantCulture) != 0;
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                    return;
                }
                // value is dynamic, so these casts are bound at run time to its actual type. Int16
                // and handle codes are stored as int. Codes in no listed category store null.
                switch (CodeType)
                {
                    case DXFCodeTypes.String:
                    case DXFCodeTypes.Comment:
                    case DXFCodeTypes.Unknown:
                        _Value = (string)value;
                        break;

                    case DXFCodeTypes.Double:
                        _Value = (double)value;
                        break;

                    case DXFCodeTypes.Int16:
                    case DXFCodeTypes.Int32:
                    case DXFCodeTypes.HexHandle:
                        _Value = (int)value;
                        break;

                    case DXFCodeTypes.Int64:
                        _Value = (long)value;
                        break;

                    case DXFCodeTypes.Bool:
                        _Value = (bool)value;
                        break;

                    default:
                        _Value = null;
                        break;
                }
            }
        }

        public int LineNumber
        {
            [DebuggerStepThrough]
            get => _LineNumber;
            [DebuggerStepThrough]
            internal set => _LineNumber = value;
        }

        /// <summary>
        /// t is passed by ref and ends on the first token not used. With codes 10, 20, 30 and
        /// degree 3, it fills components 0, 1 and 2 and leaves t after the 30. If the next code is
        /// not n+10, or the list ends, the loop stops early and the remaining components keep their
        /// default.
        /// </summary>
        public static Vector3 Vector(ref DXFToken t, int degree = 2)
        {
            Vector3 r = new Vector3();
            int n = t.Code;
            for (int i = 0; i < degree && t != null && t.Code == n; i++)
            {
                n += 10;
                r[i] = t.Value;
                t = t.Next;
            }

            return r;
        }

        public DXFCodeTypes CodeType
        {
            [DebuggerStepThrough]
            get => CodeTypeOfCode(Code);
        }

        /// <summary>
        /// Ranges are tested in this order, and the first match wins. For example, 5 gives
        /// HexHandle, 999 gives Comment, 1005 gives String, 1071 gives Int32 while 1070 gives
        /// Int16, and a code such as -1 or 500 falls through to Unknown.
        /// </summary>
        public static DXFCodeTypes CodeTypeOfCode(int code)
        {
            if (code >= 0 && code <= 4
                || code >= 6 && code <= 9
                || code == 100
                || code == 102
                || code >= 300 && code <= 309
                || code >= 410 && code <= 419
                || code >= 430 && code <= 439
                || code >= 470 && code <= 479
                || code >= 1000 && code <= 1009)
                return DXFCodeTypes.String;
            if (code >= 60 && code <= 79
                || code >= 170 && code <= 179
                || code >= 270 && code <= 289
                || code >= 370 && code <= 389
                || code >= 400 && code <= 409
                || code >= 1060 && code <= 1070)
                return DXFCodeTypes.Int16;
            if (code >= 90 && code <= 99
                || code >= 420 && code <= 429
                || code >= 450 && code <= 459
                || code == 1071)
                return DXFCodeTypes.Int32;
            if (code >= 160 && code <= 169
                || code >= 440 && code <= 449)
                return DXFCodeTypes.Int64;
            if (code == 5
                || code == 105
                || code >= 320 && code <= 369
                || code >= 390 && code <= 399
                || code >= 480 && code <= 481)
                return DXFCodeTypes.HexHandle;
            if (code >= 290 && code <= 299)
                return DXFCodeTypes.Bool;
            if (code >= 10 && code <= 59
                || code >= 110 && code <= 149
                || code >= 210 && code <= 239
                || code >= 460 && code <= 469
                || code >= 1010 && code <= 1059)
                return DXFCodeTypes.Double;
            if (code >= 310 && code <= 319)
                return DXFCodeTypes.HexBinaryChunk;
            if (code == 999)
                return DXFCodeTypes.Comment;
            return DXFCodeTypes.Unknown;
        }

        /// <summary>
        /// Gives the CLR type that the setter stores for a code. Both Int16 and handle codes widen
        /// to int.
        /// </summary>
        public static Type TypeOfCode(int code)
        {
            switch (CodeTypeOfCode(code))
            {
                case DXFCodeTypes.String:
                case DXFCodeTypes.Comment:
                case DXFCodeTypes.Unknown:
                    return typeof(string);

                case DXFCodeTypes.Double:
                    return typeof(double);

                case DXFCodeTypes.Int16:
                case DXFCodeTypes.Int32:
                    return typeof(int);

                case DXFCodeTypes.Int64:
                    return typeof(long);

                case DXFCodeTypes.HexHandle:
                    return typeof(int);

                case DXFCodeTypes.HexBinaryChunk:
                    return typeof(string);

                case DXFCodeTypes.Bool:
                    return typeof(bool);

                default:
                    throw new NotSupportedException("Unknown DXF group code");
            }
        }

        /// <summary>
        /// Text categories give null. Value types give their zero value from Activator, e.g. 0, 0.0
        /// or false. Any exception from the lookup also gives null.
        /// </summary>
        public static dynamic DefaultValueOfCode(int code)
        {
            try
            {
                Type type = TypeOfCode(code);
                if (type == typeof(string))
                {
                    return null;
                }
                return Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True for the first code of a coordinate group, the one Vector starts from before
        /// stepping +10 to the next component.
        /// </summary>
        public static bool CodeIsVectorX(int code)
        {
            if (code >= 10 && code <= 18
                || code >= 110 && code <= 112
                || code >= 210 && code <= 213
                || code >= 1010 && code <= 1013)
                return true;
            return false;
        }

        public bool IsEof
        {
            [DebuggerStepThrough]
            get => Code == 0 && Value == "EOF";
        }

        /// <summary>
        /// Returns null once the reader has no more lines. A non-numeric code line throws out of
        /// Read, while a bad value line is reported and replaced.
        /// </summary>
        public static DXFToken Read(IDXFReader rdr)
        {
            string line;
            int code;

            if ((line = rdr.GetLine()) == null)
                return null;
            code = int.Parse(line.Trim(), Conversion.InvariantCulture);
            // If a code has no value line, the error is reported and an EOF token is returned, so
            // a caller that stops on IsEof ends cleanly.
            if ((line = rdr.GetLine()) == null)
            {
                rdr.OnError("Unexpected end of file", -1);
                return new DXFToken(0, "EOF");
            }
            try
            {
                // rdr.LineNumber is read after the value line, so it records where the value sits.
                return new DXFToken(code, line) { LineNumber = rdr.LineNumber };
            }
            catch (Exception e)
            {
                rdr.OnError(e.Message, -1);
                // This fallback keeps the code but uses the default value, e.g. code 40 with "abc"
                // becomes 0.0. Its LineNumber stays 0.
                return new DXFToken(code, DefaultValueOfCode(code));
            }
        }

        public void Write(IDXFWriter dxf)
        {
            // Handles are written only in verbose output, and negative handles are never written.
            if (CodeType == DXFCodeTypes.HexHandle && (Value < 0 || !dxf.VerboseOutput))
                return; // skip negative handles, and all handles unless verbose
            if (Code == 100 && !dxf.VerboseOutput)
                return; // skip redundant code 100 codes

            // Codes are right-aligned to width 3, e.g. 8 becomes "  8" and 1000 stays "1000".
            dxf.PutLine(Code.ToString(Conversion.InvariantCulture).PadLeft(3, ' '));
            switch (CodeType)
            {
                case DXFCodeTypes.String:
                case DXFCodeTypes.Comment:
                case DXFCodeTypes.Unknown:
                    dxf.PutLine("{0}", Value);
                    break;

                case DXFCodeTypes.Double:
                    // Magnitudes below 1e10 use fixed notation with up to 15 decimals, e.g. 1.0
                    // becomes "1" and 0.25 becomes "0.25". Larger values use exponent form, e.g.
                    // 2.5e12 becomes "2.5E+12".
                    if (Math.Abs((double)Value) < 10000000000.0)
                        dxf.PutLine("{0:0.###############}", Value);
                    else
                        dxf.PutLine("{0:0.###############E+00}", Value);
                    break;

                case DXFCodeTypes.Int16:
                case DXFCodeTypes.Int32:
                case DXFCodeTypes.Int64:
                    // Integers are right-aligned to width 6, e.g. 1 becomes "     1".
                    dxf.PutLine("{0,6}", Value);
                    break;

                case DXFCodeTypes.HexHandle:
                    // Handles are written as uppercase hex without a prefix, matching how the
                    // setter parses them, e.g. 31 becomes "1F".
                    dxf.PutLine("{0:X}", Value);
                    break;

                case DXFCodeTypes.HexBinaryChunk:
                    throw new NotSupportedException();

                case DXFCodeTypes.Bool:
                    // Booleans are written as the integers 1 or 0, which the setter reads back as
                    // non-zero or zero.
                    dxf.PutLine("{0,6}", Value ? 1 : 0);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Formats code and value with the invariant culture, e.g. "10: 1.5".
        /// </summary>
        public override string ToString() =>
            string.Format(Conversion.InvariantCulture, "{0}: {1}", Code, Value);
    }
}
