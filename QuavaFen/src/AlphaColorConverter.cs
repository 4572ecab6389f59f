/*
 * Converts System.Drawing colors to and from text, preferring the name of a matching known color.
 * StringToColor accepts hex, alpha-red-green-blue, red-green-blue, alpha-plus-name and bare-name
 * forms, and ColorToString writes a name, an alpha-plus-name pair or ARGB hex. Every color the
 * parser builds passes through RenameColor, both in the FromArgb wrappers and at the end. As a
 * result, an unnamed color whose ARGB equals a non-system known color comes back as that named
 * color. KnownColors supplies the candidates for renaming, name lookup and the nearest-color
 * search.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;

namespace QuavaFen {
  /// <summary>
  /// TypeConverter for Color values with support for the correct known color. Handles
  /// named colors, ARGB hex colors, and colors of alpha, red, green, and blue components
  /// (will remap to a known color if there is an exact color match). Colors are rendered
  /// according to their type.
  /// </summary>
  public class AlphaColorConverter : BaseTypeConverter {
    /// <summary>
    /// Lists every KnownColor as a Color. System colors are dropped unless includeSystem is set. By
    /// default Fuchsia and Aqua are also dropped, because they share ARGB values with Magenta and
    /// Cyan, so ARGB lookups resolve to a single name.
    /// </summary>
    public static IEnumerable<Color> KnownColors(bool includeSystem=false, bool filterDups=true) {
      return Enum.GetValues(typeof(KnownColor))
        .OfType<KnownColor>()
        .Select(k => Color.FromKnownColor(k))
        .Where(c => (includeSystem || !c.IsSystemColor) && (!filterDups || (c.Name != "Fuchsia" && c.Name != "Aqua")));
    }

    /// <summary>
    /// Does a linear search for the smallest squared length of the difference between the Vector3
    /// conversions of the two colors. Colors that are not fully opaque, such as Transparent, are
    /// skipped, and an exact match (distance 0) stops early. distSq returns the winning distance,
    /// or double.MaxValue with Color.Empty when no candidate was checked.
    /// </summary>
    public static Color NearestKnownColor(Color color, out double distSq, bool includeSystem=false) {
      var best = double.MaxValue;
      var result = Color.Empty;
      var from = (Vector3)color;
      foreach (var c in KnownColors(includeSystem)) {
        if (c.A != 255)
          continue;
        var to = (Vector3)c;
        var diff = (from-to).SquaredLength;
        if (diff < best) {
          best = diff;
          result = c;
          if (diff == 0)
            break;
        }
      }
      distSq = best;
      return result;
    }

    /// <summary>
    /// Swaps an unnamed or system color for the non-system known color with the same ARGB value.
    /// Empty colors, colors already named, and partly transparent colors (alpha 1 to 254) come back
    /// unchanged. With the default filter, 0xFF00FFFF becomes Cyan rather than Aqua.
    /// </summary>
    public static Color RenameColor(Color color) {
      if (color.IsEmpty || (color.IsKnownColor && !color.IsSystemColor) || (color.A != 255 && color.A != 0))
        return color;
      int argb = color.ToArgb();
      var match = KnownColors().FirstOrDefault(c => c.ToArgb() == argb);
      // FirstOrDefault over Color yields Color.Empty when no ARGB value matches.
      if (match.IsEmpty)
        return color;
      if (!match.IsKnownColor)
        return color;
      return match;
    }

    /// <summary>
    /// Produces the text read back by StringToColor. That is "Empty" or a known name, or
    /// "alpha,Name" when the color's opaque version is named (alpha 128 over Red gives "128,Red").
    /// Otherwise it is hex, e.g. "#80010203" for alpha 128 and RGB 1,2,3.
    /// </summary>
    public static string ColorToString(Color color) {
      if (color.IsEmpty)
        return "Empty";
      if (color.IsKnownColor && !color.IsSystemColor)
        return color.Name;
      // Forcing alpha to 255 before renaming lets a translucent color still find the name of its
      // opaque counterpart.
      var noalpha = FromArgb(255, color);
      // If not a known color, return ARGB hex.
      if (!noalpha.IsKnownColor) {
        return String.Format("#{0:X08}", color.ToArgb());
      } else {
        if (color.A != 255)
          return String.Format("{0},{1}", color.A, noalpha.Name);
        else
          return noalpha.Name;
      }
    }

    /// <summary>
    /// Parses the forms written by ColorToString plus bare RGB and ARGB lists. Blank input yields
    /// Color.Empty. Input matching no form, an out-of-range component or an unknown name throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Color StringToColor(string s) {
      var result = Color.Empty;
      if (string.IsNullOrWhiteSpace(s))
        return result;
      // Remove spaces.
      s = s.Replace(" ", "");
      // Alternatives share group names, so one lookup per name serves every form; a group that did
      // not take part reads as an empty string.
      var match = Regex.Match(s, @"^(#(?<H>[0123456789ABCDEF]+)|(?<A>\d+),(?<R>\d+),(?<G>\d+),(?<B>\d+)|(?<R>\d+),(?<G>\d+),(?<B>\d+)|(?<A>\d+),(?<N>[A-Z]+)|(?<N>[A-Z]+))$", RegexOptions.IgnoreCase);
      if (!match.Success)
        throw new ArgumentOutOfRangeException("Color", s);
      var color = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "H")?.Value;
      if (!string.IsNullOrEmpty(color)) {
        if (color.Length == 3) // RGB shorthand expands to double-repeating identical hex digits.
          color = new String(color[0],2)+new String(color[1],2)+new String(color[2],2);
        if (!int.TryParse(color, NumberStyles.HexNumber, Conversion.InvariantCulture, out int argb))
          throw new ArgumentOutOfRangeException("Alpha", s);
        // Six or fewer digits get an opaque alpha OR-ed in, so "#F80" becomes 0xFFFF8800. Seven or
        // eight digits supply their own alpha in the high byte, and longer strings already failed
        // int.TryParse.
        result = FromArgb(color.Length <= 6 ? unchecked((int)0xFF000000) | argb : argb);
      } else {
        var sA = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "A")?.Value;
        var sR = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "R")?.Value;
        var sG = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "G")?.Value;
        var sB = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "B")?.Value;
        var sN = match.Groups?.OfType<Group>().FirstOrDefault(g => g.Name == "N")?.Value;
        if (!string.IsNullOrEmpty(sN)) {
          // The name "Empty" leaves result as Color.Empty so it round-trips; an alpha prefix is
          // still applied to it below.
          if (sN.ToLower() != "empty") {
            // Only the first "grey" is rewritten: "LightGrey" keeps "LightGr", inserts "a" and
            // appends "y", giving "LightGray".
            var greyIdx = sN.IndexOf("grey", StringComparison.InvariantCultureIgnoreCase);
            if (greyIdx != -1) // Convert from British to American.
              sN = sN.Substring(0, greyIdx+2) + "a" + sN.Substring(greyIdx+3);
            // The lookup includes system colors and the Aqua/Fuchsia duplicates so every known
            // name resolves case-insensitively. The final RenameColor keeps non-system names but
            // may swap a system color for a non-system one with equal ARGB.
            result = (KnownColors(true, false)).FirstOrDefault(c => String.Compare(c.Name, sN, true)==0);
            if (result.IsEmpty)
              throw new ArgumentOutOfRangeException("Name", s);
          }
          if (!string.IsNullOrEmpty(sA)) { // Name, Alpha.
            if (!int.TryParse(sA, NumberStyles.Integer, Conversion.InvariantCulture, out int a) || a < 0 || a > 255)
              throw new ArgumentOutOfRangeException("Alpha", s);
            result = FromArgb(a, result);
          }
        } else if (!string.IsNullOrEmpty(sR)) { // RGB.
          if (!int.TryParse(sR, NumberStyles.Integer, Conversion.InvariantCulture, out int r) || r < 0 || r > 255)
            throw new ArgumentOutOfRangeException("Red", s);
          if (!int.TryParse(sG, NumberStyles.Integer, Conversion.InvariantCulture, out int g) || g < 0 || g > 255)
            throw new ArgumentOutOfRangeException("Green", s);
          if (!int.TryParse(sB, NumberStyles.Integer, Conversion.InvariantCulture, out int b) || b < 0 || b > 255)
            throw new ArgumentOutOfRangeException("Blue", s);
          // Components are built opaque first and the optional alpha is applied after, so
          // "128,255,0,0" yields Red at alpha 128.
          result = FromArgb(255, r, g, b);
          if (!string.IsNullOrEmpty(sA)) { // RGB, Alpha.
            if (!int.TryParse(sA, NumberStyles.Integer, Conversion.InvariantCulture, out int a) || a < 0 || a > 255)
              throw new ArgumentOutOfRangeException("Alpha", s);
            result = FromArgb(a, result);
          }
        } else {
          throw new ArgumentOutOfRangeException("Color", s);
        }
      }
      result = RenameColor(result);
      return result;
    }

    /// <summary>
    /// All three FromArgb overloads wrap Color.FromArgb and rename the result, so callers get a
    /// named color whenever the ARGB value matches one.
    /// </summary>
    public static Color FromArgb(int alpha, Color baseColor) {
      return RenameColor(Color.FromArgb(alpha, baseColor));
    }

    public static Color FromArgb(int alpha, int red, int green, int blue) {
      return RenameColor(Color.FromArgb(alpha, red, green, blue));
    }

    public static Color FromArgb(int argb) {
      return RenameColor(Color.FromArgb(argb));
    }

    /// <summary>
    /// Values that are not Color fall back to Conversion.ToString.
    /// </summary>
    public override string ConvertValueToString(ITypeDescriptorContext context, CultureInfo culture, object value) {
      if (value is Color) {
        var color = (Color)value;
        return ColorToString(color);
      }
      return Conversion.ToString(value);
    }

    public override object ConvertStringToValue(string s, ITypeDescriptorContext context, CultureInfo culture) {
      return StringToColor(s);
    }
  }
}
