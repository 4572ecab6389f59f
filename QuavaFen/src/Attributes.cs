using System;
using System.Linq;
using System.Reflection;

namespace QuavaFen {
    /// <summary> display format of a number property: decimal places, or a format string such as "0.####" </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class FormattingAttribute : Attribute {
        public int Places { get; }

        public FormattingAttribute(int places) {
            Places = places;
        }

        public FormattingAttribute(string format) {
            // Counts every character after the first dot, so "0.####" gives 4 places and "0" gives
            // 0.
            var dot = format.IndexOf('.');
            Places = dot < 0 ? 0 : format.Length - dot - 1;
        }
    }

    /// <summary> marks a property or field that Xml3 saves and loads; ProxyName names its element </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SerializablePropertyAttribute : Attribute {
        public string ProxyName { get; }

        public SerializablePropertyAttribute() {
        }

        public SerializablePropertyAttribute(string proxyName) {
            ProxyName = proxyName;
        }

        /// <summary> whether the type has members marked [SerializableProperty] </summary>
        public static bool IsSerializable(Type type) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Walks each base type with DeclaredOnly, because GetMembers on a derived type does
            // not return private members declared in its bases. The walk stops before object.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) {
                if (t.GetMembers(flags | BindingFlags.DeclaredOnly).Any(m => m.IsDefined(typeof(SerializablePropertyAttribute), false)))
                    return true;
            }
            return false;
        }
    }
}
