using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace QuavaFen
{
	/// <summary>
	/// The <see cref="DynInlineProperty" /> class defines a dynamic inline property. This is a property that derives
	/// from one or more objects that are themselves the value of the inline property. Editing the dynamic
	/// properties edits the matching properties of all the implementation objects. This technique can be used
	/// to enable the 'common' editing of a group of objects in a PropertyGrid.
	/// </summary>
	public class DynInlineProperty : DynCollectionProperty
	{
		public DynInlineProperty(Dynamo dyn, object parentObject, PropertyInfo propInfo, string name) : base(dyn, parentObject, propInfo, name)
		{
		}

		public override IEnumerable<PropertyDescriptor> Descriptors
		{
			get
			{
				// Without a collection, the single Value is described instead. Null items have no
				// type to reflect and are skipped.
				var items = Collection?.OfType<object>() ?? new object[] { Value };
				foreach (object item in items)
				{
					if (item == null)
						continue;
					Type type = item.GetType();
					// Only an exact class match counts here; base classes are not searched.
					var cl = DynParent.DynInfo.Classes.FirstOrDefault(c => c.ClassType == type);
					if (cl != null)
					{
						// Each item yields its own descriptors, bound to that item, so several
						// items give several descriptors of one name.
						foreach (DynInfo.DynPropertyInfo prop in cl.Props.Where(p => !p.Disabled))
						{
							PropertyInfo pi = type.GetProperty(prop.Name);
							if (DynParent.Qualify(prop.Qualifiers))
								yield return new DynInlineDescriptor(prop.Name, item, pi, pi.GetCustomAttributes().Concat(prop.Attributes));
						}
					}
					else
					{
						foreach (PropertyInfo pi in type.GetProperties())
							yield return new DynInlineDescriptor(pi.Name, item, pi, pi.GetCustomAttributes());
					}
				}
			}
		}
	}
}
