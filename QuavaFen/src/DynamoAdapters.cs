/*
 * Adapts Dynamo properties and reflected collections for property-grid display and editing.
 * DynamoStringHolder reads and writes one named Dynamo property as a string. DynArrayProperty
 * turns each element of a reflected collection into its own descriptor. An element becomes an
 * expandable descriptor when Dynamo.FromDynInfo gives a Dynamo for it, and a plain value
 * descriptor otherwise. DynCollectionProperty supplies that collection by reading PropInfo on
 * ParentObject, and rejects writes and string conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms.Design;

namespace QuavaFen
{
    public class DynamoStringHolder : IStringHolder
    {
        readonly Dynamo Dynamo;
        readonly string Prop;

        public DynamoStringHolder(Dynamo dynamo, string prop)
        {
            Dynamo = dynamo;
            Prop = prop;
        }

        public string Value
        {
            // A direct cast, so a non-string value throws InvalidCastException, while null passes
            // through.
            get { return (string)Dynamo[Prop].Value; }
            set { Dynamo[Prop].Value = value; }
        }

        /// <summary>
        /// Empty, because the Value setter already writes straight into the Dynamo property.
        /// </summary>
        public void Save()
        {
        }
    }

    public class DynArrayProperty : DynCollectionProperty
    {
        public DynArrayProperty(Dynamo dyn, object parentObject, PropertyInfo propInfo, string name)
            : base(dyn, parentObject, propInfo, name)
        {
        }

        public override IEnumerable<PropertyDescriptor> Descriptors
        {
            get
            {
                if (Collection == null) yield break;
                int index = 0;
                // The first element takes the attribute order, or 0, and each later one adds
                // 0.0001f, so order 2 gives 2, 2.0001, 2.0002 and keeps collection order.
                float order = AttributeSet.Order ?? 0;
                foreach (var item in Collection)
                {
                    // Figure out the display name of the item, removing trailing 'Type'
                    var displayName = (item as IExpandableElement)?.DisplayName ?? DisplayName;
                    // The length check stops a name of exactly "Type" becoming empty, while
                    // "PointType" becomes "Point".
                    if (displayName.EndsWith("Type") && displayName.Length > 4)
                        displayName = displayName.Substring(0, displayName.Length - 4);

                    // If it is a DynClass, we return an ExpandablePropertyDescriptor for it
                    var d = Dynamo.FromDynInfo(item, DynParent.DynInfo, DynParent.MemberQualifier);
                    if (d != null)
                    {
                        // Find the class info describing the class
                        var cl = DynParent.DynInfo.Classes.FirstOrDefault(c => c.ClassType == item.GetType());
                        // When no class info matches the element's runtime type, the description
                        // is an empty string.
                        yield return new ExpandablePropertyDescriptor(d, $"{displayName}[{index}]", Attributes, order,
                            cl == null ? "" : cl.Description);
                    }
                    else // Otherwise a simple value descriptor
                        yield return new DynValueDescriptor(item, $"{displayName}[{index}]", Attributes, order);
                    order += 0.0001f;
                    index++;
                }
            }
        }
    }

    public abstract class DynCollectionProperty : DynProperty
    {
        protected object ParentObject;
        protected PropertyInfo PropInfo;

        /// <summary>
        /// Null when Value is not IEnumerable, and then Descriptors yields nothing.
        /// </summary>
        protected IEnumerable Collection => Value as IEnumerable;

        public abstract override IEnumerable<PropertyDescriptor> Descriptors { get; }

        public DynCollectionProperty(Dynamo dyn, object parentObject, PropertyInfo propInfo, string name) : base(dyn)
        {
            Owner = dyn;
            ParentObject = parentObject;
            PropInfo = propInfo;
            Name = name;
        }

        /// <summary>
        /// Returns null, so elements are described only through Descriptors.
        /// </summary>
        public override PropertyDescriptor Descriptor => null;

        public override object Value
        {
            // Reads through reflection on every access, so Collection always reflects the parent's
            // current property value.
            get { return PropInfo.GetValue(ParentObject); }
            set { throw new NotSupportedException(); }
        }
        public override string ValueToString(object value)
        {
            throw new NotSupportedException();
        }

        public override object ValueFromString(string s)
        {
            throw new NotSupportedException();
        }

        public override Type PropertyType => throw new NotSupportedException();
    }
}
