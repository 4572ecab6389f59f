/*
 * Picks surfaces under the cursor and lifts them vertically. MouseDown picks the nearest hit
 * surface, records its Z as a baseline, highlights it and raises Lifting. MouseMove changes the
 * surface's Z in proportion to vertical drag, and MouseUp clears the highlight and resets Z to
 * NaN. Each visual change sets View.VertexBuffer to null so the view rebuilds its geometry. The
 * ToolMap token chooses Lift or LiftLocal, and SetZ receives that choice as its flag.
 */
namespace DrateVik3D;

using QuavaFen;
using SharpDX;
using System;
using System.Windows.Forms;

using Vector2 = QuavaFen.Vector2;
using Vector3 = QuavaFen.Vector3;

/// <summary>Uses lift to drag points up or down</summary>
public class ToolPick : View3DToolBase
{
    private static ToolPick? _Tool;

    /// <summary>Z returned by most recent pick operation</summary>
    public double Z { get; protected set; } = double.NaN;

    /// <summary>
    /// This holds the surface's Z at the moment of the press and is the baseline for every drag
    /// offset, while Z holds the current value.
    /// </summary>
    private double PickedZ;

    /// <summary>The singleton instance</summary>
    public static ToolPick Tool => _Tool ??= new ToolPick();

    /// <summary>Surface being dragged</summary>
    public ISurface PickedSurface { get; protected set; }

    public event EventHandler Lifting;

    public event EventHandler DoubleClick;

    #region tool ops

    /// <summary>
    /// Any token that is not a ToolLiftOps, including null, is treated as Lift.
    /// </summary>
    private ToolLiftOps OpOfToken(object token) => token is ToolLiftOps lo ? lo : ToolLiftOps.Lift;

    private ToolLiftOps Op => OpOfToken(Token);
    /// <summary>
    /// The cursor is set from the current token before base.Start runs.
    /// </summary>
    public override void Start(IToolHost host)
    {
        Cursor = Op == ToolLiftOps.LiftLocal
        ? ResourceHelper.LoadCursor("ArrowBox")
        : Cursors.Arrow;
        base.Start(host);
    }

    public override string Name(object token)
        => OpOfToken(token) == ToolLiftOps.LiftLocal ? "Lift Local" : "Lift";

    #endregion tool ops

    #region mouse

    protected override bool MouseDown(MouseEventArgs e)
    {
        PickedSurface = Pick(ptMouse);
        if (PickedSurface != null)
        {
            Z = PickedZ = PickedSurface.Z;
            Lifting?.Invoke(this, EventArgs.Empty);
            PickedSurface.SelectedColor = System.Drawing.Color.Magenta;
            View.VertexBuffer = null; // force rebuild
            return true;
        }
        return false;
    }

    protected override bool MouseMove(bool Capture, MouseEventArgs e)
    {
        if (!Capture || PickedSurface == null)
            return false;

        // The vertical drag is scaled by 1/100 and rounded to one decimal, so Z moves in 0.1
        // steps. For example, a y offset of 57 gives 0.57, which rounds to 0.6, so Z = PickedZ -
        // 0.6. A positive y lowers Z.
        var dz = Math.Round(ptDiffStart.y / 100.0, 1);
        Z = PickedZ - dz;
        // SetZ, the rebuild and the event run only when the rounded value actually changes, not on
        // every pixel of movement.
        if (PickedSurface.Z != Z)
        {
            PickedSurface.SetZ(Z, Op == ToolLiftOps.LiftLocal);
            View.VertexBuffer = null; // force rebuild
            Lifting?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    protected override void MouseUp(bool Capture, MouseEventArgs e)
    {
        if (!Capture || PickedSurface == null)
            return;

        PickedSurface.SelectedColor = new Vector3(0, 0, 0);
        View.VertexBuffer = null; // force rebuild
        // NaN tells Lifting subscribers that no lift is in progress.
        Z = double.NaN;
        Lifting?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The highlight is cleared, but PickedSurface stays set. DoubleClick is raised even when
    /// nothing was picked.
    /// </summary>
    protected override void MouseDoubleClick(MouseEventArgs e)
    {
        if (PickedSurface != null)
        {
            PickedSurface.SelectedColor = new Vector3(0, 0, 0);
            View.VertexBuffer = null; // force rebuild
        }
        DoubleClick?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Picks a polygon in 3d world</summary>
    public ISurface Pick(Vector2 screen)
    {
        // Every triangle of every surface is tested, and the surface owning the nearest hit wins.
        // If VertexList is not a SurfaceList, or no triangle is hit, the result is null.
        var ray = View.GetPickingRay(screen);
        ISurface closest = null;
        float dClosest = float.MaxValue;

        if (View.VertexList is SurfaceList list)
            foreach (var s in list.Surfaces)
                foreach (var tri in s.Triangles())
                {
                    var v0 = D3D.FMV4ftoV3(tri[0].Position);
                    var v1 = D3D.FMV4ftoV3(tri[1].Position);
                    var v2 = D3D.FMV4ftoV3(tri[2].Position);
                    if (ray.Intersects(
                        ref v0, ref v1, ref v2,
                        out float d))
                        if (d < dClosest && d >= 0)
                        {
                            dClosest = d;
                            closest = s;
                        }
                }

        return closest;
    }

    #endregion mouse
}
