using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Collections;

namespace QuavaFen
{
	/// <summary>
	/// The <see cref="DynInfo"/> class holds dynamic information for a group of classes.  It can be initialised
	/// from an XML source.
	/// </summary>
	/// <remarks>
	/// Typically, the DynInfo would be initialised from an XML file at start up, and it would be used in
	/// the construction of context menus and in plugging information into the Dynamo property editors.
	/// </remarks>
	public class DynInfo
	{
		/// <summary>
		/// A list of <see cref="DynInfo.DynClassInfo" /> classes describing the dynamics for each target class.
		/// </summary>
		public List<DynClassInfo> Classes = new List<DynClassInfo>();

		/// <summary>
		/// A utility <see cref="DynInfo"/> object that can be shared globally.
		/// </summary>
		private static DynInfo _GlobalDynInfo;
		/// <summary>
		/// Shared instance with no default. It stays null until assigned.
		/// </summary>
		public static DynInfo GlobalDynInfo
		{
			get { return _GlobalDynInfo; }
			set { _GlobalDynInfo = value; }
		}

		/// <summary>
		/// The <see cref="DynClassInfo"/> class contains the dynamics of a single class
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Class {ClassType.Name}")]
		public class DynClassInfo
		{
			/// <summary>
			/// The type of the target class that is described by this class.
			/// </summary>
			public Type ClassType;
			/// <summary>
			/// A (currently unused) description of the class.
			/// </summary>
			public string Description;
			/// <summary>
			/// A list of <see cref="DynPropertyInfo" /> objects describing the dynamic properties of the class.
			/// </summary>
			public List<DynPropertyInfo> Props = new List<DynPropertyInfo>();
			/// <summary>
			/// A list of <see cref="DynMethodInfo" /> objects describing the dynamic methods of the class.
			/// </summary>
			public List<DynMethodInfo> Methods = new List<DynMethodInfo>();
			/// <summary>
			/// Every <see cref="DynClassInfo"/> instance has a parent <see cref="DynInfo"/> instance that
			/// owns it.
			/// </summary>
			public DynInfo ParentDynInfo;
			/// <summary>
			/// Dynamic class information can be disabled entirely by setting `Disabled = true`.
			/// </summary>
			public bool Disabled = false;

			/// <summary>
			/// Initialise the DynClassInfo instance
			/// </summary>
			/// <param name="parentDynInfo">The parent DynInfo instance that owns this instance</param>
			public DynClassInfo(DynInfo parentDynInfo)
			{
				this.ParentDynInfo = parentDynInfo;
			}

			/// <summary>
			/// Load the class information from an XML source.
			/// </summary>
			/// <param name="elClass">A *Class* XML node.</param>
			public void LoadXml(XElement elClass)
			{
				// A disabled class reads nothing more and keeps ClassType null. BuildClassMenu
				// never matches it, and Merge treats all such classes as one type.
				Disabled = elClass.GetBoolAttribute("Disabled");
				if (Disabled)
					return;
				ClassType = NullableType.FindType(elClass.GetAttribute("Type"));
				foreach (XElement elProp in elClass.Elements().Where(e => e.Name == "Property"))
				{
					DynPropertyInfo prop = new DynPropertyInfo(this);
					prop.LoadXml(elProp);
					Props.Add(prop);
				}
				foreach (XElement elMeth in elClass.Elements().Where(e => e.Name == "Method"))
				{
					DynMethodInfo meth = new DynMethodInfo(this);
					meth.LoadXml(elMeth);
					Methods.Add(meth);
				}
				Description = elClass.GetChildText("Description");
			}
		}

