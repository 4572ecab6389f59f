/*
 * Type converters for DateTime and TimeSpan that format values with the string from the property's
 * DateTimeFormatAttribute. They fall back to the base converters when the attribute is absent or
 * the target is not a string. Blank strings parse to null instead of reaching the base parser, and
 * null values format as an empty string.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuavaFen {
	/// <summary>
	/// Formats DateTime values using the property's DateTimeFormatAttribute; the
	/// format string may hold several formats separated by '$'.
	/// </summary>
  public class DateTimeFormatConverter : DateTimeConverter {
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
      var s = value as string;
      if (s != null && s.Length == 0) // Blank strings.
        return null;
      return base.ConvertFrom(context,culture,value);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
      if ((destinationType == typeof(string))) {
        if (value == null)
          return "";
        // The attribute is read through context.PropertyDescriptor, so string conversion needs a
        // context carrying the descriptor, such as ContextProxy.
        var formatting = (DateTimeFormatAttribute)context.PropertyDescriptor.Attributes[typeof(DateTimeFormatAttribute)];
        if (formatting != null) {
          var formatString = formatting.FormatString;
					// A DateTime becomes a DateTimeOffset according to its Kind (local offset for
					// Local or Unspecified, zero for Utc); other values are cast directly.
					var offsetValue = value is DateTime ? (DateTimeOffset)(DateTime)value : (DateTimeOffset)value;
					return MultiDateTimeFormat(offsetValue, formatString);
        }
      }
      return base.ConvertTo(context,culture,value,destinationType);
    }

		/// <summary>
		/// Formats each '$'-separated piece on its own and joins the results, so different patterns
		/// can be chained. A one-character piece is read as a standard format specifier, e.g. "d"
		/// for the short date.
		/// </summary>
		public static string MultiDateTimeFormat(DateTimeOffset dateTime, string FormatString) {
			var splitFormatStrings = FormatString.Split('$');
			var result = "";

			foreach (var format in splitFormatStrings)
				result += dateTime.ToString(format, Conversion.InvariantCulture);
			return result;
		}
	}

	public class TimeSpanFormatConverter : TimeSpanConverter {
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			var s = value as string;
			if (s != null && s.Length == 0) // Blank strings.
				return null;
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			if ((destinationType == typeof(string))) {
				if (value == null)
					return "";
				var formatting = (DateTimeFormatAttribute)context.PropertyDescriptor.Attributes[typeof(DateTimeFormatAttribute)];
				if (formatting != null) {
					var formatString = formatting.FormatString;
					// Unlike the DateTime converter, the format string is used whole, with no '$'
					// splitting.
					var timeSpan = (TimeSpan)value;
					return timeSpan.ToString(formatString, Conversion.InvariantCulture);
				}
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
