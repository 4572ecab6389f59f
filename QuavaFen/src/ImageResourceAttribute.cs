/*
 * Attaches an image resource name to a member and loads that image. Loading goes through
 * ImageHelper, using the member's declaring type or a given type. Both static lookups return null
 * when the member has no such attribute.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.All)]
    public class ImageResourceAttribute : Attribute
    {
        public string ImageResource { get; protected set; }

        public ImageResourceAttribute(string imageResource)
        {
            ImageResource = imageResource;
        }

        public static string ImageResourceOfMember(MemberInfo member)
        {
            var it = Reflection2.GetCustomAttribute<ImageResourceAttribute>(member);
            if (it == null)
                return null;
            return it.ImageResource;
        }

        public static Image ImageOfMember(MemberInfo member)
        {
            var it = Reflection2.GetCustomAttribute<ImageResourceAttribute>(member);
            if (it == null)
                return null;
            // The image is found relative to the type that declares the member, not the type the
            // member was reached through.
            return ImageHelper.LoadImageResource(member.DeclaringType, it.ImageResource);
        }

        /// <summary>
        /// The caller picks the type the resource name is resolved against.
        /// </summary>
        public Image LoadImageResource(Type type)
        {
            return ImageHelper.LoadImageResource(type, ImageResource);
        }
    }
}
