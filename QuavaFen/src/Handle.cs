using System;
using System.Drawing;

namespace QuavaFen
{
    // How a tool constrains the points it places or the handles it drags
    [Flags]
    public enum HandleConstraint
    {
        None = 0,
        Constrained = 1,        // snap to the grid
        Unconstrained = 2,
        Disconnect = 4,
        Angle = 8,
        Snap = 16,
        Ortho = 32
    }

    // A grip on a ControlVertex of the selection: drawn by the view, dragged by the select tools

    public abstract class Handle
    {
        public ControlVertex Control { get; protected set; }
        public Image Icon { get; protected set; }
        protected Vector2 ptStart;

        protected Handle(ControlVertex control, Image icon)
        {
            Control = control;
            Icon = icon;
        }

        // World position of the grip
        public virtual Vector2 Position => Control.Point;

        public bool HitTest(Vector2 point, IGraphicView view)
        {
            // The world distance is scaled to pixels, so the grip's hit radius is the same on
            // screen at every zoom. E.g. Scale 2 turns 3 world units into 6 pixels.
            return (Position - point).Length * view.Scale <= ToolBase.HitDistance;
        }

        public virtual void Begin(object arg)
        {
            // The drag offsets from this start point rather than from the last move, so snapping
            // and rounding don't accumulate.
            ptStart = Position;
        }

        public void Move(ToolBase tool, object arg)
        {
            var view = (IGraphicView)tool.Host;
            MoveTo(ptStart + tool.ptDiffStart.TransformVector(view.TransformInverse), tool.IsConstrained);
        }

        protected virtual void MoveTo(Vector2 pt, bool snap)
        {
            // A zero or negative increment turns snapping off. With 0.5, x = 1.3 gives 2.6, which
            // rounds to 3 and ends as 1.5.
            if (snap && TransHandle.SnapGridIncrement > 0.0)
                pt = (pt / TransHandle.SnapGridIncrement).Round * TransHandle.SnapGridIncrement;
            Control.Point = pt;
        }

        public virtual void End()
        {
        }

        public void Draw(Graphics g, IGraphicView view)
        {
            // The icon is centred on the grip at its own pixel size. Without one, an 8×8 square is
            // centred there.
            var p = Position.TransformPoint(view.Transform);
            if (Icon != null)
                g.DrawImage(Icon, (float)p.x - Icon.Width / 2f, (float)p.y - Icon.Height / 2f, Icon.Width, Icon.Height);
            else
            {
                g.FillRectangle(Brushes.White, (float)p.x - 4, (float)p.y - 4, 8, 8);
                g.DrawRectangle(Pens.Black, (float)p.x - 4, (float)p.y - 4, 8, 8);
            }
        }
    }

    // Moves its control to the mouse
    public class TransHandle : Handle
    {
        /// <summary>
        /// A static value, so every handle snaps to the same grid.
        /// </summary>
        public static double SnapGridIncrement = 1.0;

        public TransHandle(ControlVertex control, Image icon) : base(control, icon) { }
    }

    // Moves an extent control; the control's setter scales about Center
    public class SizeHandle : TransHandle
    {
        public ControlVertex Center { get; protected set; }

        public SizeHandle(ControlVertex center, ControlVertex control, Image icon) : base(control, icon)
        {
            Center = center;
        }
    }

    // The control is a direction from Center; the grip is shown a fixed pixel distance along it
    public class RotateHandle : Handle
    {
        public static double Radius = 40.0;    // pixels
        public ControlVertex Center { get; protected set; }
        protected IGraphicView View;

        public RotateHandle(ControlVertex center, ControlVertex control, IGraphicView view, Image icon) : base(control, icon)
        {
            Center = center;
            View = view;
        }

        /// <summary>
        /// Control holds a direction, not a position. Dividing by Scale keeps the grip Radius
        /// pixels out, e.g. 10 world units at Scale 4.
        /// </summary>
        public override Vector2 Position => Center.Point + Control.Point.Normalize * (Radius / View.Scale);

        protected override void MoveTo(Vector2 pt, bool snap)
        {
            var v = pt - Center.Point;
            // A zero vector is skipped so the direction never becomes zero length. Snapping is
            // ignored here.
            if (!v.IsZero) Control.Point = v;
        }
    }
}