		/// <summary>
		/// A DynMemberInfo is a qualified member of a dynamic class, listed in the `Props` or `Methods` list of the class.
		/// </summary>
		public class DynMemberInfo
		{
			/// <summary>
			/// The name of the property or method.
			/// </summary>
			public string Name;
			/// <summary>
			/// A list of qualifiers that must be present in order for the property or method to qualify. This allows different property
			/// or method settings to be given in different contexts and multiple context menus to be built from a single class that
			/// happens to represent a standard interface.
			/// </summary>
			public List<string> Qualifiers;
			/// <summary>
			/// Every DynMemberInfo instance contains a reference to its parent DynClassInfo instance.
			/// </summary>
			public DynClassInfo ParentClass;
			/// <summary>
			/// A set of canonical attributes for the current property or method. The attributes that can be represented using
			/// C# attributes are available via this property.
			/// </summary>
			public AttributeSet Attributes = new AttributeSet();
			/// <summary>
			/// A property or method member can be disabled entirely by setting this flag in its definition.
			/// </summary>
			public bool Disabled = false;

			/// <summary>
			/// Create a DynMemberInfo instance with a reference to the parent class.
			/// </summary>
			/// <param name="parentClass"></param>
			public DynMemberInfo(DynClassInfo parentClass)
			{
				this.ParentClass = parentClass;
			}

			/// <summary>
			/// Load this instance from an XML source.
			/// </summary>
			/// <param name="elMember">An XML element representing a *Property* or *Method* member.</param>
			public virtual void LoadXml(XElement elMember)
			{
				this.Name = elMember.GetAttribute("Name");
				Disabled = elMember.GetBoolAttribute("Disabled");
				foreach (XElement elQualifier in elMember.Elements("Qualifier"))
				{
					// Qualifiers stays null when there are no Qualifier elements. Qualify then
					// asks the predicate about null.
					if (Qualifiers == null)
						Qualifiers = new List<string>();
					Qualifiers.Add(elQualifier.Value);
				}
				Attributes.LoadXml(elMember);
			}
		}

		/// <summary>
		/// A DynPropertyInfo instance is a qualified property member of a dynamic class.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Prop {Name}")]
		public class DynPropertyInfo : DynMemberInfo
		{
			/// <summary>
			/// The System.Type of the property.
			/// </summary>
			public Type PropertyType;

			/// <summary>
			/// Create a DynPropertyInfo instance.
			/// </summary>
			/// <param name="parentClass"></param>
			public DynPropertyInfo(DynClassInfo parentClass)
				: base(parentClass)
			{
			}

			/// <summary>
			/// Load the DynPropertyInfo instance from an XML source.
			/// </summary>
			/// <param name="elProp">The XML element representing the property.</param>
			public override void LoadXml(XElement elProp)
			{
				base.LoadXml(elProp);
				this.PropertyType = NullableType.FindType(elProp.GetAttribute("Type"));
			}
		}

		/// <summary>
		/// A DynMethodInfo instance is a qualified method member of a dynamic class.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Method {Name}")]
		public class DynMethodInfo : DynMemberInfo
		{
			/// <summary>
			/// Type of function return. May be `null`.
			/// </summary>
			public Type ReturnType;
			/// <summary>
			/// A list of <see cref="DynParamInfo" /> instances that describe the function parameters.
			/// </summary>
			public List<DynParamInfo> Params = new List<DynParamInfo>();
			/// <summary>
			/// The DynInfo system can define a method by aliasing an existing function library static method.
			/// In this case the library object is used as the first parameter and it is of the `ExtensionType`.
			/// </summary>
			public Type ExtensionType;

			/// <summary>
			/// Create a DynMethodInfo instance.
			/// </summary>
			/// <param name="parentClass"></param>
			public DynMethodInfo(DynClassInfo parentClass)
				: base(parentClass)
			{
			}

			/// <summary>
			/// Load the DynMethodInfo instance from an XML source.
			/// </summary>
			/// <param name="elMeth">The XML element representing the method.</param>
			public override void LoadXml(XElement elMeth)
			{
				base.LoadXml(elMeth);
				// A missing ReturnType leaves it null, which BuildClassMenu turns into an ignored
				// return value.
				string retType = elMeth.GetChildString("ReturnType", null);
				if (retType != null)
					this.ReturnType = NullableType.FindType(retType);
				foreach (XElement elParam in elMeth.Elements().Where(e => e.Name == "Parameter"))
				{
					DynParamInfo param = new DynParamInfo(this);
					param.LoadXml(elParam);
					this.Params.Add(param);
				}
				var ext = elMeth.GetAttribute("Extension");
				// An Extension type that resolves to null disables the method instead of failing
				// the load.
				if (ext != null)
				{
					ExtensionType = NullableType.FindType(ext);
					if (ExtensionType == null)
						Disabled = true;
				}
			}
		}

