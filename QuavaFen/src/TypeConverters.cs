/*
 * Connects property objects to grid editing through System.ComponentModel. BaseTypeConverter
 * routes all string conversion through two virtual methods that subclasses such as
 * MetricDistanceConverter override. ListConverter, SelfConverter and EnumDescConverter map text to
 * values through a standard-values list, through the object itself or through enum descriptions.
 * PropertySorter orders properties by OrderAttribute. Once ExpandableTypeDescriptionProvider is
 * registered for a list type, it replaces the list's properties with one read-only entry per item,
 * so items expand in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QuavaFen
{
	/// <summary>
	/// A TypeConverter to and from string through two overridable methods.
	/// </summary>
	public class BaseTypeConverter : TypeConverter
	{
		/// <summary>
		/// Accepting string here is what sends typed text to ConvertStringToValue.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		/// <summary>
		/// ConvertStringToValue takes the string first and the context second, unlike
		/// ConvertValueToString.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string s)
				return ConvertStringToValue(s, context, culture);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
				return ConvertValueToString(context, culture, value);
			return base.ConvertTo(context, culture, value, destinationType);
		}

		/// <summary>
		/// A null culture falls back to the invariant one, so the text does not depend on the
		/// user's locale unless a culture is passed.
		/// </summary>
		public virtual string ConvertValueToString(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return Convert.ToString(value, culture ?? Conversion.InvariantCulture);
		}

		/// <summary>Parses text as the context's property type (a number may carry a trailing unit).</summary>
		public virtual object ConvertStringToValue(string s, ITypeDescriptorContext context, CultureInfo culture)
		{
			// Without a context or property descriptor the target type is string, and ChangeType
			// returns the text unchanged.
			var type = new NullableType(context?.PropertyDescriptor?.PropertyType ?? typeof(string));
			// Blank text clears a nullable property. For a non-nullable one, blank text goes on to
			// the parse below, which throws for a number.
			if (string.IsNullOrWhiteSpace(s) && type.IsNullable)
				return null;
			// Names match regardless of case, and Enum.Parse also takes numeric text.
			if (type.IsEnum)
				return Enum.Parse(type.BaseType, s, true);
			// Only the first space-separated token is kept, so "12.5 mm" parses as 12.5. The unit
			// text is discarded, not checked.
			if (type.IsNumeric)
				s = s.Trim().Split(' ')[0];
			// Converts to the underlying type, so an int? property receives a boxed int.
			return Convert.ChangeType(s, type.BaseType, culture ?? Conversion.InvariantCulture);
		}
	}

	/// <summary>Shows the values of the property's <see cref="StandardValuesAttribute"/> as a drop-down list.</summary>
	public class ListConverter : TypeConverter
	{
		/// <summary>
		/// The list comes from the StandardValuesAttribute on the property being edited. No context
		/// or no attribute gives null.
		/// </summary>
		static IStandardValues StdVals(ITypeDescriptorContext context)
		{
			return (context?.PropertyDescriptor?.Attributes[typeof(StandardValuesAttribute)] as StandardValuesAttribute)?.StdVals;
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => StdVals(context) != null;
		/// <summary>
		/// Exclusive means the grid offers only the listed values and no free text.
		/// </summary>
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// With no attribute the list is empty rather than null.
			return new StandardValuesCollection(StdVals(context)?.Values.ToArray() ?? new object[0]);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		/// <summary>
		/// Text maps back through the list's own NameToValue, not through a parse. Without a list,
		/// the base converter handles it.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			var std = StdVals(context);
			if (std != null && value is string s)
				return std.NameToValue(s);
			return base.ConvertFrom(context, culture, value);
		}

		/// <summary>
		/// Display text is the list's name for the value, so the drop-down and the cell show the
		/// same names.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			var std = StdVals(context);
			if (std != null && destinationType == typeof(string))
				return std.ValueToName(value);
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	public interface IStandardValues
	{
		IEnumerable<object> Values { get; }
		object NameToValue(string name);
		string ValueToName(object value);
		StandardValuesAttribute Attribute { get; }
		Type EditorType { get; }
		Type ConverterType { get; }
	}

	public interface ICondStandardValuesCase
	{
		bool ConditionMet { get; }
		string Name { get; }
		object Value { get; }
	}

	public interface IDynStandardValuesCase
	{
		bool ConditionMet { get; }
		IStandardValues StdValues { get; }
	}

	public static class EnumDescConverter
	{
		/// <summary>The enum value whose [Description] (or name) is <paramref name="description"/>, or null.</summary>
		public static object GetEnumValue(Type enumType, string description)
		{
			// Fields are checked in reflection order, and each field's Description is checked
			// before its name. The first hit wins: a field Red with [Description("Deep red")]
			// matches both "Deep red" and "Red".
			foreach (var fi in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var da = Reflection2.GetCustomAttribute<DescriptionAttribute>(fi);
				if ((da != null && da.Description == description) || fi.Name == description)
					return fi.GetValue(null);
			}
			return null;
		}
	}

	/// <summary>An editor with no UI: hides the collection editor's "..." button.</summary>
	public class NullEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.None;
	}

	public interface ISelfConverter
	{
		string ConvertToString();
		object ConvertFromString(string s);
	}

	/// <summary>Converts an <see cref="ISelfConverter"/> to and from string through the object itself.</summary>
	public class SelfConverter : TypeConverter
	{
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// Only ISelfConverter values format themselves. Everything else goes to the base
			// converter.
			if (destinationType == typeof(string) && value is ISelfConverter sc)
				return sc.ConvertToString();
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Parsing is delegated to the property's current value. It therefore needs a context
			// with a property descriptor and a non-null current ISelfConverter. Otherwise the text
			// goes to the base converter, which does not take strings.
			var target = context?.PropertyDescriptor?.GetValue(context.Instance) as ISelfConverter;
			if (value is string s && target != null)
				return target.ConvertFromString(s);
			return base.ConvertFrom(context, culture, value);
		}
	}

	/// <summary>An expandable converter that lists properties by their <see cref="OrderAttribute"/>.</summary>
	public class PropertySorter : ExpandableObjectConverter
	{
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			// Each descriptor keeps its original index so ThenBy holds equal orders stable, and a
			// missing [Order] counts as 0. A with [Order(2)], B with none and C with [Order(1)]
			// sort as B, C, A.
			var pdc = TypeDescriptor.GetProperties(value, attributes);
			var names = pdc.Cast<PropertyDescriptor>().Select((p, i) => (p, i))
				.OrderBy(t => (t.p.Attributes[typeof(OrderAttribute)] as OrderAttribute)?.Order ?? 0).ThenBy(t => t.i)
				.Select(t => t.p.Name).ToArray();
			return pdc.Sort(names);
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	public class OrderAttribute : Attribute
	{
		/// <summary>
		/// A float lets a property go between two others, for example 1.5 between 1 and 2.
		/// </summary>
		public float Order { get; }

		public OrderAttribute(float order)
		{
			Order = order;
		}
	}

	/// <summary>
	/// Shows the items of a list of <typeparamref name="T"/> as its sub-properties "[0]", "[1]"... in a PropertyGrid.
	/// </summary>
	public class ExpandableTypeDescriptionProvider<T> : TypeDescriptionProvider
	{
		/// <summary>
		/// These are static per closed generic type, so each list type T registers once and keeps
		/// its own flag.
		/// </summary>
		static bool Added;
		static bool WithOwnProperties;

		/// <summary>
		/// The base is the provider registered for T before this one, so everything except per-item
		/// properties falls back to it.
		/// </summary>
		public ExpandableTypeDescriptionProvider()
			: base(TypeDescriptor.GetProvider(typeof(T)))
		{
		}

		/// <param name="withOwnProperties">also show the list's own properties (Count, Capacity)</param>
		public static void AddProvider(bool withOwnProperties)
		{
			// Only the first call registers. Later calls change nothing, even with a different
			// withOwnProperties.
			if (Added)
				return;
			Added = true;
			WithOwnProperties = withOwnProperties;
			TypeDescriptor.AddProvider(new ExpandableTypeDescriptionProvider<T>(), typeof(T));
		}

		public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
		{
			var parent = base.GetTypeDescriptor(objectType, instance);
			// Only IList instances get per-item properties. Other objects, and queries with a null
			// instance, get the parent descriptor.
			return instance is IList list ? new ListDescriptor(parent, list) : parent;
		}

		class ListDescriptor : CustomTypeDescriptor
		{
			readonly IList List;

			public ListDescriptor(ICustomTypeDescriptor parent, IList list) : base(parent)
			{
				List = list;
			}

			public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				// Descriptors are built on each call, one per current index, so the count matches
				// the list at the moment the grid asks.
				var items = Enumerable.Range(0, List.Count).Select(i => (PropertyDescriptor)new ItemDescriptor(List, i));
				// The list's own properties come before the items.
				if (WithOwnProperties)
					items = base.GetProperties(attributes).Cast<PropertyDescriptor>().Concat(items);
				return new PropertyDescriptorCollection(items.ToArray());
			}
		}

		class ItemDescriptor : PropertyDescriptor
		{
			readonly IList List;
			readonly int Index;

			public ItemDescriptor(IList list, int index) : base($"[{index}]", null)
			{
				List = list;
				Index = index;
			}

			public override Type ComponentType => List.GetType();
			public override bool IsReadOnly => true;
			/// <summary>
			/// This is the item's runtime type, so each entry expands as its actual class. A null
			/// item reports object.
			/// </summary>
			public override Type PropertyType => List[Index]?.GetType() ?? typeof(object);
			public override TypeConverter Converter
			{
				get
				{
					var tc = TypeDescriptor.GetConverter(PropertyType);
					// The plain TypeConverter cannot expand, so an item type that has only that
					// converter gets CustomExpandableObjectConverter instead.
					return tc.GetType() == typeof(TypeConverter) ? new CustomExpandableObjectConverter() : tc;
				}
			}
			public override bool CanResetValue(object component) => false;
			/// <summary>
			/// Guards against the list having shrunk since the descriptor was built. A missing
			/// index shows null.
			/// </summary>
			public override object GetValue(object component) => Index < List.Count ? List[Index] : null;
			public override void ResetValue(object component) { }
			/// <summary>
			/// Items are read-only here, so setting and resetting do nothing.
			/// </summary>
			public override void SetValue(object component, object value) { }
			public override bool ShouldSerializeValue(object component) => false;
		}
	}

	public interface IUndoClient
	{
		bool DocChanged { get; set; }
		UndoState SaveUndo();
		void LoadUndo(UndoState state);
	}
}
