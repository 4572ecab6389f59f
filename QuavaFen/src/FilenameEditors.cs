/*
 * Property-grid editors that open a modal file or folder dialog. The file editor reads two
 * attributes from the edited property. SaveFileAttribute picks a save dialog instead of an open
 * dialog and sets its overwrite prompt, and FileDialogFilterAttribute supplies the filter. A
 * cancelled dialog leaves the value unchanged.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;

namespace QuavaFen
{
    public class UIFilenameEditor : UITypeEditor
    {
        /// <summary>
        /// The grid shows the "..." button only when there is an object being edited. Without a
        /// context or instance there is no editor.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            if (context != null && context.Instance != null)
                return UITypeEditorEditStyle.Modal;
            return UITypeEditorEditStyle.None;
        }

        [RefreshProperties(RefreshProperties.All)]
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Without a context, service provider or instance, this falls back to the base editor,
            // which opens no dialog.
            if (context == null || provider == null || context.Instance == null)
                return base.EditValue(provider, value);

            var attr = (SaveFileAttribute)context.PropertyDescriptor.Attributes[typeof(SaveFileAttribute)];
            var filterAtt = (FileDialogFilterAttribute)context.PropertyDescriptor.Attributes[typeof(FileDialogFilterAttribute)];

            // The property's display name becomes the dialog title, so a property shown as
            // "Output" gives the title "Select Output".
            string filename = DisplayFileDialog(attr, filterAtt, context.PropertyDescriptor.DisplayName, (string)value);
            // DisplayFileDialog returns null on cancel, so the old value is kept rather than
            // cleared.
            if (filename != null)
                value = filename;
            return value;
        }

        /// <summary>
        /// Shared by EditValue, and it can be called directly. Pass a null attr to get an open
        /// dialog, or a SaveFileAttribute to get a save dialog.
        /// </summary>
        public static string DisplayFileDialog(SaveFileAttribute attr, FileDialogFilterAttribute filterAtt, string title, string value)
        {
            FileDialog fileDialog;

            if (attr == null)
                fileDialog = new OpenFileDialog();
            else
                fileDialog = new SaveFileDialog { OverwritePrompt = attr.OverwritePrompt };
            fileDialog.Title = "Select " + title;
            fileDialog.FileName = value;

            if (filterAtt != null)
                fileDialog.Filter = filterAtt.Filter;

            // The using block disposes the dialog on both the OK and the cancel paths.
            using (fileDialog)
                if (fileDialog.ShowDialog() == DialogResult.OK)
                    return fileDialog.FileName;
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class SaveFileAttribute : Attribute
    {
        public bool OverwritePrompt { get; protected set; }

        /// <summary>
        /// The overwrite prompt is on unless it is turned off here, so a bare [SaveFile] asks
        /// before replacing an existing file.
        /// </summary>
        public SaveFileAttribute(bool overwritePrompt = true)
        {
            OverwritePrompt = overwritePrompt;
        }
    }

    public class UIPathnameEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            if (context != null && context.Instance != null)
                return UITypeEditorEditStyle.Modal;
            return UITypeEditorEditStyle.None;
        }

        [RefreshProperties(RefreshProperties.All)]
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context == null || provider == null || context.Instance == null)
                return base.EditValue(provider, value);

            var folderDialog = new FolderBrowserDialog();
            // The cast requires the property to hold a string. A null value just leaves the
            // starting folder unset.
            folderDialog.SelectedPath = (string)value;

            if (folderDialog.ShowDialog() == DialogResult.OK)
                value = folderDialog.SelectedPath;
            folderDialog.Dispose();
            return value;
        }
    }
}
