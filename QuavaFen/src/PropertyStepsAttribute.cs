using System;

namespace QuavaFen {
  /// <summary>
  /// Adds large and small change values to a property, optionally qualified
  /// (for example by distance units).
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
  public class PropertyStepsAttribute : Attribute {
    public double LargeChange { get; protected set; }
    public double SmallChange { get; protected set; }
    public object Qualifier { get; protected set; }

    /// <summary>
    /// Several may be applied to one member, so the qualifier distinguishes them; it stays null
    /// when omitted.
    /// </summary>
    public PropertyStepsAttribute(double largeChange, double smallChange, object qualifier = null) {
      LargeChange = largeChange;
      SmallChange = smallChange;
      Qualifier = qualifier;
    }
  }
}
