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
   public class View3DControl : ToolHostControl
      {
      View3D _View;
      /// <summary>
      /// Once set it is never cleared, so every later paint goes through GdiRender3D.
      /// </summary>
      bool noDevice;

      public View3DControl()
         {
         // Opaque skips the background erase, since both paint paths draw the whole client area.
         SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque
            | ControlStyles.Selectable, true);
         ToolSets.AddRange(new[] { Std3dToolSet.Orbit, Std3dToolSet.Lift, Std3dToolSet.Pan });
         ToolSet = ToolSets[0];
         }

      /// <summary>The view, created with the control's handle</summary>
      public View3D View => _View ??= new View3D(new Vector2l(ClientSize.Width, ClientSize.Height), this);

      protected override void OnResize(EventArgs e)
         {
         base.OnResize(e);
         // Before View is first read there is no view, and it takes ClientSize when it is created.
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
               // Only a missing native library or a SharpDX error switches to the GDI+ path. Other
               // exceptions still propagate.
               noDevice = true;   // no Direct3D here
               }
         GdiRender3D.Paint(e.Graphics, View);
         }

      #region Tool dispatch

      protected override void OnMouseDoubleClick(MouseEventArgs e)
         {
         base.OnMouseDoubleClick(e);
         var pick = ToolPick.Tool;      // raised before the second release: the pick may hold the mouse
         // The pick is started just for this event when it is not the active tool, so a double
         // click reaches it in every tool set.
         if (pick != activeTool)
            pick.Start(this);
         pick.OnMouseDoubleClick(e);
         if (pick != activeTool)
            pick.Stop();
         }

      #endregion
      }
   }
