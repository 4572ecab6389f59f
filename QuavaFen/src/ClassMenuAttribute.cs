/*
 * A method-level attribute that carries the menu settings for a menu item: its shortcut keys, the
 * names of properties for enablement and for the item, and how the item's image, text and
 * alignment are shown. The constructor sets every value, and reading code takes them from the
 * properties.
 */
using System;
using System.Windows.Forms;

namespace QuavaFen
{
    [AttributeUsage(AttributeTargets.All)]
    public class ClassMenuAttribute : Attribute
    {
        /// <summary>
        /// Holds an empty string when the constructor is not given one, not null.
        /// </summary>
        public string EnableProperty { get; protected set; }
        public string MenuItemProperty { get; protected set; }
        public Keys Shortcut { get; protected set; }
        public ToolStripItemDisplayStyle DisplayStyle { get; protected set; } = ToolStripItemDisplayStyle.ImageAndText;
        public TextImageRelation TextImageRelation { get; protected set; } = TextImageRelation.ImageBeforeText;
        public ToolStripItemAlignment Alignment { get; protected set; }

        /// <summary>
        /// MethodInfo属性に指定できる
        /// </summary>
        public ClassMenuAttribute(Keys shortcut = Keys.None, string enableProperty = "", string menuItemProperty = "",
            ToolStripItemDisplayStyle displayStyle = ToolStripItemDisplayStyle.ImageAndText,
            TextImageRelation textImageRelation = TextImageRelation.Overlay,
            ToolStripItemAlignment alignment = ToolStripItemAlignment.Left)
        {
            // The constructor assigns all six properties each time, so its parameter defaults
            // decide the final values, not the property initializers. For example, leaving out
            // textImageRelation gives Overlay, not ImageBeforeText.
            EnableProperty = enableProperty;
            MenuItemProperty = menuItemProperty;
            Shortcut = shortcut;
            DisplayStyle = displayStyle;
            TextImageRelation = textImageRelation;
            Alignment = alignment;
        }
    }
}
