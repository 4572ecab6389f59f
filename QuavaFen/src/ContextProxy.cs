/*
 * Wraps a PropertyDescriptor as an ITypeDescriptorContext, so type converters run with the
 * property's own attributes, and converts values to and from text through that property's
 * converter. Only PropertyDescriptor works; GetService, Container, Instance and the change
 * notifications throw NotImplementedException.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;

namespace QuavaFen {
  public class ContextProxy : ITypeDescriptorContext {
    public ContextProxy(PropertyDescriptor propertyDescriptor) {
      PropertyDescriptor = propertyDescriptor;
    }

    public PropertyDescriptor PropertyDescriptor { get; protected set; }

    public object GetService(Type serviceType) {
      throw new NotImplementedException();
    }

    public IContainer Container {
      get { throw new NotImplementedException(); }
    }

    public object Instance {
      get { throw new NotImplementedException(); }
    }

    public void OnComponentChanged() {
      throw new NotImplementedException();
    }

    public bool OnComponentChanging() {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Uses the descriptor's converter with the invariant culture when there is one, else
    /// Convert.ChangeType to string; a null descriptor goes straight to that fallback.
    /// </summary>
    public static string ValueToString(object value, PropertyDescriptor descriptor) {
      var converter = descriptor?.Converter;
      if (converter != null)
        return converter.ConvertToString(new ContextProxy(descriptor), Conversion.InvariantCulture, value);
      return (string)Convert.ChangeType(value, typeof(string), Conversion.InvariantCulture);
    }

    /// <summary>
    /// Tries, in order, the descriptor's converter if it reads strings, then case-insensitive enum
    /// parsing, then a public static Parse(string) returning the type (inherited ones included),
    /// then Convert.ChangeType. Nullable types are unwrapped first, so "3" for int? parses as int;
    /// memberType is required when descriptor is null.
    /// </summary>
    public static object ValueFromString(string s, PropertyDescriptor descriptor, Type memberType=null) {
      if (descriptor != null) {
        var converter = descriptor?.Converter;
        if (converter != null && converter.CanConvertFrom(typeof(string)))
          return converter.ConvertFromString(new ContextProxy(descriptor), Conversion.InvariantCulture, s);
        if (memberType == null)
          memberType = descriptor.PropertyType;
      }
      var basetype = Nullable.GetUnderlyingType(memberType) ?? memberType;
      if (basetype.IsEnum)
        return Enum.Parse(basetype, s, true);
      var methods = basetype.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(m => m.Name == "Parse" && m.ReturnType == basetype);
      foreach (var method in methods) {
        var parameters = method.GetParameters();
        if (parameters.Count() == 1 && parameters.First().ParameterType == typeof(string))
          return method.Invoke(null, new object[] { s });
      }
      return Convert.ChangeType(s, basetype, Conversion.InvariantCulture);
    }
  }
}
