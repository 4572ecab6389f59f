using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace QuavaFen
{
	/// <summary>
	/// The '<see cref="DynInlineDescriptor" />' type defines a <see cref="System.ComponentModel.PropertyDescriptor" />
	/// to describe a property on an object dynamically. One or more of these descriptors can be used to describe a
	/// giving type for property binding operations by the <see cref="System.ComponentModel.ICustomTypeDescriptor" />
	/// interface of a <see cref="Dynamo" />.
	/// </summary>
	/// <remarks>
	/// Classes that need lots of dynamic properties can be shown through a <see cref="Dynamo" />. This enables
	/// their properties to be edited in a PropertyGrid.
	/// </remarks>
	public class DynInlineDescriptor : PropertyDescriptor
	{
		protected object TargetObject;
		protected PropertyInfo PropInfo;
		public AttributeSet AttributeSet;

		/// <summary>
		/// The property is read-only exactly when it has no setter; this overrides whatever the
		/// passed attributes say.
		/// </summary>
		public DynInlineDescriptor(string name, object targetObject, PropertyInfo propInfo, IEnumerable<Attribute> attributes)
			: base(name, null)
		{
			this.TargetObject = targetObject;
			this.PropInfo = propInfo;
			this.AttributeSet = new AttributeSet(attributes);
			this.AttributeSet.ReadOnly = !PropInfo.CanWrite;
		}

		protected override Attribute[] AttributeArray
		{
			get
			{
				return AttributeSet.ToArray();
			}
			// Ignored: the attributes always come from AttributeSet, so the base class cannot
			// replace them.
			set
			{
			}
		}

		public override AttributeCollection Attributes
		{
			get
			{
				return new AttributeCollection(AttributeArray);
			}
		}
		
		public override string Category
		{
			get
			{
				return AttributeSet.Category;
			}
		}

		public override Type ComponentType
		{
			// The grid asks the owning Dynamo for these descriptors, so the Dynamo is reported as
			// the component.
			get { return typeof(Dynamo); }
		}

		public override string Description
		{
			get
			{
				return AttributeSet.Description;
			}
		}

		public override bool DesignTimeOnly
		{
			get { return false; }
		}

		public override string DisplayName
		{
			// Falls back to the property name when no display name attribute is given.
			get { return AttributeSet.DisplayName ?? this.Name; }
		}

		public override bool IsBrowsable
		{
			get { return this.AttributeSet.Browsable; }
		}

		public override bool IsLocalizable
		{
			get { return false; }
		}

		public override Type PropertyType
		{
			get { return PropInfo.PropertyType; }
		}

		public override bool SupportsChangeEvents
		{
			get { return true; }
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		/// <summary>
		/// The component argument is ignored; the value always comes from the object captured at
		/// construction, so each descriptor serves one target object.
		/// </summary>
		public override object GetValue(object component)
		{
			return PropInfo.GetValue(TargetObject);
		}

		public override bool IsReadOnly
		{
			get
			{
				return AttributeSet.ReadOnly;
			}
		}

		public override void ResetValue(object component)
		{
			throw new NotImplementedException();
		}

		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}

		public override string ToString()
		{
			return Name;
		}

		public override void SetValue(object component, object value)
		{
			PropInfo.SetValue(TargetObject, value);
		}

	}
}
