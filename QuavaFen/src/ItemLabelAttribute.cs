/*
 * Gives property-grid items a readable label. ItemLabelAttribute supplies a fixed label, and the
 * converter builds the text a collapsed object shows. That text is the fixed label or a name
 * derived from the value's type, followed by the value's Name property and its Count in
 * parentheses when those exist.
 */
using System;
using System.Reflection;
using System.Drawing.Design;
using System.ComponentModel;
using System.Globalization;

namespace QuavaFen
{
	[AttributeUsage(AttributeTargets.All)]
    public class  ItemLabelAttribute : Attribute
    {
        public string ItemLabel { get; protected set; }

        /// <summary>
        /// MethodInfo属性に指定できる
        /// </summary>
        /// <param name="itemLabel"></param>
        public ItemLabelAttribute(string itemLabel)
        {
            ItemLabel = itemLabel;
        }
    }

	public class CustomExpandableObjectConverter : PropertySorter
	{
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            if (destType == typeof(string))
            {
                // A null value is shown as the text "null", not an empty cell.
                if (value == null)
                    return "null";
                string label = null;
                if (context != null && context.PropertyDescriptor != null)
                {
                    var a = ((ItemLabelAttribute)context.PropertyDescriptor.Attributes[typeof(ItemLabelAttribute)]);
                    if (a != null)
                        label = a.ItemLabel;
                }
				if (label == null)
				{
                    label = value.GetType().Name;
					// A trailing "Type" is removed, so "ShapeType" becomes "Shape". The bare name
					// "Type" is kept because its length is not greater than 4.
					if (label.EndsWith("Type") && label.Length > 4)
                        label = label.Substring(0, label.Length - 4);

				    // A generic type prints its argument in square brackets. For example,
				    // List`1[NS.Outer+Bar] splits out NS.Outer+Bar, and the part after the last
				    // '.' or '+' gives "Bar List".
				    var ipart = value.GetType().ToString().Split('[', ']');
				    if (ipart.Length >= 2)
				    {
						ipart = ipart[1].Split('.', '+');
						if (ipart.Length != 0)
						{
                            label = ipart[ipart.Length - 1];
                            label += " List";
						}
				    }
				}

                // Name and Count are added even when the label came from ItemLabelAttribute. A
                // list of three Bar items would show "Bar List (3)".
                var prop = value.GetType().GetProperty("Name");
				if (prop != null)
                    label += string.Format(culture, " {0}", prop.GetValue(value, null));

				prop = value.GetType().GetProperty("Count");
				if (prop != null)
                    label += string.Format(culture, " ({0})", prop.GetValue(value, null));
				return label;
            }
            else
                return base.ConvertTo(context, culture, value, destType);
        }
    }
}