		/// <summary>
		/// A DynParamInfo instance defines the type and attributes for a function parameter.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Param {ParamType.Name}")]
		public class DynParamInfo
		{
			/// <summary>
			/// The System.Type of the parameter.
			/// </summary>
			public Type ParamType;
			/// <summary>
			/// A link to the method to which this parameter belongs.
			/// </summary>
			public DynMethodInfo ParentMethod;
			/// <summary>
			/// A set of canonical attributes describing the parameter. Some of these attributes can be expressed in C# using category
			/// and description attributes - this property makes them available.
			/// </summary>
			public AttributeSet Attributes = new AttributeSet();

			/// <summary>
			/// Create a DynParamInfo instance.
			/// </summary>
			/// <param name="parentMethod"></param>
			public DynParamInfo(DynMethodInfo parentMethod)
			{
				this.ParentMethod = parentMethod;
			}


			/// <summary>
			/// Load the DynParamInfo instance from an XML source.
			/// </summary>
			/// <param name="elParam">The XML element that describes the parameter.</param>
			public void LoadXml(XElement elParam)
			{
				this.ParamType = NullableType.FindType(elParam.GetAttribute("Type"));
				Attributes.LoadXml(elParam);
			}
		}

		/// <summary>
		/// Merge the contents of <paramref name="info" /> into this instance.
		/// </summary>
		/// <param name="info">another instance of <see cref="DynInfo" />.</param>
		/// <remarks>
		/// Note that any duplicate <see cref="DynInfo.DynClassInfo" /> class details are ignored.
		/// </remarks>
		public void Merge(DynInfo info)
		{
			// The first class seen for each ClassType wins. Added DynClassInfo objects are shared,
			// not copied, and their ParentDynInfo still refers to the source.
			foreach (DynInfo.DynClassInfo cl in info.Classes)
			{
				if (!this.Classes.Any(c => c.ClassType == cl.ClassType))
					this.Classes.Add(cl);
			}
		}

		public void MergeFromXmlString(string xml)
		{
			Merge(FromXmlString(xml));
		}

		/// <summary>
		/// Extend the contents of <paramref name="info" /> into this instance. This can be used to add extra menu
		/// methods to a generic context menu, for example.
		/// </summary>
		/// <remarks>
		/// Note that classes not already present in this instance are ignored, as are disabled methods and
		/// methods whose names are already present.
		/// </remarks>
		public void Extend(DynInfo info)
		{
			// Only methods are added, never properties. Methods are matched by Name alone, so a
			// same-named overload is never added, and added objects keep their source ParentClass.
			foreach (DynInfo.DynClassInfo cl in info.Classes)
			{
				DynInfo.DynClassInfo thisCl = this.Classes.FirstOrDefault(c => c.ClassType == cl.ClassType);
				if (thisCl != null)
				{
					foreach (DynInfo.DynMethodInfo mth in cl.Methods)
					{
						if (!mth.Disabled && !thisCl.Methods.Any(m => m.Name == mth.Name))
							thisCl.Methods.Add(mth);
					}
				}
			}
		}

		public void LoadXml(XElement node)
		{
			// Only direct child elements named Class are read. Anything else is ignored.
			foreach (XElement elClass in node.Elements().Where(e => e.Name == "Class"))
			{
				DynInfo.DynClassInfo cl = new DynClassInfo(this);
				cl.LoadXml(elClass);
				this.Classes.Add(cl);
			}
		}

		public static DynInfo FromXmlString(string xml)
		{
			DynInfo dynInfo = new DynInfo();
			dynInfo.LoadXml(XElement.Parse(xml));
			return dynInfo;
		}

		public static DynInfo FromXmlStream(Stream stream)
		{
			DynInfo dynInfo = new DynInfo();
			dynInfo.LoadXml(XElement.Load(stream));
			return dynInfo;
		}

