using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace QuavaFen
{
	/// <summary>
	/// A property of a <see cref="Dynamo"/>.
	/// </summary>
	public interface IDynamoProperty
	{
		string Name { get; set; }
		object Value { get; set; }
	}

	/// <summary>
	/// The <see cref="Dynamo"/> class is a bag of dynamic properties shown in a PropertyGrid. Its properties are either
	/// added one by one, or reflected from a target object, as the target's <see cref="DynInfo.DynClassInfo"/> describes
	/// them, or, when the <see cref="DynInfo"/> has no entry for the class, as the class's own public properties.
	/// </summary>
	public class Dynamo : ICustomTypeDescriptor
	{
		readonly List<IDynamoProperty> _Properties = new List<IDynamoProperty>();

		public Dynamo(DynInfo dynInfo, Predicate<string> memberQualifier)
		{
			// A null DynInfo becomes an empty one, so lookups need no null checks.
			DynInfo = dynInfo ?? new DynInfo();
			MemberQualifier = memberQualifier;
		}

		public DynInfo DynInfo { get; }
		public Predicate<string> MemberQualifier { get; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public IEnumerable<IDynamoProperty> Properties => _Properties;

		/// <summary>
		/// If names repeat, the first property added wins.
		/// </summary>
		public IDynamoProperty this[string name] => _Properties.FirstOrDefault(p => p.Name == name);

		public void Add(IDynamoProperty property)
		{
			// Create returns null for a property name the type lacks; such entries are dropped
			// here.
			if (property != null)
				_Properties.Add(property);
		}

		public bool Qualify(List<string> qualifiers)
		{
			return DynInfo.Qualify(qualifiers, MemberQualifier);
		}

		/// <summary>
		/// A Dynamo showing the properties of <paramref name="target"/>; null for a value (null, string or struct) that
		/// has no properties to show.
		/// </summary>
		public static Dynamo FromDynInfo(object target, DynInfo dynInfo = null, Predicate<string> memberQualifier = null)
		{
			// Null, strings and structs have no properties worth showing, so they get no Dynamo.
			if (target == null || target is string || target.GetType().IsValueType)
				return null;
			var dyn = new Dynamo(dynInfo, memberQualifier);
			var type = target.GetType();
			DynInfo.DynClassInfo cl = null;
			// Walks from the class up through its bases. The closest enabled entry wins, so a
			// derived entry hides a base entry.
			for (var t = type; t != null && cl == null; t = t.BaseType)
				cl = dyn.DynInfo.Classes.FirstOrDefault(c => !c.Disabled && c.ClassType == t);
			if (cl != null)
			{
				foreach (DynInfo.DynPropertyInfo prop in cl.Props.Where(p => !p.Disabled && dyn.Qualify(p.Qualifiers)))
					dyn.Add(DynProperty.Create(dyn, type, target, prop.Name, prop));
			}
			else
			{
				// Indexers are skipped because reading them needs index arguments.
				foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
					dyn.Add(DynProperty.Create(dyn, type, target, pi.Name, null));
			}
			return dyn;
		}

		/// <summary>
		/// Collection properties hold no single value to store as text, so they are left out of
		/// XML.
		/// </summary>
		IEnumerable<DynProperty> ValueProperties => _Properties.OfType<DynProperty>().Where(p => !(p is DynCollectionProperty));

		/// <summary>Store the values that convert to text as child elements named by property; a Dynamo value becomes a nested element.</summary>
		public void SaveXml(XElement node)
		{
			foreach (DynProperty p in ValueProperties)
			{
				var value = p.Value;
				// A nested Dynamo is written as a child element with its own values. Null values,
				// read-only values and values with no string conversion are not stored, so LoadXml
				// never meets them.
				if (value is Dynamo dyn)
					dyn.SaveXml(node.AddElement(p.Name));
				else if (value != null && !p.AttributeSet.ReadOnly && p.Descriptor.Converter.CanConvertFrom(typeof(string)))
					node.AddElement(p.Name, p.ValueToString(value));
			}
		}

		public void LoadXml(XElement node)
		{
			foreach (XElement el in node.Elements())
			{
				// Elements are matched by local name. Elements without a matching property are
				// ignored.
				var p = ValueProperties.FirstOrDefault(x => x.Name == el.Name.LocalName);
				if (p == null)
					continue;
				try
				{
					// A nested Dynamo is filled in place, not replaced.
					if (p.Value is Dynamo dyn)
						dyn.LoadXml(el);
					else if (!p.AttributeSet.ReadOnly)
						p.Value = p.ValueFromString(el.Value);
				}
				catch (Exception)
				{
					// a stored value that no longer converts keeps the current value
				}
			}
		}

		/// <summary>
		/// ExpandableObjectConverter shows this text on the collapsed row, so the row stays blank.
		/// </summary>
		public override string ToString() => "";

		#region ICustomTypeDescriptor
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			// Null and non-browsable descriptors are dropped. Sorting is by OrderAttribute, with
			// no attribute counting as 0, and then by listing position. For example, orders (none,
			// 2, -1) list as -1, none, 2. The attributes filter is not used.
			var descriptors = _Properties.OfType<DynProperty>().SelectMany(p => p.Descriptors).Where(d => d != null && d.IsBrowsable)
				.Select((d, i) => (d, i)).OrderBy(t => (t.d.Attributes[typeof(OrderAttribute)] as OrderAttribute)?.Order ?? 0).ThenBy(t => t.i);
			return new PropertyDescriptorCollection(descriptors.Select(t => t.d).ToArray());
		}

		public PropertyDescriptorCollection GetProperties() => GetProperties(null);
		public AttributeCollection GetAttributes() => AttributeCollection.Empty;
		public string GetClassName() => GetType().Name;
		public string GetComponentName() => DisplayName;
		public TypeConverter GetConverter() => new ExpandableObjectConverter();
		public EventDescriptor GetDefaultEvent() => null;
		public PropertyDescriptor GetDefaultProperty() => null;
		public object GetEditor(Type editorBaseType) => null;
		public EventDescriptorCollection GetEvents() => EventDescriptorCollection.Empty;
		public EventDescriptorCollection GetEvents(Attribute[] attributes) => EventDescriptorCollection.Empty;
		/// <summary>
		/// Descriptors ignore the component, so the Dynamo serves as the owner of all of them.
		/// </summary>
		public object GetPropertyOwner(PropertyDescriptor pd) => this;
		#endregion
	}

	/// <summary>
	/// A property of a <see cref="Dynamo"/>: its value and the attributes (category, display name, order, converter,
	/// editor...) that the PropertyGrid shows it with.
	/// </summary>
	public abstract class DynProperty : IDynamoProperty
	{
		PropertyDescriptor _Descriptor;

		protected DynProperty(Dynamo owner)
		{
			Owner = owner;
		}

		public Dynamo Owner { get; set; }
		public Dynamo DynParent => Owner;
		public string Name { get; set; }
		public AttributeSet AttributeSet { get; } = new AttributeSet();
		public IEnumerable<Attribute> Attributes => AttributeSet.Attributes;
		public string DisplayName { get => AttributeSet.DisplayName ?? Name; set => AttributeSet.DisplayName = value; }
		public string Category { get => AttributeSet.Category; set => AttributeSet.Category = value; }
		public string Description { get => AttributeSet.Description; set => AttributeSet.Description = value; }
		public float? Order { get => AttributeSet.Order; set => AttributeSet.Order = value; }
		public RefreshProperties? Refresh { get => AttributeSet.Refresh; set => AttributeSet.Refresh = value; }

		public abstract object Value { get; set; }
		public abstract Type PropertyType { get; }

		/// <summary>
		/// Built once and cached, so the grid keeps one descriptor instance per property.
		/// </summary>
		public virtual PropertyDescriptor Descriptor => _Descriptor ?? (_Descriptor = new DynPropertyDescriptor(this));

		public virtual IEnumerable<PropertyDescriptor> Descriptors
		{
			get
			{
				var d = Descriptor;
				if (d != null)
					yield return d;
			}
		}

		public virtual string ValueToString(object value) => ContextProxy.ValueToString(value, Descriptor);
		public virtual object ValueFromString(string s) => ContextProxy.ValueFromString(s, Descriptor, PropertyType);
		public override string ToString() => Name;

		/// <summary>
		/// The property <paramref name="propName"/> of <paramref name="type"/> on <paramref name="target"/> (null for a
		/// static property), with the attributes of the property and of its DynInfo entry <paramref name="info"/>.
		/// </summary>
		public static DynProperty Create(Dynamo dyn, Type type, object target, string propName, DynInfo.DynPropertyInfo info)
		{
			// Non-public and static properties are found too. For a static property the target is
			// null.
			var pi = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			if (pi == null)
				return null;
			var attributes = pi.GetCustomAttributes().Concat(info?.Attributes ?? Enumerable.Empty<Attribute>()).ToList();
			DynProperty p;
			// InlineAttribute takes precedence over the array check, so an inline array is shown
			// inline.
			if (attributes.OfType<InlineAttribute>().Any())
				p = new DynInlineProperty(dyn, target, pi, propName);
			else if (pi.PropertyType.IsArray)
				p = new DynArrayProperty(dyn, target, pi, propName);
			else
				p = new DynReflectedProperty(dyn, target, pi);
			// The reflected attributes come first, then the DynInfo ones.
			p.AttributeSet.AddRange(attributes);
			// This runs after AddRange, so a property without a setter stays read-only whatever
			// the attributes say.
			if (!pi.CanWrite)
				p.AttributeSet.ReadOnly = true;
			return p;
		}
	}

	/// <summary>A reflected property of a target object (or a static property).</summary>
	public class DynReflectedProperty : DynProperty
	{
		readonly object Target;
		readonly PropertyInfo PropInfo;

		public DynReflectedProperty(Dynamo dyn, object target, PropertyInfo propInfo) : base(dyn)
		{
			Target = target;
			PropInfo = propInfo;
			Name = propInfo.Name;
		}

		public override object Value
		{
			get { return PropInfo.GetValue(Target); }
			set { PropInfo.SetValue(Target, value); }
		}

		public override Type PropertyType => PropInfo.PropertyType;

		/// <summary>A property whose value is itself a Dynamo shows expandable, under the Dynamo's display name.</summary>
		public override PropertyDescriptor Descriptor
		{
			get
			{
				// A Dynamo value gets a new descriptor on each read, built from the current value.
				// Its name is taken from the display name attribute, then the Dynamo's display
				// name, then the property name.
				if (!(Value is Dynamo dyn))
					return base.Descriptor;
				return new ExpandablePropertyDescriptor(dyn, AttributeSet.DisplayName ?? dyn.DisplayName ?? Name, Attributes, Order ?? 0,
					Description ?? dyn.Description);
			}
		}
	}

	/// <summary>A free-standing value.</summary>
	public class DynValueProperty : DynProperty
	{
		readonly Type _PropertyType;

		public DynValueProperty(Dynamo dyn, Type type, string name, object value) : base(dyn)
		{
			_PropertyType = type;
			Name = name;
			// Assigns through the auto-property; the type is not checked against the value.
			Value = value;
		}

		public override object Value { get; set; }
		public override Type PropertyType => _PropertyType;
	}

	/// <summary>The PropertyDescriptor boilerplate over an <see cref="QuavaFen.AttributeSet"/>.</summary>
	public abstract class DynDescriptorBase : PropertyDescriptor
	{
		protected DynDescriptorBase(string name) : base(name, null) { }

		protected abstract AttributeSet Set { get; }
		/// <summary>
		/// The setter is ignored, so the attributes are always rebuilt from Set.
		/// </summary>
		protected override Attribute[] AttributeArray { get => Set.ToArray(); set { } }
		public override AttributeCollection Attributes => new AttributeCollection(AttributeArray);
		/// <summary>
		/// A property without a category goes into the grid's default category.
		/// </summary>
		public override string Category => Set.Category ?? CategoryAttribute.Default.Category;
		public override string Description => Set.Description;
		public override string DisplayName => Set.DisplayName ?? Name;
		public override bool IsBrowsable => Set.Browsable;
		public override bool IsReadOnly => Set.ReadOnly;
		public override Type ComponentType => typeof(Dynamo);
		public override bool CanResetValue(object component) => false;
		public override void ResetValue(object component) { }
		public override bool ShouldSerializeValue(object component) => false;
	}

	/// <summary>The descriptor of a <see cref="DynProperty"/>.</summary>
	public class DynPropertyDescriptor : DynDescriptorBase
	{
		readonly DynProperty Property;

		public DynPropertyDescriptor(DynProperty property) : base(property.Name)
		{
			Property = property;
		}

		protected override AttributeSet Set => Property.AttributeSet;
		public override string DisplayName => Property.DisplayName;
		public override Type PropertyType => Property.PropertyType;
		/// <summary>
		/// The component is ignored; the value lives in the DynProperty.
		/// </summary>
		public override object GetValue(object component) => Property.Value;

		public override void SetValue(object component, object value)
		{
			Property.Value = value;
			// Raised after the store, so listeners read the new value.
			OnValueChanged(component, EventArgs.Empty);
		}
	}

	/// <summary>A read-only value, such as an item of an array.</summary>
	public class DynValueDescriptor : DynDescriptorBase
	{
		readonly object Value;
		readonly AttributeSet _Set;

		public DynValueDescriptor(object value, string name, IEnumerable<Attribute> attributes, float order) : base(name)
		{
			Value = value;
			// These are always read-only and shown under the given name and order, whatever the
			// attributes say.
			_Set = new AttributeSet(attributes) { DisplayName = name, Order = order, ReadOnly = true };
		}

		protected override AttributeSet Set => _Set;
		public override Type PropertyType => Value?.GetType() ?? typeof(object);
		public override object GetValue(object component) => Value;
		public override void SetValue(object component, object value) { }
	}

	/// <summary>A nested <see cref="Dynamo"/>, shown expandable.</summary>
	public class ExpandablePropertyDescriptor : DynValueDescriptor
	{
		public ExpandablePropertyDescriptor(Dynamo dyn, string name, IEnumerable<Attribute> attributes, float order, string description)
			: base(dyn, name, attributes, order)
		{
			// These are set after the base constructor, so they override any description or
			// converter in the passed attributes. The converter lets the grid expand the nested
			// Dynamo.
			Set.Description = description;
			Set.TypeConverterType = typeof(ExpandableObjectConverter);
		}
	}
}
