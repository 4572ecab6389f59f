using System;

namespace QuavaFen {
  /// <summary>
  /// Specifies the filter string used by a <see cref="UIFilenameEditor"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public class FileDialogFilterAttribute : Attribute {
    private string _filter;

    /// <summary>
    /// Gets the filter string used to create the Filter
    /// property on the UI type editor's open file dialog type editor.
    /// </summary>
    /// <value>The filter string.</value>
    public string Filter {
      // Applied only when the property carries this attribute. Otherwise the dialog shows no
      // filter list.
      get { return _filter; }
    }

    /// <summary>
    /// Creates a filter specification for a <see cref="UIFilenameEditor"/>.
    /// 
    /// For example:
    /// 
    /// <para>[</para>
    /// <para>    FileDialogFilter("HTML Documents (*.htm;*.html)|*.htm;*.html" +</para>
    /// <para>                     "|GIF Images (*.gif)|*.gif" +</para>
    /// <para>                     "|JPEG Images (*.jpg;*.jpeg)|*.jpg;*.jpeg" +</para>
    /// <para>                     "|Text Files (*.txt)|*.txt|All Files|*.*")</para>
    /// <para>]</para>
    /// <para>public string RegisterResource {</para>
    /// <para>    get { return this.registerResource; }</para>
    /// <para>    set { this.registerResource = value; }</para>
    /// <para>}</para>
    /// 
    /// This filter specification gives the user alternative file filters when next the dialog is shown.
    /// </summary>
    /// <seealso cref="FileDialogFilterAttribute">
    /// FileDialogFilterAttribute
    /// </seealso>
    public FileDialogFilterAttribute(string filter) {
      // The string goes unchanged to FileDialog.Filter. Windows Forms throws ArgumentException
      // unless it is made of description|pattern pairs, as in the example above.
      this._filter = filter;
    }
  }
}
