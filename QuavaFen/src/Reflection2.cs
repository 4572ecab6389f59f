/*
 * Wraps .NET reflection for the rest of the library. It reads attributes, reaches fields,
 * properties and methods anywhere in an object's class chain, and lists the marked members a
 * serializer walks with GetValue, SetValue and GetDefaultValue. Every member lookup goes through
 * Hierarchy, one class level at a time with DeclaredOnly, so private members of base classes are
 * found too. Conversion gives invariant text for a value, and NullableType lets converters treat
 * int? like int and find types by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QuavaFen
{
	/// <summary>
	/// Reflection helpers: attributes, private members and the members that Xml3 serializes.
	/// </summary>
	public static class Reflection2
	{
		/// <summary>
		/// Every instance member regardless of access. Callers add DeclaredOnly to search one class
		/// level at a time.
		/// </summary>
		const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Inherited attributes count. A null member or no match gives null, and with several
		/// matches the first one returned wins.
		/// </summary>
		public static T GetCustomAttribute<T>(MemberInfo member) where T : Attribute
		{
			return member?.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault();
		}

		public static string GetDisplayName(MemberInfo member)
		{
			return GetCustomAttribute<DisplayNameAttribute>(member)?.DisplayName;
		}

		/// <summary>
		/// Yields the type itself, then each base class up to object. A null type yields nothing.
		/// </summary>
		static IEnumerable<Type> Hierarchy(Type type)
		{
			for (; type != null; type = type.BaseType)
				yield return type;
		}

		/// <summary>
		/// The most-derived class is searched first, so a field declared in a derived class hides a
		/// base field of the same name. A null object or a missing field gives null.
		/// </summary>
		public static object GetField(object obj, string name)
		{
			var fi = obj == null ? null : Hierarchy(obj.GetType()).Select(t => t.GetField(name, AllInstance | BindingFlags.DeclaredOnly)).FirstOrDefault(f => f != null);
			return fi?.GetValue(obj);
		}

		public static object GetProperty(object obj, string name)
		{
			var pi = obj == null ? null : Hierarchy(obj.GetType()).Select(t => t.GetProperty(name, AllInstance | BindingFlags.DeclaredOnly)).FirstOrDefault(p => p != null);
			return pi?.GetValue(obj);
		}

		/// <summary>
		/// Matches by name and argument count only, not by argument types, and takes the first fit
		/// from the most-derived class. Returns null when nothing matches or the method is void.
		/// </summary>
		public static object Method(object obj, string name, params object[] args)
		{
			var mi = obj == null ? null : Hierarchy(obj.GetType()).SelectMany(t => t.GetMethods(AllInstance | BindingFlags.DeclaredOnly))
				.FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
			return mi?.Invoke(obj, args);
		}

		/// <summary>Instance fields and properties, public or not, marked [SerializableProperty]; base class members first.</summary>
		public static IEnumerable<MemberInfo> GetSerializablePropertiesAndFields(Type type)
		{
			// Reverse materializes the chain so base-class members come first: for class B : A,
			// the marked members of A precede those of B.
			return Hierarchy(type).Reverse()
				.SelectMany(t => t.GetMembers(AllInstance | BindingFlags.DeclaredOnly))
				.Where(m => (m is FieldInfo || m is PropertyInfo) && m.IsDefined(typeof(SerializablePropertyAttribute), true));
		}

		/// <summary>
		/// Anything that is not a PropertyInfo is cast to FieldInfo, so a method or event here
		/// fails the cast.
		/// </summary>
		public static object GetValue(this MemberInfo member, object target)
		{
			return member is PropertyInfo pi ? pi.GetValue(target) : ((FieldInfo)member).GetValue(target);
		}

		public static void SetValue(this MemberInfo member, object target, object value)
		{
			if (member is PropertyInfo pi)
				pi.SetValue(target, value);
			else
				((FieldInfo)member).SetValue(target, value);
		}

		/// <summary>
		/// A [DefaultValue] wins. Otherwise value types give their zero value (int gives 0, bool
		/// gives false) and reference types give null.
		/// </summary>
		public static object GetDefaultValue(MemberInfo member)
		{
			var dva = GetCustomAttribute<DefaultValueAttribute>(member);
			if (dva != null)
				return dva.Value;
			var type = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}

		/// <summary>The IEnumerable&lt;T&gt; interface of a type (not of a string), or null.</summary>
		public static Type GetIEnumerableT(Type type)
		{
			// string is IEnumerable<char>, and it is excluded so that it is not treated as a
			// collection.
			if (type == typeof(string))
				return null;
			// GetInterfaces does not list the type itself, so a bare IEnumerable<T> is caught
			// here.
			if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				return type;
			// A type that implements several IEnumerable<> interfaces gets whichever one
			// GetInterfaces lists first.
			return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
		}
	}

	public static class Conversion
	{
		public static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

		/// <summary>Invariant text of a value, through its type converter where that converts both ways.</summary>
		public static string ToString(object value)
		{
			if (value == null)
				return null;
			// The converter must work both ways so the text can be read back. Otherwise
			// Convert.ToString formats the value with the invariant culture.
			var tc = TypeDescriptor.GetConverter(value);
			if (tc.CanConvertTo(typeof(string)) && tc.CanConvertFrom(typeof(string)))
				return tc.ConvertToInvariantString(value);
			return Convert.ToString(value, InvariantCulture);
		}
	}

	/// <summary>A type seen through Nullable&lt;T&gt;: BaseType is the underlying type.</summary>
	public class NullableType
	{
		public Type Type { get; }
		public Type BaseType { get; }

		public NullableType(Type type)
		{
			Type = type;
			// For int?, Type is int? and BaseType is int. For int, both are int. A null type
			// leaves both null.
			BaseType = type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
		}

		/// <summary>
		/// True only for Nullable&lt;T&gt;. Reference types count as not nullable.
		/// </summary>
		public bool IsNullable => BaseType != Type;
		public bool IsEnum => BaseType.IsEnum;
		public bool IsNumeric
		{
			get
			{
				// GetTypeCode reports an enum by its underlying integer code, which is why enums
				// are excluded below.
				switch (System.Type.GetTypeCode(BaseType))
				{
					case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
					case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double:
					case TypeCode.Decimal:
						return !BaseType.IsEnum;
				}
				return false;
			}
		}

		public static implicit operator NullableType(Type type) => new NullableType(type);
		public static implicit operator Type(NullableType type) => type?.Type;
		public static bool operator ==(NullableType a, Type b) => a?.Type == b;
		public static bool operator !=(NullableType a, Type b) => a?.Type != b;
		public override bool Equals(object obj) => obj is NullableType n ? n.Type == Type : obj as Type == Type;
		public override int GetHashCode() => Type?.GetHashCode() ?? 0;
		public override string ToString() => Type?.ToString();

		/// <summary>
		/// Find a type by full name (nested types with '+') or assembly-qualified name in the loaded assemblies; null if none.
		/// </summary>
		public static Type FindType(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				return null;
			Type type = null;
			// Load errors are swallowed so the search can continue.
			try { type = System.Type.GetType(name, false); } catch (Exception) { }
			if (type != null)
				return type;
			// An assembly part without generic brackets is cut off, so "Ns.Foo, Lib" becomes
			// "Ns.Foo". Assembly.GetType takes a bare type name.
			if (name.IndexOf('[') < 0 && name.IndexOf(',') > 0)
				name = name.Substring(0, name.IndexOf(',')).Trim();
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				try { type = asm.GetType(name, false); } catch (Exception) { }
				if (type != null)
					return type;
			}
			return null;
		}
	}
}
