using System;

namespace QuavaFen {
  /// <summary>
  /// Provides a format string for DateTime and TimeSpan values.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public class DateTimeFormatAttribute : Attribute {
    public string FormatString { get; protected set; }

    /// <summary>
    /// Stored as given; nothing checks that the format is valid.
    /// </summary>
    public DateTimeFormatAttribute(string formatString) {
      FormatString = formatString;
    }
  }
}
