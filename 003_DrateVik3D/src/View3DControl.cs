using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using QuavaFen;

namespace DrateVik3D
   {
   /// <summary>
   /// The control that shows a View3D and hosts the tools of its Std3dToolSet sets. Where Direct3D cannot
   /// create its device, it paints through the GDI+ stand-in (stubs/GdiRender3D.cs).
   /// </summary>
   public class View3DControl : Control, IToolHost
      {
      View3D _View;
      ToolSet _ToolSet;
      ITool activeTool;       // the tool that captured the mouse
      bool noDevice;

      public event EventHandler ToolSetChanged;

      public View3DControl()
         {
         SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque
            | ControlStyles.Selectable, true);
         }

      /// <summary>The view, created with the control's handle</summary>
      public View3D View => _View ??= new View3D(new Vector2l(ClientSize.Width, ClientSize.Height), this);

      // The sets that a ToolSet.Key press switches to
      public List<ToolSet> ToolSets { get; } = new List<ToolSet> { Std3dToolSet.Orbit, Std3dToolSet.Lift, Std3dToolSet.Pan };

      public ToolSet ToolSet
         {
         get => _ToolSet ??= Std3dToolSet.Orbit;
         set
            {
            if (_ToolSet == value)
               return;
            _ToolSet = value;
            Cursor = _ToolSet?.Find(MouseButtons.Left, Keys.None)?.Cursor ?? Cursors.Default;
            ToolSetChanged?.Invoke(this, EventArgs.Empty);
            }
         }

      protected override void OnResize(EventArgs e)
         {
         base.OnResize(e);
         if (_View != null)
            _View.Dim = new Vector2l(ClientSize.Width, ClientSize.Height);
         Invalidate();
         }

      protected override void OnPaint(PaintEventArgs e)
         {
         if (!noDevice)
            try
               {
               View.Paint();
               return;
               }
            catch (Exception ex) when (ex is DllNotFoundException || ex is SharpDX.SharpDXException)
               {
               noDevice = true;   // no Direct3D here
               }
         GdiRender3D.Paint(e.Graphics, View);
         }

      #region Tool dispatch

      protected virtual Keys ModifierState => ModifierKeys;

      protected override bool IsInputKey(Keys keyData)
         {
         switch (keyData & Keys.KeyCode)
            {
            case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
            }
         return base.IsInputKey(keyData);
         }

      protected override void OnMouseDown(MouseEventArgs e)
         {
         base.OnMouseDown(e);
         Focus();
         if (activeTool != null)
            return;
         var tool = ToolSet.Find(e.Button, ModifierState);
         if (tool == null)
            return;
         tool.Start(this);
         if (tool.OnMouseDown(e))
            activeTool = tool;
         else
            tool.Stop();
         }

      protected override void OnMouseMove(MouseEventArgs e)
         {
         base.OnMouseMove(e);
         activeTool?.OnMouseMove(true, e);
         }

      protected override void OnMouseUp(MouseEventArgs e)
         {
         base.OnMouseUp(e);
         if (activeTool == null)
            return;
         var tool = activeTool;
         activeTool = null;
         tool.OnMouseUp(true, e);
         tool.Stop();
         }

      protected override void OnMouseWheel(MouseEventArgs e)
         {
         base.OnMouseWheel(e);
         var tool = ToolSet.Find(MouseButtons.None, ModifierState);
         if (tool == null || tool == activeTool)
            return;
         tool.Start(this);
         tool.OnMouseWheel(e);
         tool.Stop();
         }

      protected override void OnMouseDoubleClick(MouseEventArgs e)
         {
         base.OnMouseDoubleClick(e);
         var pick = ToolPick.Tool;      // raised before the second release: the pick may hold the mouse
         if (pick != activeTool)
            pick.Start(this);
         pick.OnMouseDoubleClick(e);
         if (pick != activeTool)
            pick.Stop();
         }

      protected override void OnKeyDown(KeyEventArgs e)
         {
         base.OnKeyDown(e);
         if (e.Handled)
            return;
         var tool = activeTool ?? ToolSet.Find(MouseButtons.Left, e.Modifiers);
         if (tool != null)
            {
            if (tool != activeTool)
               tool.Start(this);
            e.Handled = tool.OnKeyDown(e);
            if (tool != activeTool)
               tool.Stop();
            }
         if (!e.Handled && activeTool == null && e.Modifiers == Keys.None)
            {
            var ts = ToolSets.FirstOrDefault(t => t.Key == e.KeyCode);
            if (ts != null)
               {
               ToolSet = ts;
               e.Handled = true;
               }
            }
         }

      protected override void OnKeyUp(KeyEventArgs e)
         {
         base.OnKeyUp(e);
         if (activeTool != null)
            e.Handled = activeTool.OnKeyUp(e);
         }

      #endregion
      }
   }
