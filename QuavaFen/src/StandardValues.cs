/*
 * Maps display names to the allowed values of a property in a property grid. StandardValues keeps
 * ordered name/value pairs built from a ':'-separated list of "value|name" elements or from
 * parallel arrays, with a leading null entry for nullable types. CondStandardValues rebuilds a
 * StandardValues on every access from the cases whose conditions currently hold, and
 * DynStandardValues hands each call to the first case whose condition holds, or else to the last
 * case. A string list whose first value is "*" is read as free text with suggestions: it gets no
 * list converter and is edited through SuggestedStringEditor's drop-down list instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;


namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.All)]
    public class StandardValuesAttribute : Attribute
    {
        public IStandardValues StdVals { get; protected set; }
        public StandardValuesAttribute(IStandardValues stdVals)
        {
            StdVals = stdVals;
        }
        public StandardValuesAttribute(Type valueType, string elements)
        {
            StdVals = StandardValues.Create(valueType, elements);
        }
    }

    public class StandardValues : IStandardValues
    {
        public NullableType ValueType { get; protected set; }
        protected List<KeyValuePair<string, object>> Map = new List<KeyValuePair<string, object>>();
        public IEnumerable<object> Values { get { return Map.Select(p => p.Value); } }
        /// <summary>
        /// The first entry is the default, and an empty map makes this getter throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected object DefaultValue { get { return Map[0].Value; } }
        /// <summary>
        /// A string list whose first value is "*" accepts any text, with the rest of the list shown
        /// only as suggestions.
        /// </summary>
        protected bool IsSuggestedString { get { return ValueType == typeof(string) && (string)DefaultValue == "*"; } } 

        public StandardValuesAttribute Attribute
        {
            get { return new StandardValuesAttribute(this); }
        }

        public Type ConverterType
        {
            // Suggested-string lists get no converter, so any text is accepted, while every other
            // list is converted through ListConverter.
            get 
            {
                if (IsSuggestedString)
                    return null;
                return typeof(ListConverter);
            }
        }

        public Type EditorType
        {
            get 
            {
                if (IsSuggestedString)
                    return typeof(SuggestedStringEditor);
                return null;
            }
        }

        public object NameToValue(string name)
        {
            if (IsSuggestedString)
                return name;
            // An unknown name matches no pair, and the default pair then yields null.
            return Map.FirstOrDefault(m => m.Key == name).Value;
        }

        public string ValueToName(object value)
        {
            if (IsSuggestedString)
                return (string)value;
            // Numeric text is parsed before matching, so "2" finds a stored int 2 once it is
            // converted to the base type.
            if (value is string)
                if (ValueType.IsNumeric)
                    value = double.Parse((string)value, Conversion.InvariantCulture);
            value = value == null ? null : Convert.ChangeType(value, ValueType.BaseType, Conversion.InvariantCulture);

            string name;
            name = Map.FirstOrDefault(m => object.Equals(m.Value, value)).Key;
            // A value with no entry shows as its text in parentheses. The leading null entry has a
            // null name, so null also takes this form.
            if (string.IsNullOrEmpty(name))
                name = "(" + Conversion.ToString(value) + ")";
            return name;
        }

        public StandardValues(Type valueType)
        {
            ValueType = valueType;
            // The null entry goes first, so for nullable types it becomes DefaultValue.
            if (ValueType.IsNullable)
                Map.Insert(0, new KeyValuePair<string, object>(null, null));
        }

        public static StandardValues Create(Type valueType, string elements)
        {
            return Create(valueType, elements.Split(':'));
        }

        /// <summary>
        /// Names and values pair up by index, so a values array shorter than names throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static StandardValues Create(Type valueType, string[] names, object[] values)
        {
            StandardValues result = new StandardValues(valueType);
            for (int i = 0; i < names.Length; ++i)
                result.Map.Add(new KeyValuePair<string, object>(names[i], values[i]));
            return result;
        }

        public static StandardValues Create(Type valueType, string[] elements)
        {
            StandardValues result = new StandardValues(valueType);
            int i = 0;
            foreach (string s in elements)
            {
                // Each element is "value|name" or a single part.
                string[] a = s.Split('|');
                object value;
                string name;
                // A primitive element without a value takes its position: "Low:Mid:High" for an
                // int gives 0, 1 and 2, while "2|High" gives value 2. The position does not count
                // the nullable entry.
                if (result.ValueType.BaseType.IsPrimitive)
                {
                    if (a.Length > 1)
                    {
                        value = Convert.ChangeType(a[0], result.ValueType.BaseType, Conversion.InvariantCulture);
                        name = a[1];
                    }
                    else
                    {
                        value = Convert.ChangeType(i, result.ValueType.BaseType, Conversion.InvariantCulture);
                        name = a[0];
                    }
                }
                else if (result.ValueType.IsEnum)
                {
                    // The enum member name is matched case-insensitively. Without an explicit
                    // name, the member's DescriptionAttribute supplies the name if it has one, and
                    // otherwise the member name itself is used.
                    value = Enum.Parse(result.ValueType.BaseType, a[0], true);
                    if (a.Length > 1)
                        name = a[1];
                    else
                    {
                        System.ComponentModel.DescriptionAttribute da = Reflection2.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>(result.ValueType.BaseType.GetField(a[0]));
                        if (da != null)
                            name = da.Description;
                        else
                            name = a[0];
                    }
                }
                else if (result.ValueType.BaseType == typeof(string))
                {
                    if (a.Length > 1)
                    {
                        value = a[0];
                        name = a[1];
                    }
                    else
                    {
                        // A lone string serves as both value and name.
                        value = name = a[0];
                    }
                }
                else
                    throw new Exception("Unsupported StandardValues valueType");

                result.Map.Add(new KeyValuePair<string, object>(name, value));
                ++i;
            }
            return result;
        }

        public string ToElementsString()
        {
            string result = "";
            foreach (KeyValuePair<string, object> p in Map)
                result += Conversion.ToString(p.Value) + "|" + p.Key + ":";
            return result.TrimEnd(':');
        }

        public void Add(string name, object value)
        {
            Map.Add(new KeyValuePair<string, object>(name, value));
        }
    }

    public class CondStandardValues : IStandardValues
    {
        public NullableType ValueType { get; protected set; }
        public CondStandardValues(Type valueType)
        {
            ValueType = valueType;
        }

        public CondStandardValues(Type valueType, IEnumerable<ICondStandardValuesCase> cases)
        {
            ValueType = valueType;
            // The cases are copied, so later changes to the caller's collection do not affect this
            // object.
            Cases = new List<ICondStandardValuesCase>(cases);
        }

        public void Add(ICondStandardValuesCase condCase)
        {
            Cases.Add(condCase);
        }

        public IStandardValues StdValues
        {
            get
            {
                // A new list is built on every access and holds, in order, only the cases whose
                // conditions hold at that moment. Values, NameToValue and ValueToName each
                // evaluate the conditions again.
                StandardValues stdVals = new StandardValues(ValueType);
                foreach (ICondStandardValuesCase c in Cases)
                    if (c.ConditionMet)
                        stdVals.Add(c.Name, c.Value);
                return stdVals;
            }
        }

        protected List<ICondStandardValuesCase> Cases = new List<ICondStandardValuesCase>();
        public IEnumerable<object> Values { get { return StdValues.Values; } }
        public object NameToValue(string name) { return StdValues.NameToValue(name); }
        public string ValueToName(object value) { return StdValues.ValueToName(value); }
        public StandardValuesAttribute Attribute { get { return new StandardValuesAttribute(this); } }
        public Type ConverterType { get { return typeof(ListConverter); } }
        public Type EditorType { get { return null; } }
    }

    public class DynStandardValues : IStandardValues
    {
        public DynStandardValues(IEnumerable<IDynStandardValuesCase> cases)
        {
            Cases = new List<IDynStandardValuesCase>(cases);
        }
        protected List<IDynStandardValuesCase> Cases;
        protected IStandardValues StdValues
        {
            get
            {
                // The first case whose condition holds wins. If none holds, the last case is used,
                // and an empty case list makes Last throw InvalidOperationException.
                foreach (IDynStandardValuesCase c in Cases)
                    if (c.ConditionMet)
                        return c.StdValues;
                return Cases.Last().StdValues;
            }
        }
        public IEnumerable<object> Values { get { return StdValues.Values; } }
        public object NameToValue(string name) { return StdValues.NameToValue(name); }
        public string ValueToName(object value) { return StdValues.ValueToName(value); }
        public StandardValuesAttribute Attribute { get { return StdValues.Attribute; } }
        public Type EditorType { get { return StdValues.EditorType; } }
        public Type ConverterType { get { return StdValues.ConverterType; } }
    }

    public class SuggestedStringEditor : System.Drawing.Design.UITypeEditor
    {
        protected IWindowsFormsEditorService wfes;

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            wfes = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            if (wfes != null)
            {
                StandardValuesAttribute esa = context.PropertyDescriptor.Attributes[typeof(StandardValuesAttribute)] as StandardValuesAttribute;
                // Without a StandardValuesAttribute the value is returned unchanged.
                if (esa == null)
                    return value;
                ListBox ctrl = new ListBox();
                int selIdx = 0;
                foreach (object v in esa.StdVals.Values)
                {
                    int i = ctrl.Items.Add(esa.StdVals.ValueToName(v));
                    // Values are compared as strings, and the selection stays on the first item
                    // when none matches.
                    if ((string)v == (string)value)
                        selIdx = i;
                }
                ctrl.SelectedIndex = selIdx;
                // The list is sized to show every item plus half an item, and IntegralHeight is
                // turned off so it keeps that height.
                ctrl.Height = (ctrl.ItemHeight * ctrl.Items.Count) + (ctrl.ItemHeight / 2);
                ctrl.IntegralHeight = false;
                ctrl.BorderStyle = BorderStyle.None;
                // One click on an item closes the drop-down, which ends the blocking
                // DropDownControl call below.
                ctrl.Click += new EventHandler(ctrl_Click);
                wfes.DropDownControl(ctrl);

                // Only a selection past the first item, which is the "*" entry, replaces the
                // value; otherwise the current text stays.
                if (ctrl.SelectedIndex > 0)
                    value = esa.StdVals.Values.ElementAt(ctrl.SelectedIndex);
                // A new ListBox is built for each edit and disposed once the drop-down closes.
                ctrl.Dispose();
            }
            return value;
        }

        void ctrl_Click(object sender, EventArgs e)
        {
            wfes.CloseDropDown();
        }
    }
}
