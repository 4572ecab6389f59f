/*
 * Turns a DXF MTEXT formatting string into plain text while recording the last font family, bold,
 * italic, underline, height and colour met. Build moves a cursor i through the text: plain
 * characters are copied, braces are dropped, and backslash codes go to Command, which may consume
 * an argument ending in a semicolon. Formatting breaks become single spaces through Chunk.
 * OutputText trims the result, and Font makes a 100-pixel font from the recorded family and
 * styles. These outputs reflect only what Build has read.
 */
using QuavaFen;
using System;
using System.Drawing;

namespace DrateVik
{
    class MTextBuilder
    {
        /// <summary>
        /// Height stays null until an absolute \H value arrives, and a relative \H multiplying a
        /// null height leaves it null.
        /// </summary>
        public double? Height ;
        protected string output = "" ;
        protected string FamilyName = "Arial";
        public Color Color = Color.Black ;
        protected int i;
        protected string text;
        protected FontStyle Underline;
        protected FontStyle style;

        public MTextBuilder(string text)
        {
            this.text = text;
        }

        public string OutputText => output.Trim();
        public Font Font => new Font(FamilyName, 100.0f, style | Underline, GraphicsUnit.Pixel);

        /// <summary>
        /// Reading past the end yields '\0', which every loop treats as its stop, so an embedded
        /// '\0' also ends parsing.
        /// </summary>
        protected char Get => i < text.Length ? text[i] : '\0';

        protected void Advance()
        {
            if (i < text.Length) i++;
        }

        protected void Put(char c)
        {
            output += c.ToString();
        }

        protected void Chunk()
        {
            // A space is added only after non-empty output not already ending in one, so repeated
            // breaks collapse: "a\P\Pb" gives "a b".
            if (output.Length > 0 && !output.EndsWith(" ")) Put(' ');
        }

        public void Build()
        {
            while (true)
                switch (Get)
                {
                    case '\0':
                        Chunk();
                        return;
                    case '\\':
                        Advance();
                        Command();
                        break;
                    case '{':
                    case '}':
                        Advance();
                        break;
                    default:
                        Put(Get);
                        Advance();
                        break;
                }
        }

        protected void Command()
        {
            switch (Get)
            {
                // Escaped backslashes and braces are copied literally instead of being treated as
                // codes.
                case '\\':
                case '{':
                case '}':
                    Put(Get);
                    Advance();
                    break;
                // \~ is written out as an ordinary space.
                case '~':
                    Put(' ');
                    Advance();
                    break;
                // These codes take no argument and only force a break.
                case 'P':
                case 'O':
                case 'o':
                    Chunk();
                    Advance();
                    break;
                case 'L':
                    Chunk();
                    Advance();
                    Underline = FontStyle.Underline;
                    break;
                case 'l':
                    Chunk();
                    Advance();
                    Underline = FontStyle.Regular;
                    break;
                case 'F':
                case 'f':
                    Chunk();
                    Advance();
                    FontSpec();
                    break;
                case 'H':
                case 'h':
                    Chunk();
                    Advance();
                    HeightSpec();
                    break;
                case 'T':
                    Chunk();
                    Advance();
                    Arg();
                    break;
                case 'W':
                    Chunk();
                    Advance();
                    Arg();
                    break;
                case 'Q':
                    Chunk();
                    Advance();
                    Arg();
                    break;
                // \C reads its argument up to ';' without a break: "\C1;" sets Color from number
                // 1, and an unparsable number leaves Color as it was.
                case 'C':
                    Advance();
                    if (int.TryParse(Arg(), out int colorNumber)) Color = DXFio.ColorOfNumber(colorNumber);
                    break;
                case 'A':
                    Chunk();
                    Advance();
                    Arg();
                    break;
            // An unknown code is assumed to take an argument, so everything up to the next ';', or
            // to the end of the text, is swallowed.
            default :
                    Chunk();
                    Advance();
                    Arg();
                    break ;
            }
        }

        /// <summary>
        /// Arg collects characters up to ';' and consumes the ';'. With no ';' it returns the rest
        /// of the text.
        /// </summary>
        string Arg()
        {
            var result = "";
            while (Get != '\0')
            {
                if (Get == ';')
                {
                    Advance();
                    break;
                }
                result += Get.ToString();
                Advance();
            }
            return result;
        }

        /// <summary>
        /// "\fArial|b1|i0;" gives family "Arial" with Bold only. The family and style are reset
        /// first, and other |keys are skipped up to the next '|' or ';'.
        /// </summary>
        protected void FontSpec()
        {
            FamilyName = "";
            style = FontStyle.Regular;
            while (true)
                switch (Get)
                {
                    case ';':
                        Advance();
                        return;
                    case '\0':
                        return;
                    case '|':
                        Advance();
                        switch (Get)
                        {
                            case 'B':
                            case 'b':
                                Advance();
                                // Only a '1' after b sets bold, and the following character is
                                // consumed either way.
                                if (Get == '1') style |= FontStyle.Bold;
                                Advance();
                                break;
                            case 'I':
                            case 'i':
                                Advance();
                                if (Get == '1') style |= FontStyle.Italic;
                                Advance();
                                break;
                            default:
                                while (Get != '|' && Get != ';' && Get != '\0') Advance();
                                break;
                        }
                        break;
                    default:
                        FamilyName += Get.ToString();
                        Advance();
                        break;
                }
        }

        protected void HeightSpec()
        {
            var h = Arg();
            var relative = false;
            // "\H2.5;" sets 2.5, while "\H0.5x;" halves the current height. Parsing uses the
            // invariant culture, so '.' is the decimal mark, and an unparsable value changes
            // nothing.
            if (h.Length >= 1)
            {
                if (h[h.Length - 1] == 'x')
                {
                    relative = true;
                    h = h.Substring(0, h.Length - 1);
                }
                if (double.TryParse(h, System.Globalization.NumberStyles.Float, Conversion.InvariantCulture, out double val))
                {
                    if (relative) Height *= val;
                    else Height = val;
                }
            }
        }
    }
}
