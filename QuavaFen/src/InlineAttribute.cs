/*
 * A marker attribute with no data. Only its presence is tested.
 */
using System;

namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.All)]
    public class InlineAttribute : Attribute
    {
        public InlineAttribute() { }
    }
}
