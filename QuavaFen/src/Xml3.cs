/*
 * Extension helpers that build LINQ to XML trees and read typed values from child elements and
 * attributes, plus reflection-driven saving and loading of an object's serializable members as
 * child elements. Most readers return a caller-supplied default when the node or child is missing.
 * SaveProperties and LoadProperties walk the same member list from Reflection2 and map names the
 * same way. They try the same sequence of strategies in the same order: Font, Version,
 * SaveXml/LoadXml hooks, nested serializable objects, enumerables stored as "item" children, then
 * TypeConverter text. Any change to one side's branch order must be mirrored on the other, or the
 * XML will no longer round-trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace QuavaFen
{
	public static class Xml3
	{
		public static XNamespace xsiNS = "http://www.w3.org/2001/XMLSchema-instance";

		/// <summary>
		/// Returns the new child rather than the parent, so chained calls nest:
		/// parent.AddElement("a").AddElement("b") puts b inside a.
		/// </summary>
		public static XElement AddElement(this XElement xmlNode, XName name, params object[] content)
		{
			XElement xe = new XElement(name, content);
			xmlNode.Add(xe);
			return xe;
		}

		/// <summary>
		/// Adding a second attribute with the same name to one element throws
		/// InvalidOperationException, so each flag may be written only once per element.
		/// </summary>
		public static XAttribute AddAttribute(this XElement xmlNode, XName name, object value)
		{
			XAttribute xa = new XAttribute(name, value);
			xmlNode.Add(xa);
			return xa;
		}

		/// <summary>
		/// Only the first child with that name is read, and Value joins all of its descendant text;
		/// null comes back for a null node or a missing child.
		/// </summary>
		public static string GetChildText(this XElement xmlNode, XName name)
		{
			if (xmlNode == null)
				return null;

			xmlNode = xmlNode.Element(name);
			return xmlNode?.Value;
		}

		/// <summary>
		/// Treats an empty child like a missing one, but returns whitespace-only text unchanged.
		/// </summary>
		public static string GetChildString(this XElement xmlNode, XName name, string defaultValue = null)
		{
			var str = GetChildText(xmlNode, name);
			return string.IsNullOrEmpty(str) ? defaultValue : str;
		}

		public static string GetAttribute(this XElement xmlNode, XName name)
		{
			var xa = xmlNode?.Attribute(name);
			return xa?.Value;
		}

		/// <summary>
		/// The explicit int? conversion gives null only for a missing child; an empty or
		/// non-numeric child such as &lt;Count/&gt; throws FormatException instead of yielding the
		/// default.
		/// </summary>
		public static int GetChildInt(this XElement xmlNode, XName name, int defaultValue = 0)
		{
			var n = (int?) xmlNode?.Element(name);
			return n ?? defaultValue;
		}

		public static int? GetChildIntN(this XElement xmlNode, XName name)
		{
			return (int?)xmlNode?.Element(name);
		}

		public static uint? GetChildUIntN(this XElement xmlNode, XName name)
		{
			return (uint?)xmlNode?.Element(name);
		}

		/// <summary>
		/// XElement conversions parse with XmlConvert, so "1.5" reads the same under any thread
		/// culture.
		/// </summary>
		public static double GetChildDouble(this XElement xmlNode, XName name, double defaultValue = 0.0)
		{
			var n = (double?) xmlNode?.Element(name);
			return n ?? defaultValue;
		}

		public static double? GetChildDoubleN(this XElement xmlNode, XName name)
		{
			return (double?)xmlNode?.Element(name);
		}

		/// <summary>
		/// XElement's bool conversion accepts "true", "false", "1" or "0", so text written as
		/// "True" also reads correctly.
		/// </summary>
		public static bool GetChildBool(this XElement xmlNode, XName name, bool defaultValue = false)
		{
			var n = (bool?) xmlNode?.Element(name);
			return n ?? defaultValue;
		}

		/// <summary>
		/// Enum.Parse ignores case and accepts numeric text or comma-separated flag names; unknown
		/// names throw ArgumentException rather than falling back to the default.
		/// </summary>
		public static T GetChildEnum<T>(this XElement xmlNode, XName name, T defaultValue)
		{
			var str = GetChildText(xmlNode, name);
			return string.IsNullOrWhiteSpace(str) ? defaultValue : (T)Enum.Parse(typeof(T), str, true);
		}

		/// <summary>
		/// Blank text and a null result from EnumDescConverter both yield the default, so unmatched
		/// text does not throw here.
		/// </summary>
		public static T GetChildEnumDescConv<T>(this XElement xmlNode, XName name, T defaultValue)
		{
			var str = GetChildText(xmlNode, name);
			if (string.IsNullOrWhiteSpace(str))
				return defaultValue;

			var value = EnumDescConverter.GetEnumValue(typeof(T), str);
			return value == null ? defaultValue : (T)value;
		}

		/// <summary>
		/// Expects "width,height", for example "640,480" gives Size(640, 480); parts after the
		/// second are ignored, and text without a comma throws IndexOutOfRangeException.
		/// </summary>
		public static Size GetChildSize(this XElement xmlNode, string name, Size defaultValue = default(Size))
		{
			var str = GetChildText(xmlNode, name);
			if (string.IsNullOrWhiteSpace(str))
				return defaultValue;

			var ss = str.Split(',');
			return new Size(int.Parse(ss[0], Conversion.InvariantCulture), int.Parse(ss[1], Conversion.InvariantCulture));
		}

		/// <summary>
		/// Same "x,y" layout as GetChildSize, for example "10,20" gives Point(10, 20).
		/// </summary>
		public static Point GetChildPoint(this XElement xmlNode, string name, Point defaultValue = default(Point))
		{
			var str = GetChildText(xmlNode, name);
			if (string.IsNullOrWhiteSpace(str))
				return defaultValue;

			var ss = str.Split(',');
			return new Point(int.Parse(ss[0], Conversion.InvariantCulture), int.Parse(ss[1], Conversion.InvariantCulture));
		}

		public static DateTime GetChildDateTime(this XElement xmlNode, XName name, DateTime defaultValue)
		{
			var n = (DateTime?)xmlNode?.Element(name);
			return n ?? defaultValue;
		}

		public static DateTime GetChildDateTimeUTC(this XElement xmlNode, XName name, DateTime defaultValue)
		{
			var n = GetChildDateTimeUTCN(xmlNode, name);
			return n ?? defaultValue;
		}

		public static DateTime? GetChildDateTimeUTCN(this XElement xmlNode, XName name)
		{
			var str = GetChildText(xmlNode, name);
			return string.IsNullOrWhiteSpace(str) ? (DateTime?) null : DateTime.Parse(str, Conversion.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		}

		/// <summary>
		/// There is no default parameter: a missing node or attribute reads as false, which is what
		/// LoadFont relies on for the style flags.
		/// </summary>
		public static bool GetBoolAttribute(this XElement xmlNode, string name)
		{
			var n = (bool?)xmlNode?.Attribute(name);
			return n ?? false;
		}

		public static double GetDoubleAttribute(this XElement xmlNode, XName name, double defaultValue = 0.0)
		{
			var n = (double?)xmlNode?.Attribute(name);
			return n ?? defaultValue;
		}

		/// <summary>
		/// Writes only the style flags that are set, and writes Unit only when it is not Pixel, so
		/// LoadFont must use false and Pixel as its defaults for these to round-trip. A null font
		/// writes nothing, which LoadFont reads back as SystemFonts.DefaultFont.
		/// </summary>
		public static void SaveFont(Font font, XElement parent, string name)
		{
			if (font == null)
				return;

			XElement fx = parent.AddElement(name);
			fx.AddElement("Name",font.Name);
			fx.AddElement("Size",font.Size);
			if (font.Unit != GraphicsUnit.Pixel)
				fx.AddElement("Unit",font.Unit);
			if (font.Bold)
				fx.AddAttribute("Bold", font.Bold);
			if (font.Italic)
				fx.AddAttribute("Italic", font.Italic);
			if (font.Strikeout)
				fx.AddAttribute("Strikeout", font.Strikeout);
			if (font.Underline)
				fx.AddAttribute("Underline", font.Underline);
		}

		/// <summary>
		/// A missing font element gives SystemFonts.DefaultFont. A present element must have a Name
		/// child, or the read throws NullReferenceException, and its Size must be positive, because
		/// Size falls back to 0 and the Font constructor rejects that.
		/// </summary>
		public static Font LoadFont(XElement parent, string name)
		{
			var fx = parent.Element(name);
			if (fx == null)
				return SystemFonts.DefaultFont;

			var fname = fx.Element("Name").Value;
			var fsize = (float) fx.GetChildDouble("Size", 0.0);
			var fu = fx.GetChildEnum("Unit", GraphicsUnit.Pixel);
			FontStyle fstyle = FontStyle.Regular;
			if (fx.GetBoolAttribute("Bold"))
				fstyle |= FontStyle.Bold;
			if (fx.GetBoolAttribute("Italic"))
				fstyle |= FontStyle.Italic;
			if (fx.GetBoolAttribute("Strikeout"))
				fstyle |= FontStyle.Strikeout;
			if (fx.GetBoolAttribute("Underline"))
				fstyle |= FontStyle.Underline;
			Font f = new Font(fname, fsize, fstyle, fu);
			return f ?? SystemFonts.DefaultFont;
		}

		/// <summary>
		/// With a null target this looks up a public static LoadXml(XElement, string) and treats it
		/// as a factory. With a target it calls the instance method and v receives that method's
		/// return value. False means only that no such method exists.
		/// </summary>
		static bool InvokeLoadXmlMethod(Type type, object target, XElement xmlNode, string name, out object v)
		{
			var m = GetLoadXmlMethod(type, target == null);
			if (m != null)
			{
				object[] args = { xmlNode, name };
				v = m.Invoke(target, args);
				return true;
			}
			v = null;
			return false;
		}

		/// <summary>
		/// Looks up a public instance SaveXml(XElement, string) on the runtime type and leaves all
		/// writing to it, including whether it creates an element called name.
		/// </summary>
		static bool InvokeSaveXmlMethod(object target, XElement xmlNode, string name)
		{
			var m = target.GetType().GetMethod("SaveXml", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(XElement), typeof(string) }, null);
			if (m != null)
			{
				object[] args = { xmlNode, name };
				m.Invoke(target, args);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Members that are null or equal to their declared default are not written, so the loader
		/// restores them from that same default when their element is missing.
		/// </summary>
		public static void SaveProperties(this XElement xmlNode, object target)
		{
			var type = target.GetType();
			foreach(MemberInfo mi in Reflection2.GetSerializablePropertiesAndFields(type))
			{
				var v = Reflection2.GetValue(mi, target);
				if (v == null)
					continue;

				var mType = mi is PropertyInfo ? (mi as PropertyInfo).PropertyType : (mi as FieldInfo).FieldType;

				MemberInfo spi = null;
				// ProxyName is read without a null check, so every member returned by
				// GetSerializablePropertiesAndFields must carry SerializablePropertyAttribute.
				var pName = Reflection2.GetCustomAttribute<SerializablePropertyAttribute>(mi).ProxyName;
				var name = pName != null ? pName : mi.Name;
				// A backing field such as _Width is stored as "Width". The matching property Width
				// then supplies the default value and the TypeConverter, so the field behaves as
				// the property would.
				if (name.StartsWith("_"))
				{
					name = name.Substring(1);
					if (mi.MemberType == MemberTypes.Field)
					{
						spi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					}
				}

				var dv = Reflection2.GetDefaultValue(spi != null ? spi : mi);
				// Uses the runtime value's Equals, so an int 0 compared with a default of 0 is
				// skipped.
				if (v.Equals(dv))
					continue;

				if (mType == typeof(Font))
				{
					SaveFont((Font) v, xmlNode, name);
				}
				else if(mType == typeof(Version))
				{
					string vs = ((Version)v).ToString();
					xmlNode.AddElement(name, vs);
				}
				else
				{
					Type et = Reflection2.GetIEnumerableT(mType);
					// Dispatch uses the declared member type. Class and enumerable members try a
					// SaveXml hook, then nested serialization, then "item" children, and fall
					// through to text conversion if none applies.
					if (mType.IsClass || et != null)
					{
						if (InvokeSaveXmlMethod(v, xmlNode, name))
							continue;

						if (SerializablePropertyAttribute.IsSerializable(mType))
						{
							XElement xe2 = new XElement(name);
							xmlNode.Add(xe2);
							xe2.SaveProperties(v);
							continue;
						}

						if(et != null)
						{
							// The single generic argument of the IEnumerable<T> interface is the
							// declared item type, and it decides how each item is written.
							var itemType = et.GetGenericArguments()[0];

							XElement xe2 = new XElement(name);
							xmlNode.Add(xe2);

							var l = v as IEnumerable;
							foreach(var item in l)
							{
								// A null item becomes an empty <item/>. Because the loader turns
								// any blank item into null, an empty string item also loads back
								// as null.
								if (item == null)
								{
									xe2.Add(new XElement("item"));
								}
								else if (itemType.IsClass && itemType != typeof(string))
								{
									// A class item uses its own SaveXml under the name "item" if
									// it has one; otherwise it is written as a nested element
									// through recursion.
									if (!InvokeSaveXmlMethod(item, xe2, "item"))
									{
										XElement xe3 = new XElement("item");
										xe2.Add(xe3);
										xe3.SaveProperties(item);
									}
								}
								else
								{
									// Strings and value-type items are written as element text by
									// Conversion.ToString.
									var s = Conversion.ToString(item);
									xe2.Add(new XElement("item", s));
								}
							}
							continue;
						}
					}

					// TypeConverter check
					var saved = false;
					string text = null;
					// A field with no matching underscore property gets no TypeConverter lookup
					// and goes straight to ContextProxy.ValueToString.
					var pi = spi != null ? spi : (mi.MemberType == MemberTypes.Property ? (PropertyInfo)mi : null);
					if (pi != null)
					{
						var tca = Reflection2.GetCustomAttribute<TypeConverterAttribute>(pi);
						if (tca != null)
						{
							// The converter is used only if it can convert from string, so the
							// loader can parse the same text back.
							var t = NullableType.FindType(tca.ConverterTypeName);
							if (t != null)
							{
								var tc = Activator.CreateInstance(t) as TypeConverter;
								if (tc != null && tc.CanConvertFrom(typeof(string)))
								{
									var p = TypeDescriptor.GetProperties(type)[name];
									text = tc.ConvertToString(new ContextProxy(p), Conversion.InvariantCulture, v);
									saved = true;
								}
							}
						}
					}

					if(!saved)
					{
						// Find ignores case and may return null when name matches no property, for
						// example a plain field.
						var p = TypeDescriptor.GetProperties(type).Find(name, true);
						text = ContextProxy.ValueToString(v, p);
					}

					// Empty text writes no element, so on loading the member gets its default
					// value.
					if (!string.IsNullOrEmpty(text))
					{
						XElement xe3 = new XElement(name, text);
						xmlNode.Add(xe3);
					}
				}
			}
		}

		/// <summary>
		/// FlattenHierarchy lets a public static LoadXml declared on a base type be found when
		/// binding statically.
		/// </summary>
		static MethodInfo GetLoadXmlMethod(Type type, bool staticBinding)
		{
			return type.GetMethod("LoadXml", (staticBinding ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.Public | BindingFlags.FlattenHierarchy, null, new[] { typeof(XElement), typeof(string) }, null);
		}

		/// <summary>
		/// A method or constructor qualifies only when exactly one parameter lacks a default and
		/// the first parameter accepts value; the others receive Type.Missing so their defaults
		/// apply. For example, Create(IEnumerable&lt;int&gt; items, bool sort = false) is called as
		/// [list, Missing].
		/// </summary>
		static object InvokeCreator(MethodBase creator, object value)
		{
			var parameters = creator.GetParameters();
			var count = parameters.Count(p => !p.HasDefaultValue);
			if (count == 1 && parameters[0].ParameterType.IsAssignableFrom(value.GetType()))
			{
				var args = new object[parameters.Length];
				args[0] = value;
				for (var i = 1; i < parameters.Length; i++)
					args[i] = Type.Missing;

				var c = creator as ConstructorInfo;
				return c != null ? c.Invoke(args) : creator.Invoke(null, args);
			}

			return null;
		}

		/// <summary>
		/// The first creator to return non-null wins; a creator that does not qualify, or that
		/// returns null, is skipped.
		/// </summary>
		static object InvokeCreator(IEnumerable<MethodBase> creators, object value)
		{
			foreach (var c in creators)
			{
				var r = InvokeCreator(c, value);
				if (r != null)
					return r;
			}

			return null;
		}

		/// <summary>
		/// Fills target in place and returns the same instance. Members whose element is missing
		/// are usually reset to their defaults, except Version members and members handled by
		/// LoadXml hooks.
		/// </summary>
		public static object LoadProperties(this XElement xmlNode, object target)
		{
			var type = target.GetType();
			foreach (MemberInfo mi in Reflection2.GetSerializablePropertiesAndFields(type))
			{
				object v = null;
				var mType = mi is PropertyInfo ? (mi as PropertyInfo).PropertyType : (mi as FieldInfo).FieldType;

				var pName = Reflection2.GetCustomAttribute<SerializablePropertyAttribute>(mi).ProxyName;
				var name = pName != null ? pName : mi.Name;
				MemberInfo spi = null;
				if (name.StartsWith("_"))
				{
					name = name.Substring(1);
					if (mi.MemberType == MemberTypes.Field)
					{
						spi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					}
				}

				if (mType == typeof(Font))
				{
					var f = LoadFont(xmlNode, name);
					Reflection2.SetValue(mi, target, f);
					continue;
				}
				else if (mType == typeof(Version))
				{
					// Because the text fallback sits inside the final else, a missing Version
					// element leaves the member's current value unchanged; malformed text such as
					// "1" makes the Version constructor throw.
					var s = GetChildText(xmlNode, name);
					if (s != null)
					{
						var version = new Version(s);
						Reflection2.SetValue(mi, target, version);
						continue;
					}
				}
				else
				{
					var et = Reflection2.GetIEnumerableT(mType);
					if (mType.IsClass || et != null)
					{
						// A static LoadXml factory takes priority. Next comes an instance LoadXml
						// on the current value, or on a newly built value when the current one is
						// null; a type with no parameterless constructor is skipped in that case.
						if (InvokeLoadXmlMethod(mType, null, xmlNode, name, out v))
						{
							Reflection2.SetValue(mi, target, v);
							continue;
						}

						// The instance LoadXml is called even when no element named name exists,
						// so the hook has to handle that case itself.
						var lxm = GetLoadXmlMethod(mType, false);
						if (lxm != null)
						{
							v = Reflection2.GetValue(mi, target);
							if (v == null)
							{
								var ci = mType.GetConstructor(Type.EmptyTypes);
								if (ci == null)
									continue;
								v = ci.Invoke(null);
							}
							object[] args = { xmlNode, name };
							lxm.Invoke(v, args);
							Reflection2.SetValue(mi, target, v);
							continue;
						}

						if (SerializablePropertyAttribute.IsSerializable(mType))
						{
							// The existing nested instance is reused, so any of its members absent
							// from the XML keep their current values.
							var xe2 = xmlNode.Element(name);
							if (xe2 == null)
								continue;

							v = Reflection2.GetValue(mi, target);
							if (v == null)
							{
								var ci = mType.GetConstructor(Type.EmptyTypes);
								if (ci == null)
									continue;
								v = ci.Invoke(null);
							}
							xe2.LoadProperties(v);
							Reflection2.SetValue(mi, target, v);
							continue;
						}

						if (et != null)
						{
							var xe2 = xmlNode.Element(name);
							if (xe2 == null)
								continue;

							var xel = xe2.Elements("item");
							// With no item children, for example an empty list saved as <Tags/>,
							// control falls through to the text branch, where "" sets the member
							// to its default instead of an empty collection.
							if (xel.Any())
							{
								var itemType = et.GetGenericArguments()[0];

								// The list is typed dynamic so that Add and ToArray bind at
								// runtime to the real List<T>.
								dynamic items = typeof(List<>).MakeGenericType(itemType).GetConstructor(Type.EmptyTypes).Invoke(null);
								foreach(var item in xel)
								{
									if(string.IsNullOrWhiteSpace(item.Value))
									{
										items.Add(null);
									}
									else if(itemType.IsClass && itemType != typeof(string))
									{
										dynamic item2;
										// The factory receives a null name and must read the item
										// element directly. Otherwise the item is built with a
										// parameterless constructor, or with one taking the
										// containing object's type (passed target). It is then
										// filled by its instance LoadXml or by recursive
										// LoadProperties.
										if (!InvokeLoadXmlMethod(itemType, null, item, null, out item2))
										{
											var ci = itemType.GetConstructor(Type.EmptyTypes);
											if (ci == null)
											{
												ci = itemType.GetConstructor(new[] {type});
												if (ci == null)
													throw new Exception("constructor not found for item to be loaded");

												item2 = ci.Invoke(new[] {target});
											}
											else
											{
												item2 = ci.Invoke(null);
											}

											object loaded;
											if (!InvokeLoadXmlMethod(itemType, item2, item, null, out loaded))
											{
												item.LoadProperties((object)item2);
											}
										}

										items.Add(item2);
									}
									else
									{
										// Non-class items are parsed by the TypeDescriptor
										// converter for the item type, using the invariant
										// culture.
										var value = item.Value;
										var o = TypeDescriptor.GetConverter(itemType).ConvertFromString(null, Conversion.InvariantCulture, value);
										items.Add((dynamic)o);
									}
								}

								// Arrays take ToArray, and a member declared as IEnumerable<T>
								// takes the list itself. Other types are rebuilt through a static
								// Create method or a constructor. For example, a List<string>
								// member matches new List<string>(IEnumerable<string>); if nothing
								// fits, control falls through to the text branch.
								if (mType.IsArray)
								{
									Reflection2.SetValue(mi, target, items.ToArray());
									continue;
								}
								else if(mType == et)
								{
									Reflection2.SetValue(mi, target, items);
									continue;
								}
								else
								{
									IEnumerable<MethodBase> cis = mType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(m => m.Name == "Create");
									var o2 = InvokeCreator(cis, items);
									if(o2 != null)
									{
										Reflection2.SetValue(mi, target, o2);
										continue;
									}

									cis = mType.GetConstructors();
									o2 = InvokeCreator(cis, items);
									if (o2 != null)
									{
										Reflection2.SetValue(mi, target, o2);
										continue;
									}

								}
							}
						}
					}

					// TypeConverter check
					string text = GetChildText(xmlNode, name);
					// Missing or empty text gives the declared default of the member, or of its
					// underscore property, which is what SaveProperties leaves out.
					if(string.IsNullOrEmpty(text))
					{
						v = Reflection2.GetDefaultValue(spi != null ? spi : mi);
					}
					else
					{
						var saved = false;
						var pi = spi != null ? spi : (mi.MemberType == MemberTypes.Property ? (PropertyInfo)mi : null);
						if (pi != null)
						{
							var tca = Reflection2.GetCustomAttribute<TypeConverterAttribute>(pi);
							if (tca != null)
							{
								var t = NullableType.FindType(tca.ConverterTypeName);
								if (t != null)
								{
									var tc = Activator.CreateInstance(t) as TypeConverter;
									if (tc != null && tc.CanConvertFrom(typeof(string)))
									{
										var p = TypeDescriptor.GetProperties(type)[name];
										v = tc.ConvertFromString(new ContextProxy(p), Conversion.InvariantCulture, text);
										saved = true;
									}
								}
							}
						}

						if(!saved)
						{
							var p = TypeDescriptor.GetProperties(type).Find(name, true);
							try
							{
								v = ContextProxy.ValueFromString(text, p, mType);
							}
							catch(Exception)
							{
								// For primitive members, text such as "12 px" is retried as "12";
								// if the retry fails it throws, and any other failure leaves v as
								// null.
								if (mType.IsPrimitive && mType != typeof(string) && text.IndexOf(' ') != -1)
								{
									text = text.Split(' ')[0];
									v = ContextProxy.ValueFromString(text, p, mType);
								}
								else
								{
									v = null;
								}
							}
						}
					}

					Reflection2.SetValue(mi, target, v);
				}
			}
			return target;
		}
	}
}