		/// <summary>
		/// Use the supplied `memberQualifier` function to determine whether the member with the given list of `Qualifiers`
		/// should be included.
		/// </summary>
		/// <param name="qualifiers"></param>
		/// <param name="memberQualifier"></param>
		/// <returns></returns>
		public static bool Qualify(List<string> qualifiers, Predicate<string> memberQualifier)
		{
			// Without a predicate everything qualifies. A member with no qualifiers is judged by
			// the predicate's answer for null, and one with qualifiers needs any single one to
			// pass.
			if (memberQualifier == null)
				return true;
			if (qualifiers == null)
				return memberQualifier(null);
			else
				return qualifiers.Any(s => memberQualifier(s));
		}

		/// <summary>
		/// Use the current dynamic information to build a <see cref="System.Windows.Forms.ContextMenuStrip" /> from
		/// the given UI object (Control, MenuItem, etc.).
		/// </summary>
		/// <param name="menu">The menu to be built.</param>
		/// <param name="obj">The object for which the property is required.</param>
		/// <param name="callback">A function that will be called after the menu item is selected.</param>
		/// <param name="invoker">The function that is used to call the target method.</param>
		///	<param name="memberQualifier">A function that returns true if the given qualifier qualifies to create a member in the
		///		menu. The default if not provided is to allow all qualifiers to qualify.</param>
		/// <returns>No return value.</returns>
		public void BuildClassMenu(ToolStrip menu, object obj, Commands.MethodInvocationCallback callback = null, Commands.MethodInvoker invoker = null,
			Predicate<string> memberQualifier = null)
		{
			// One default attribute, with no shortcut key, serves every item built here.
			ClassMenuAttribute classMenuAttr = new ClassMenuAttribute(Keys.None);
			List<(MethodInfo meth, DynInfo.DynMethodInfo dynMethod)> methods = new List<(MethodInfo, DynInfo.DynMethodInfo)>();
			Type type = obj.GetType();
			// Walks from the runtime type up through its base types, stopping before object.
			// Dynamic class info must match each level's type exactly.
			do
			{
				DynInfo.DynClassInfo cl = this.Classes.FirstOrDefault(c => c.ClassType == type);
				if (cl != null)
				{
					foreach (DynInfo.DynMethodInfo dynMethod in cl.Methods)
					{
						if (dynMethod.Disabled)
							continue;
						if (!Qualify(dynMethod.Qualifiers, memberQualifier))
							continue;
						MethodInfo meth = null;
						if (dynMethod.ExtensionType == null)
						{
							// Find the method using the dynamic information
							IEnumerable<MethodInfo> items = type.GetMethods().Where(m => m.Name == dynMethod.Name);
							foreach (MethodInfo m in items)
							{
								Type[] ps = m.GetParameters().Select(p => (p.ParameterType)).ToArray();
								if (dynMethod.Params.Count == ps.Length)
								{
									bool bad = false;
									for (int i = 0; i < dynMethod.Params.Count; i++)
									{
										if (dynMethod.Params[i].ParamType != ps[i])
										{
											bad = true;
											break;
										}
									}
									if (!bad)
									{
										meth = m;
										break;
									}
								}
							}
						}
						else
						{
							// Find the method in the library type
							IEnumerable<MethodInfo> items = dynMethod.ExtensionType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public)
								.Where(m => m.Name == dynMethod.Name);
							foreach (MethodInfo m in items)
							{
								Type[] ps = m.GetParameters().Select(p => (p.ParameterType)).ToArray();
								// A library method takes the object as its first parameter, which
								// must be exactly this level's type. The declared parameters must
								// match the rest.
								if (dynMethod.Params.Count + 1 == ps.Length && ps[0] == type)
								{
									bool bad = false;
									for (int i = 0; i < dynMethod.Params.Count; i++)
									{
										if (dynMethod.Params[i].ParamType != ps[i + 1])
										{
											bad = true;
											break;
										}
									}
									if (!bad)
									{
										meth = m;
										break;
									}
								}
							}
						}
						if (meth != null)
						{
							string methProfile = meth.ToString();
							// Duplicates are detected by signature text. The most derived level is
							// visited first, so its entry wins over the same method found again at
							// a base level or as an extension.
							if (!methods.Any(m => m.meth.ToString() == methProfile))
								methods.Add((meth, dynMethod));
						}
					}
				}

				// Build from extension methods as well

				List<Type> types = type.FindInterfaces((t, c) => true, null).ToList();
				types.Insert(0, type);
				foreach (var tp in types)
				{
					if (Commands.Extensions.TryGetValue(tp, out var extTypes))
					{
						foreach (var extType in extTypes)
						{
							foreach (MethodInfo meth in extType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public))
							{
								// Must be decorated as method
								ClassMenuAttribute attr = meth.GetCustomAttribute<ClassMenuAttribute>();
								if (attr == null)
									continue;
								QualifierAttribute qualifierAttr = meth.GetCustomAttribute<QualifierAttribute>();
								if (qualifierAttr != null)
								{
									if (!Qualify(new List<string> { qualifierAttr.Qualifier }, memberQualifier))
										continue;
								}
								else
								{
									if (!Qualify(null, memberQualifier))
										continue;
								}
								// Must be first parameter
								var ps = meth.GetParameters();
								if (ps.Length == 0)
									continue;
								// The first parameter must be exactly the looked-up type, so an
								// extension on a base type is found only when the walk reaches
								// that base or interface.
								if (ps[0].ParameterType != tp)
									continue;
								string methProfile = meth.ToString();
								if (!methods.Any(m => m.meth.ToString() == methProfile))
									methods.Add((meth, null));
							}
						}
					}
				}
			}
			while ((type = type.BaseType) != null && type != typeof(Object));
			// Items are ordered by display name when dynamic info gives one, else by method name.
			// string.Compare is culture-sensitive, and List.Sort does not keep the order of equal
			// names.
			methods.Sort((a, b) => string.Compare(a.dynMethod?.Attributes.DisplayName ?? a.meth.Name, b.dynMethod?.Attributes.DisplayName ?? b.meth.Name));
			foreach ((MethodInfo, DynInfo.DynMethodInfo) tuple in methods)
			{
				MethodInfo meth = tuple.Item1;
				DynInfo.DynMethodInfo dynMethod = tuple.Item2;
				if (dynMethod != null)
				{
					Commands.MemberMenuItem it;
					// Only library methods, which take the object as their first parameter,
					// receive obj here. Methods found on the type itself get null.
					if (dynMethod.ExtensionType == null)
						it = Commands.MemberMenuItem.Create(menu, obj, meth, classMenuAttr, null, -1, dynMethod, callback, invoker);
					else
						it = Commands.MemberMenuItem.Create(menu, obj, meth, classMenuAttr, obj, -1, dynMethod, callback, invoker);
					// With no ReturnType declared, the call's result is ignored.
					if (dynMethod.ReturnType == null)
						((Commands.MethodAccessor)it.Accessor).IgnoreReturn = true;
				}
				else    // extension method, no dyn info
					Commands.MemberMenuItem.Create(menu, obj, meth, classMenuAttr, obj, -1, null, callback, invoker);
			}
		}


		// DEBUG

		/// <summary>
		/// Map an object hierarchy into an XML definition that can be used to build a DynInfo library.
		/// This method only works when really dynamic information can be expressed differently to the
		/// actual code, so it is nearly always useless.
		/// </summary>
		public static void MapObject(object obj)
		{
			MapType(obj.GetType());
		}

		

		/// <summary>
		/// Map an object hierarchy into an XML definition that can be used to build a DynInfo library.
		/// This method only works when really dynamic information can be expressed differently to the
		/// actual code, so it is nearly always useless.
		/// </summary>
		public static void MapType(Type type)
		{
			// Writes a Class element in the shape LoadXml reads. The element names come from
			// MemberType, so they are exactly "Method" and "Property".
			string StripType(string s)
			{
				return s.Replace("typeof(", "").Replace(")", "");
			}

			XElement elClass = new XElement("Class");
			elClass.AddAttribute("Type", type.FullName ?? "");
			foreach (MemberInfo mi in type.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
			{
				XElement elMeth = new XElement(mi.MemberType.ToString());
				switch (mi.MemberType)
				{
					case MemberTypes.Constructor:
					case MemberTypes.Event:
					case MemberTypes.Field:
					case MemberTypes.TypeInfo:
					case MemberTypes.Custom:
					case MemberTypes.NestedType:
						continue;
					case MemberTypes.Method:
						{
							MethodInfo mthInfo = mi as MethodInfo;
							// Property accessors, operators and generic methods are skipped.
							if (mthInfo.IsSpecialName || mthInfo.IsGenericMethod)
								continue;
							elMeth.AddAttribute("Name", mthInfo.Name);
							// Void methods get no ReturnType element, which on loading means the
							// result is ignored.
							if (mthInfo.ReturnType.Name != "Void")
								elMeth.AddElement("ReturnType", mthInfo.ReturnType.FullName);
							foreach (var p in mthInfo.GetParameters())
							{
								elMeth.AddElement("Parameter", new XAttribute("Type", p.ParameterType.FullName));
							}
							break;
						}
					case MemberTypes.Property:
						{
							PropertyInfo propInfo = mi as PropertyInfo;
							elMeth.AddAttribute("Name", propInfo.Name);
							elMeth.AddAttribute("Type", propInfo.PropertyType.FullName ?? "");
							break;
						}
					default:
						continue;
				}
				foreach (var a in mi.CustomAttributes)
				{
					// Ignore ClassMenu, Browsable, SerializableProperty and DefaultValue
					if (a.AttributeType == typeof(ClassMenuAttribute) || a.AttributeType == typeof(BrowsableAttribute) ||
						a.AttributeType == typeof(SerializablePropertyAttribute) || a.AttributeType == typeof(DefaultValueAttribute))
						continue;
					// The argument text quotes strings and wraps types in typeof(...). Trim and
					// StripType remove those wrappers.
					if (a.AttributeType == typeof(QualifierAttribute))
						elMeth.AddElement("Qualifier", a.ConstructorArguments[0].ToString().Trim(new char[] { '\"' }));
					else if (a.AttributeType == typeof(DisplayNameAttribute))
						elMeth.AddElement("DisplayName", a.ConstructorArguments[0].ToString().Trim(new char[] { '\"' }));
					else if (a.AttributeType == typeof(CategoryAttribute))
						elMeth.AddElement("Category", a.ConstructorArguments[0].ToString().Trim(new char[] { '\"' }));
					else if (a.AttributeType == typeof(DescriptionAttribute))
						elMeth.AddElement("Description", a.ConstructorArguments[0].ToString().Trim(new char[] { '\"' }));
					else if (a.AttributeType == typeof(OrderAttribute))
						elMeth.AddElement("Order", a.ConstructorArguments[0].ToString().Replace("(Single)", ""));
					else if (a.AttributeType == typeof(EditorAttribute))
						elMeth.AddElement("Editor", StripType(a.ConstructorArguments[0].ToString()));
					else if (a.AttributeType == typeof(TypeConverterAttribute))
						elMeth.AddElement("TypeConverter", StripType(a.ConstructorArguments[0].ToString()));
					else if (a.AttributeType == typeof(InlineAttribute))
						elMeth.AddElement("Inline");
					else if (a.AttributeType == typeof(RefreshPropertiesAttribute))
						elMeth.AddElement("RefreshProperties");
					else if (a.AttributeType == typeof(System.Runtime.CompilerServices.IteratorStateMachineAttribute))
						continue;
					else
					{
						XElement element = elMeth.AddElement("Attribute");
						element.AddAttribute("Type", a.AttributeType.FullName);
						foreach (var arg in a.ConstructorArguments)
							element.AddElement("Argument", arg.Value).AddAttribute("Type", arg.ArgumentType.FullName);
					}
				}
				elClass.Add(elMeth);
			}
			string path = Path.Combine(@"D:\temp\DynUI", type.Name + ".xml");
			elClass.Save(path);
		}
	}
}
