using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen
{
    /// <summary>
    /// A control that hands its mouse, wheel and keys to the tools of its active ToolSet:
    /// a tool whose OnMouseDown returns true gets the moves and the release; the wheel goes to the
    /// set's no-button tool, keys to its left-button tool; an unused ToolSet.Key press switches sets.
    /// </summary>
    public class ToolHostControl : Control, IToolHost
    {
        ToolSet _ToolSet;
        protected ITool activeTool;       // the tool that captured the mouse

        public event EventHandler ToolSetChanged;

        // The sets that a ToolSet.Key press switches to
        public List<ToolSet> ToolSets { get; } = new List<ToolSet>();

        public ToolSet ToolSet
        {
            get { return _ToolSet; }
            set
            {
                // Setting the same set resets no cursor and raises no event.
                if (_ToolSet == value) return;
                _ToolSet = value;
                Cursor = _ToolSet?.Find(MouseButtons.Left, Keys.None)?.Cursor ?? Cursors.Default;
                ToolSetChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual Keys ModifierState => ModifierKeys;

        // after each event a tool took
        protected virtual void ToolUsed() { }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                // Arrows count as input keys so they reach OnKeyDown instead of moving focus.
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
            }
            return base.IsInputKey(keyData);
        }

        // a letter is a tool-set key here, no menu mnemonic (Mono's menu strip takes one without Alt)
        protected override bool IsInputChar(char charCode) => char.IsLetter(charCode) || base.IsInputChar(charCode);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so keys pressed after a click come here.
            Focus();
            // While a tool holds the mouse, other button presses are ignored.
            if (activeTool != null || _ToolSet == null) return;
            var tool = _ToolSet.Find(e.Button, ModifierState);
            if (tool == null) return;
            // The tool is started before its OnMouseDown, and if it declines the press it is
            // stopped at once.
            tool.Start(this);
            if (tool.OnMouseDown(e))
                activeTool = tool;
            else
                tool.Stop();
            ToolUsed();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (activeTool != null)
            {
                activeTool.OnMouseMove(true, e);
                ToolUsed();
            }
            else if (_ToolSet != null)
                Cursor = _ToolSet.Find(MouseButtons.Left, ModifierState)?.Cursor ?? Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (activeTool == null) return;
            // Cleared before the tool's calls, so the capture is released even if OnMouseUp or
            // Stop throws.
            var tool = activeTool;
            activeTool = null;
            tool.OnMouseUp(true, e);
            tool.Stop();
            ToolUsed();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            var tool = _ToolSet?.Find(MouseButtons.None, ModifierState);
            // The holding tool is skipped, since Start and Stop would cut into its drag.
            if (tool == null || tool == activeTool) return;
            tool.Start(this);
            tool.OnMouseWheel(e);
            tool.Stop();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_ToolSet == null || e.Handled) return;
            // A captured tool gets the key first. Otherwise it goes to the left-button tool for
            // the key's own modifiers.
            var tool = activeTool ?? _ToolSet.Find(MouseButtons.Left, e.Modifiers);
            if (tool != null)
            {
                // Only a tool not already running is started and stopped around the key.
                if (tool != activeTool) tool.Start(this);
                e.Handled = tool.OnKeyDown(e);
                if (tool != activeTool) tool.Stop();
            }
            // Switches sets only for a plain key that no tool took, while nothing holds the mouse.
            if (!e.Handled && activeTool == null && e.Modifiers == Keys.None)
            {
                var ts = ToolSets.FirstOrDefault(t => t.Key == e.KeyCode);
                if (ts != null)
                {
                    ToolSet = ts;
                    e.Handled = true;
                }
            }
            ToolUsed();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Key release reaches only a captured tool.
            if (activeTool != null) e.Handled = activeTool.OnKeyUp(e);
        }
    }
}
