using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;

namespace QuavaFen
{
    public class UIFilenameEditor : UITypeEditor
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

            var attr = (SaveFileAttribute)context.PropertyDescriptor.Attributes[typeof(SaveFileAttribute)];
            var filterAtt = (FileDialogFilterAttribute)context.PropertyDescriptor.Attributes[typeof(FileDialogFilterAttribute)];

            string filename = DisplayFileDialog(attr, filterAtt, context.PropertyDescriptor.DisplayName, (string)value);
            if (filename != null)
                value = filename;
            return value;
        }

        public static string DisplayFileDialog(SaveFileAttribute attr, FileDialogFilterAttribute filterAtt, string title, string value)
        {
            FileDialog openFileDialog;

            if (attr == null)
                openFileDialog = new OpenFileDialog();
            else
                openFileDialog = new SaveFileDialog { OverwritePrompt = attr.OverwritePrompt };
            openFileDialog.Title = "Select " + title;
            openFileDialog.FileName = (string)value;

            if (filterAtt != null)
                openFileDialog.Filter = filterAtt.Filter;

            using (openFileDialog)
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                    return openFileDialog.FileName;
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class SaveFileAttribute : Attribute
    {
        public bool OverwritePrompt { get; protected set; }

        public SaveFileAttribute(bool overwriteprompt = true)
        {
            OverwritePrompt = overwriteprompt;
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

            var openFileDialog = new FolderBrowserDialog();
            openFileDialog.SelectedPath = (string)value;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
                value = openFileDialog.SelectedPath;
            openFileDialog.Dispose();
            return value;
        }
    }
}
