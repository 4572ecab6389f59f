/*
 * Attaches a qualifier string to any member. The static lookup returns the string, or null when
 * the member has no attribute.
 */
using System;
using System.Reflection;

namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.All)]
    public class QualifierAttribute : Attribute
    {
        public string Qualifier { get; protected set; }

        public QualifierAttribute(string qualifier)
        {
            Qualifier = qualifier;
        }

        public static string QualifierOfMember(MemberInfo member)
        {
            var it = Reflection2.GetCustomAttribute<QualifierAttribute>(member);
            if (it == null)
                return null;
            return it.Qualifier;
        }
    }
}
