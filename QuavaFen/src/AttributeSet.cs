/*
 * Holds the component-model attributes for one property. The common ones (category, display name,
 * description, browsable, read-only, order, default value, editor, type converter, refresh,
 * inline) are kept as settable properties, and any other attribute goes in a list. Add sorts
 * incoming attributes into those properties or the list. The Attributes sequence, which the set
 * also enumerates as, creates attribute objects from the properties on each pass and then yields
 * the stored list. LoadXml fills the same state from child elements of an XElement, and SaveXml
 * writes it back under matching element names.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QuavaFen {
  public class AttributeSet : IEnumerable<Attribute> {
    /// <summary>
    /// Attributes with no dedicated property, in the order added; this stays null until the first
    /// such attribute arrives.
    /// </summary>
    protected List<Attribute> _Attributes;

    /// <summary>
    /// Properties become attributes only when they differ from their defaults: Browsable yields
    /// BrowsableAttribute.No only when false, ReadOnly only when true, and null properties yield
    /// nothing. The listed attributes always follow the typed ones, so their original order
    /// relative to them is not kept.
    /// </summary>
    public IEnumerable<Attribute> Attributes {
      get {
        if (Category != null)
          yield return new System.ComponentModel.CategoryAttribute(Category);
        if (DisplayName != null)
          yield return new System.ComponentModel.DisplayNameAttribute(DisplayName);
        if (Description != null)
          yield return new System.ComponentModel.DescriptionAttribute(Description);
        if (!Browsable)
          yield return System.ComponentModel.BrowsableAttribute.No;
        if (ReadOnly)
          yield return new System.ComponentModel.ReadOnlyAttribute(true);
        if (Order != null)
          yield return new OrderAttribute(Order.Value);
        if (DefaultValue != null)
          yield return new System.ComponentModel.DefaultValueAttribute(DefaultValue);
        // The editor is registered against UITypeEditor as its editor base type.
        if (EditorType != null)
          yield return new System.ComponentModel.EditorAttribute(EditorType, typeof(System.Drawing.Design.UITypeEditor));
        if (TypeConverterType != null)
          yield return new System.ComponentModel.TypeConverterAttribute(TypeConverterType);
        if (Refresh != null)
          yield return new System.ComponentModel.RefreshPropertiesAttribute(Refresh.Value);
        if (Inline)
          yield return new InlineAttribute();
        if (_Attributes != null)
          foreach (var attribute in _Attributes)
            yield return attribute;
      }
    }

    /// <summary>
    /// Defaults to true, so a set built with no BrowsableAttribute leaves the property visible.
    /// </summary>
    public bool Browsable { get; set; } = true;

    public AttributeSet() { }

    public AttributeSet(IEnumerable<Attribute> attributes) {
      AddRange(attributes);
    }

    public AttributeSet(params Attribute[] attributes) {
      Add(attributes);
    }

    /// <summary>
    /// Later attributes overwrite earlier ones of the same kind, and null entries are skipped.
    /// Editor and converter attributes carry only a type name, which is resolved to a Type through
    /// NullableType.FindType.
    /// </summary>
    public void Add(params Attribute[] attributes) {
      foreach (var attribute in attributes) {
        if (attribute == null)
          continue;
        if (attribute is System.ComponentModel.CategoryAttribute)
          Category = ((System.ComponentModel.CategoryAttribute)attribute).Category;
        else if (attribute is System.ComponentModel.DisplayNameAttribute)
          DisplayName = ((System.ComponentModel.DisplayNameAttribute)attribute).DisplayName;
        else if (attribute is System.ComponentModel.DescriptionAttribute)
          Description = ((System.ComponentModel.DescriptionAttribute)attribute).Description;
        else if (attribute is System.ComponentModel.BrowsableAttribute)
          Browsable = ((System.ComponentModel.BrowsableAttribute)attribute).Browsable;
        else if (attribute is System.ComponentModel.ReadOnlyAttribute)
          ReadOnly = ((System.ComponentModel.ReadOnlyAttribute)attribute).IsReadOnly;
        else if (attribute is OrderAttribute)
          Order = ((OrderAttribute)attribute).Order;
        else if (attribute is System.ComponentModel.DefaultValueAttribute)
          DefaultValue = ((System.ComponentModel.DefaultValueAttribute)attribute).Value;
        else if (attribute is System.ComponentModel.EditorAttribute)
          EditorType = NullableType.FindType(((System.ComponentModel.EditorAttribute)attribute).EditorTypeName);
        else if (attribute is System.ComponentModel.TypeConverterAttribute)
          TypeConverterType = NullableType.FindType(((System.ComponentModel.TypeConverterAttribute)attribute).ConverterTypeName);
        else if (attribute is System.ComponentModel.RefreshPropertiesAttribute)
          Refresh = ((System.ComponentModel.RefreshPropertiesAttribute)attribute).RefreshProperties;
        else if (attribute is InlineAttribute)
          Inline = true;
        else {
          // When the attribute type's AttributeUsage forbids multiples, existing instances of that
          // exact type are removed first, so the newest wins. AllowMultiple types such as
          // PropertyStepsAttribute accumulate; when no usage is found, duplicates are kept.
          if (_Attributes == null)
            _Attributes = new List<Attribute>();
          // If the attribute can only appear once, remove duplicates.
          var usage = attribute.GetType().GetCustomAttribute<AttributeUsageAttribute>();
          if (usage != null && !usage.AllowMultiple)
            _Attributes.RemoveAll(a => a.GetType() == attribute.GetType());
          _Attributes.Add(attribute);
        }
      }
    }

    /// <summary>
    /// Null input is ignored, and each item goes through Add so the same replacement rules apply.
    /// </summary>
    public void AddRange(IEnumerable<Attribute> attributes) {
      if (attributes == null)
        return;
      foreach (var attribute in attributes)
        Add(attribute);
    }

    public string Category { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public bool ReadOnly { get; set; }
    public float? Order { get; set; }
    public object DefaultValue { get; set; }
    public Type EditorType { get; set; }
    public Type TypeConverterType { get; set; }
    public System.ComponentModel.RefreshProperties? Refresh { get; set; }
    public bool Inline { get; set; }

    /// <summary>
    /// Reads child elements by local name and ignores unknown names. Browsable, ReadOnly and Order
    /// keep their previous values when the text does not parse, while Formatting, Scrubber and
    /// DistanceUnits throw on malformed text. Several names are shorthands that set a converter or
    /// editor and add extra attributes.
    /// </summary>
    public void LoadXml(XElement node) {
      foreach (var item in node.Elements()) {
        switch (item.Name.LocalName) {
          case "Category":
            Category = item.Value;
            break;
          case "DisplayName":
            DisplayName = item.Value;
            break;
          case "Description":
            Description = item.Value;
            break;
          case "Browsable":
            if (!bool.TryParse(item.Value, out var browsable))
              break;
            Browsable = browsable;
            break;
          case "ReadOnly":
            if (!bool.TryParse(item.Value, out var readOnly))
              break;
            ReadOnly = readOnly;
            break;
          case "DefaultValue": {
              // The Type attribute names the value's type, the counterpart of the one SaveXml
              // writes. Enums parse by member name; other types go through Convert.ChangeType with
              // the invariant culture.
              var memberType = NullableType.FindType(item.GetAttribute("Type"));
              if (memberType.IsEnum)
                DefaultValue = Enum.Parse(memberType, item.Value);
              else
                DefaultValue = Convert.ChangeType(item.Value, memberType, Conversion.InvariantCulture);
              break;
            }
          case "Order":
            // Thousands separators are accepted under the invariant culture, so "1,000.5" gives
            // 1000.5.
            if (!float.TryParse(item.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, Conversion.InvariantCulture, out var order))
              break;
            Order = order;
            break;
          case "Editor":
            EditorType = NullableType.FindType(item.Value);
            break;
          case "TypeConverter":
            TypeConverterType = NullableType.FindType(item.Value);
            break;
          // This shorthand sets FormattingConverter and adds a FormattingAttribute holding the
          // parsed integer; int.Parse throws on non-numeric text.
          case "Formatting":
            TypeConverterType = typeof(FormattingConverter);
            Add(new FormattingAttribute(int.Parse(item.Value)));
            break;
          // Same as Formatting but with MetricDistanceConverter as the converter.
          case "MetricFormatting":
            TypeConverterType = typeof(MetricDistanceConverter);
            Add(new FormattingAttribute(int.Parse(item.Value)));
            break;
          // The value is "large,small[,units[,large2,small2,units2]]", where units names a
          // DistanceUnits member. "10,1" adds one PropertyStepsAttribute with a null qualifier,
          // and a fourth part requires all six, adding a second one. double.Parse is given no
          // culture, so it follows the current culture.
          case "Scrubber": {
              EditorType = typeof(ScrubberEditor);
              var parms = item.Value.Split(',');
              var largeChange = double.Parse(parms[0]);
              var smallChange = double.Parse(parms[1]);
              var qualifier = parms.Length > 2 ? (DistanceUnits)Enum.Parse(typeof(DistanceUnits), parms[2]) : (DistanceUnits?)null;
              Add(new PropertyStepsAttribute(largeChange, smallChange, qualifier));
              if (parms.Length > 3) {
                largeChange = double.Parse(parms[3]);
                smallChange = double.Parse(parms[4]);
                qualifier = (DistanceUnits)Enum.Parse(typeof(DistanceUnits), parms[5]);
                Add(new PropertyStepsAttribute(largeChange, smallChange, qualifier));
              }
              break;
            }
          case "DistanceUnits": {
              // :<DisplayUnits>,<Precision>,<ShowAbbr>,<ShowLocal>
              var parms = item.Value.Split(',');
              // Both the display and precision parts parse as DistanceUnits, and all four parts
              // must be present.
              var display = (DistanceUnits)Enum.Parse(typeof(DistanceUnits), parms[0]);
              var precision = (DistanceUnits)Enum.Parse(typeof(DistanceUnits), parms[1]);
              var showAbbr = bool.Parse(parms[2]);
              var showLocal = bool.Parse(parms[3]);
              Add(new DistanceUnitsAttribute(display, precision, showAbbr, showLocal));
              break;
            }
          case "RefreshProperties":
            // An unparseable value falls back to RefreshProperties.All instead of being ignored.
            Refresh = Enum.TryParse(item.Value, out System.ComponentModel.RefreshProperties refresh) ? refresh : System.ComponentModel.RefreshProperties.All;
            break;
          case "Inline":
            Inline = true;
            break;
          // Builds any attribute by reflection from its Type attribute and its Argument children,
          // passed positionally to Activator.CreateInstance. An unresolvable type skips the
          // element, and any unresolvable argument type abandons the whole attribute.
          case "Attribute": {
              var memberType = NullableType.FindType(item.GetAttribute("Type"));
              if (memberType != null) {
                var args = new List<object>();
                foreach (var arg in item.Elements("Argument")) {
                  var argType = NullableType.FindType(arg.GetAttribute("Type"));
                  if (argType == null) {
                    args = null;
                    break;
                  }
                  // Enum arguments are read as a byte value, so "2" maps to the member whose value
                  // is 2; text that is not a byte becomes 0.
                  if (argType.IsEnum) {
                    byte.TryParse(arg.Value, out var b);
                    args.Add(Enum.ToObject(argType, b));
                  } else
                    args.Add(Convert.ChangeType(arg.Value, argType, Conversion.InvariantCulture));
                }
                if (args != null) {
                  // A type that is not an Attribute gives null here, which Add skips.
                  var attr = Activator.CreateInstance(memberType, args.ToArray()) as Attribute;
                  Add(attr);
                }
              }
              break;
            }
        }
      }
    }

    /// <summary>
    /// Writes only values that differ from the defaults, mirroring the Attributes getter, so an
    /// untouched set writes nothing. Shorthand names such as Formatting or Scrubber are never
    /// written; the converter or editor they set is saved under TypeConverter or Editor instead.
    /// </summary>
    public void SaveXml(XElement node) {
      if (Category != null)
        node.AddElement("Category", Category);
      if (DisplayName != null)
        node.AddElement("DisplayName", DisplayName);
      if (Description != null)
        node.AddElement("Description", Description);
      if (!Browsable)
        node.AddElement("Browsable", false);
      if (ReadOnly)
        node.AddElement("ReadOnly", true);
      if (Order != null)
        node.AddElement("Order", Order.Value);
      if (DefaultValue != null)
        node.AddElement("DefaultValue", Conversion.ToString(DefaultValue)).AddAttribute("Type", DefaultValue.GetType().FullName);
      if (EditorType != null)
        node.AddElement("Editor", EditorType.FullName);
      if (TypeConverterType != null)
        node.AddElement("TypeConverter", TypeConverterType.FullName);
      if (Refresh != null)
        node.AddElement("RefreshProperties", Refresh.Value);
      if (Inline)
        node.AddElement("Inline");
      if (_Attributes != null) {
        // Only add attributes with default constructors.
        foreach (var attribute in _Attributes) {
          var type = attribute.GetType();
          // Each kept attribute is written with only its type name and no Argument children, and
          // LoadXml rebuilds it through the parameterless constructor. Attributes lacking one,
          // such as PropertyStepsAttribute, are dropped.
          if (type.GetConstructors().Any((c) => c.GetParameters().Count() == 0)) {
            node.AddElement("Attribute").AddAttribute("Type", type.FullName);
          }
        }
      }
    }

    /// <summary>
    /// Both enumerators walk Attributes, so every enumeration creates new attribute objects for the
    /// typed properties.
    /// </summary>
    public IEnumerator<Attribute> GetEnumerator() {
      return Attributes.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return Attributes.GetEnumerator();
    }
  }
}
