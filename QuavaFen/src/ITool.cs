using System.Windows.Forms;

namespace QuavaFen
{
    // A tool driven by its host's mouse and key events (see ToolBase).
    // The host calls Start before any On*; a true OnMouseDown captures the mouse:
    // the moves and the release go to the same tool, then Stop.

    public interface ITool
    {
        object Token { get; set; }
        object Arg { get; set; }
        string Name(object token);
        Cursor Cursor { get; }

        /// <summary>
        /// The host calls Start before any other call, then Stop once the tool is done.
        /// </summary>
        void Start(IToolHost host);
        void Stop();
        bool OnMouseDown(MouseEventArgs e);
        /// <summary>
        /// Capture is true while this tool holds the mouse after returning true from OnMouseDown.
        /// </summary>
        bool OnMouseMove(bool Capture, MouseEventArgs e);
        void OnMouseUp(bool Capture, MouseEventArgs e);
        bool OnKeyDown(KeyEventArgs e);
        bool OnKeyUp(KeyEventArgs e);
        bool OnMouseWheel(MouseEventArgs e);
        void OnMouseDoubleClick(MouseEventArgs e);
    }

    // The control that runs tools
    public interface IToolHost
    {
        Cursor Cursor { get; set; }
    }
}
