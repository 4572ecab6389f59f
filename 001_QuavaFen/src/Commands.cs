using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace QuavaFen
{
	/// <summary>
	/// Menu items that invoke a method of an object, as built by <see cref="DynInfo.BuildClassMenu"/>.
	/// </summary>
	public static class Commands
	{
		/// <summary>Calls <paramref name="method"/> on <paramref name="target"/> (null for a static method) and returns its result.</summary>
		public delegate object MethodInvoker(object target, MethodInfo method, object[] args);

		/// <summary>Called after a menu item's method has run, with its result (null when ignored).</summary>
		public delegate void MethodInvocationCallback(object obj, MethodInfo method, object result);

		/// <summary>For a type, the static classes holding its [ClassMenu] extension methods.</summary>
		public static IDictionary<Type, IEnumerable<Type>> Extensions { get; } = new Dictionary<Type, IEnumerable<Type>>();

		public class MethodAccessor
		{
			public object Target;
			public MethodInfo Method;
			public object ExtensionTarget;
			public bool IgnoreReturn;

			public object Invoke(MethodInvoker invoker)
			{
				var ps = Method.GetParameters();
				var args = ps.Select((p, i) => i == 0 && ExtensionTarget != null ? ExtensionTarget
					: p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
				var target = Method.IsStatic ? null : Target;
				var result = invoker != null ? invoker(target, Method, args) : Method.Invoke(target, args);
				return IgnoreReturn ? null : result;
			}
		}

		public class MemberMenuItem : ToolStripMenuItem
		{
			public object Accessor;

			public static MemberMenuItem Create(ToolStrip menu, object obj, MethodInfo meth, ClassMenuAttribute attr, object extensionTarget,
				int index, DynInfo.DynMethodInfo dynMethod, MethodInvocationCallback callback, MethodInvoker invoker)
			{
				var accessor = new MethodAccessor { Target = obj, Method = meth, ExtensionTarget = extensionTarget };
				var it = new MemberMenuItem
				{
					Accessor = accessor,
					Text = dynMethod?.Attributes.DisplayName ?? Reflection2.GetDisplayName(meth) ?? meth.Name,
					ToolTipText = dynMethod?.Attributes.Description,
					ShortcutKeys = attr.Shortcut,
					DisplayStyle = attr.DisplayStyle,
					TextImageRelation = attr.TextImageRelation,
					Alignment = attr.Alignment,
					Image = ImageResourceAttribute.ImageOfMember(meth),
				};
				// enabled by the attribute's EnableProperty, else by a "<Method>Enable" property where there is one
				var enableProperty = string.IsNullOrEmpty(attr.EnableProperty) ? meth.Name + "Enable" : attr.EnableProperty;
				if (Reflection2.GetProperty(obj, enableProperty) is bool enabled)
					it.Enabled = enabled;
				it.Click += (s, e) =>
				{
					var result = accessor.Invoke(invoker);
					callback?.Invoke(obj, meth, result);
				};
				if (index < 0 || index > menu.Items.Count)
					menu.Items.Add(it);
				else
					menu.Items.Insert(index, it);
				return it;
			}
		}
	}
}
