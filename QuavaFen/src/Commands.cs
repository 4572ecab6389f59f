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

		/// <summary>
		/// A method bound to its target, optional extension target and argument values. Args
		/// persist between calls.
		/// </summary>
		public class MethodAccessor
		{
			public object Target;
			public MethodInfo Method;
			public object ExtensionTarget;
			public bool IgnoreReturn;
			/// <summary>Values of <see cref="Parameters"/>; null gives their defaults.</summary>
			public object[] Args;

			/// <summary>The parameters the user gives (an extension method's first one is its target).</summary>
			public ParameterInfo[] Parameters => Method.GetParameters().Skip(ExtensionTarget != null ? 1 : 0).ToArray();

			/// <summary>
			/// Uses the declared default where there is a non-null one, converting an enum's
			/// default through Enum.ToObject. Otherwise a value type gets its zero value (int gives
			/// 0) and a reference type gets null.
			/// </summary>
			public object[] DefaultArgs() => Parameters.Select(p => p.HasDefaultValue && p.DefaultValue != null
				? (p.ParameterType.IsEnum ? Enum.ToObject(p.ParameterType, p.DefaultValue) : p.DefaultValue)
				: p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();

			/// <summary>Asks for the parameters, if any, in a <see cref="PropertyBrowser"/>; false when cancelled.</summary>
			public bool AskArgs(string title, DynInfo.DynMethodInfo dynMethod)
			{
				// A method without user parameters runs without showing a dialog.
				var ps = Parameters;
				if (ps.Length == 0)
					return true;
				var dyn = new Dynamo(null, null) { DisplayName = title };
				// The dialog opens with the arguments from the last run, if there was one.
				var values = Args ?? DefaultArgs();
				for (int i = 0; i < ps.Length; i++)
					dyn.Add(new DynValueProperty(dyn, ps[i].ParameterType, ps[i].Name, values[i])
						{ DisplayName = dynMethod?.Params.ElementAtOrDefault(i)?.Attributes.DisplayName ?? ps[i].Name });
				using (var browser = new PropertyBrowser { Text = title })
				{
					browser.propertyGrid.SelectedObject = dyn;
					if (browser.ShowDialog() != DialogResult.OK)
						return false;
				}
				// The values are read back in the order they were added, which matches Parameters.
				Args = dyn.Properties.Select(p => p.Value).ToArray();
				return true;
			}

			public object Invoke(MethodInvoker invoker)
			{
				var args = Args ?? DefaultArgs();
				// An extension method's target is passed as its first argument.
				if (ExtensionTarget != null)
					args = new[] { ExtensionTarget }.Concat(args).ToArray();
				// A static method is invoked with a null target even when Target is set.
				var target = Method.IsStatic ? null : Target;
				var result = invoker != null ? invoker(target, Method, args) : Method.Invoke(target, args);
				return IgnoreReturn ? null : result;
			}
		}

		/// <summary>
		/// A menu item whose Accessor holds the MethodAccessor it runs.
		/// </summary>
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
				// Only a bool result sets Enabled. A missing property or any other type leaves the
				// item enabled.
				if (Reflection2.GetProperty(obj, enableProperty) is bool enabled)
					it.Enabled = enabled;
				// a command that fails shows its message, and the program goes on
				void Run()
				{
					object result;
					// Method.Invoke wraps the thrown exception, so the inner message is shown. A
					// failed run skips the callback.
					try { result = accessor.Invoke(invoker); }
					catch (Exception ex) { MsgBox.MsgError((ex.InnerException ?? ex).Message); return; }
					callback?.Invoke(obj, meth, result);
				}
				// one enum parameter: a submenu of its values (an alias once); other parameters are asked for before the method runs
				var ps = accessor.Parameters;
				// A single enum parameter becomes a submenu with one item per distinct value.
				// Names that alias the same value appear once, under their first name.
				if (ps.Length == 1 && ps[0].ParameterType.IsEnum)
					foreach (var name in Enum.GetNames(ps[0].ParameterType).GroupBy(n => Enum.Parse(ps[0].ParameterType, n)).Select(g => g.First()))
					{
						var value = Enum.Parse(ps[0].ParameterType, name);
						var text = ps[0].ParameterType.GetField(name).GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description ?? name;
						// value is a fresh variable each iteration, so each item runs with its own
						// value. The chosen value also stays in Args.
						it.DropDownItems.Add(text, null, (s, e) => { accessor.Args = new[] { value }; Run(); });
					}
				else
					it.Click += (s, e) => { if (accessor.AskArgs(it.Text, dynMethod)) Run(); };
				// A negative index, or one past the end, appends the item.
				if (index < 0 || index > menu.Items.Count)
					menu.Items.Add(it);
				else
					menu.Items.Insert(index, it);
				return it;
			}
		}
	}
}
