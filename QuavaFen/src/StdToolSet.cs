/*
 * Builds the four standard tool sets on first access and caches each one in a static field, so
 * every later read returns the same ToolSet instance. Each set lists ToolMap entries that pair a
 * tool singleton with a mouse button and modifier keys. Every entry then passes the same two masks
 * (all three buttons, Shift plus Control), an optional token and a HandleConstraint. ToolSelect
 * later reads the ToolSelectOps token through its Token to choose plain or toggle selection. Each
 * set also gets a keyboard Key: S, M, P or Z.
 */
using System.Windows.Forms;
 
namespace QuavaFen
{
    // Standard tools and toolsets

    public static class StdToolSet
    {
        /// <summary>
        /// Backing fields for the lazily built sets; each stays null until its property is first
        /// read.
        /// </summary>
        private static ToolSet _Select;
        private static ToolSet _Marquee;
        private static ToolSet _Pan;
        private static ToolSet _Zoom;

        public static ToolSet Select
        {
            get
            {
                if (_Select == null)
                {
                    // The left button picks the select tool, and the modifiers pick the handle
                    // behaviour: none gives Constrained, Shift gives Unconstrained, Shift+Control
                    // gives Disconnect, and Control gives the SelectToggle operation with no
                    // constraint. The right button pans, Shift+Right zooms, and the
                    // MouseButtons.None entry maps the wheel zoom tool.
                    _Select = new ToolSet(
                        ToolMap.Create(ToolSelect.Tool, MouseButtons.Left, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control,
                           ToolSelectOps.Select,HandleConstraint.Constrained),
                        ToolMap.Create(ToolSelect.Tool, MouseButtons.Left, Keys.Shift,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control,
                           ToolSelectOps.Select,HandleConstraint.Unconstrained),
                        ToolMap.Create(ToolSelect.Tool, MouseButtons.Left, Keys.Shift | Keys.Control,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control,
                           ToolSelectOps.Select,HandleConstraint.Disconnect),
                        ToolMap.Create(ToolSelect.Tool, MouseButtons.Left, Keys.Control,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control,
                           ToolSelectOps.SelectToggle,null),
                        ToolMap.Create(ToolPan.Tool, MouseButtons.Right, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null))
                        { Key = Keys.S };
                }
                // The same instance comes back on every read, so all users of Select share it.
                return _Select;
            }
        }

        public static ToolSet Marquee
        {
            get
            {
                // A left drag runs one of three marquee tools by modifier: none replaces the
                // selection, Shift adds to it, Control removes from it. The right button and the
                // wheel behave as in the Select set.
                if (_Marquee == null)
                    _Marquee = new ToolSet(
                        ToolMap.Create(ToolMarqueeSelect.Tool, MouseButtons.Left, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolMarqueeSelectAdd.Tool, MouseButtons.Left, Keys.Shift,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolMarqueeSelectRemove.Tool, MouseButtons.Left, Keys.Control,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolPan.Tool, MouseButtons.Right, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.Shift,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null))
                        { Key = Keys.M };
                return _Marquee;
            }
        }

        public static ToolSet Pan
        {
            get
            {
                // The left button pans here and the right button zooms with no modifier, whereas
                // the Select and Marquee sets need Shift+Right to zoom.
                if (_Pan == null)
                    _Pan = new ToolSet(
                        ToolMap.Create(ToolPan.Tool, MouseButtons.Left, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolZoom.Tool, MouseButtons.Right, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null))
                    { Key = Keys.P };
                return _Pan;
            }
        }

        public static ToolSet Zoom
        {
            get
            {
                // Swaps the Pan set's buttons, so left zooms and right pans; wheel zoom is kept.
                if (_Zoom == null)
                    _Zoom = new ToolSet(
                        ToolMap.Create(ToolZoom.Tool, MouseButtons.Left, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolPan.Tool, MouseButtons.Right, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null),
                        ToolMap.Create(ToolWheelZoom.Tool, MouseButtons.None, Keys.None,
                           MouseButtons.Left | MouseButtons.Right | MouseButtons.Middle, Keys.Shift | Keys.Control, null, null))
                    { Key = Keys.Z };
                return _Zoom;
            }
        }
    }
}
