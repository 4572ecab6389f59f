/*
 * Three lazily built tool sets map mouse-button and modifier combinations onto the shared tool
 * singletons. The sets differ mainly in which tool gets plain left drag: trackball, pick-lift or
 * pan. ToolPick is mapped twice in each set, and the Token passed to ToolMap.Create selects Lift
 * or LiftLocal; ToolPick reads that token to pick its operation and cursor. Wheel zoom is mapped
 * with no button so it stays active. Each set's Key property is set to O, L or P.
 */
namespace DrateVik3D;

using QuavaFen;
using System.Windows.Forms;

/// <summary>Builtin toolsets</summary>
public static class Std3dToolSet
{
    /// <summary>
    /// Each field stays null until its property is first read. The ??= then builds the set once,
    /// and every later read returns that same instance along with the same tool singletons.
    /// </summary>
    private static ToolSet? _Orbit;
    private static ToolSet? _Lift;
    private static ToolSet? _Pan;

    /// <summary>Controls eye relative to target with plain drag - good for eye inside polar limit</summary>
    public static ToolSet Orbit => _Orbit ??= new ToolSet(
        ToolMap.Create(ToolTrackBall.Tool, MouseButtons.Left, Keys.None),
        ToolMap.Create(ToolPick.Tool, MouseButtons.Right, Keys.None, Token: ToolLiftOps.Lift),
        ToolMap.Create(ToolPick.Tool, MouseButtons.Right, Keys.Control, Token: ToolLiftOps.LiftLocal),
        ToolMap.Create(ToolPan.Tool, MouseButtons.Left, Keys.Shift),
        ToolMap.Create(ToolWheelZoom3D.Tool, MouseButtons.None, Keys.None) // always active
        )
    { Key = Keys.O };

    /// <summary>Lifts Z of polygon with plain drag</summary>
    public static ToolSet Lift => _Lift ??= new ToolSet(
        ToolMap.Create(ToolPick.Tool, MouseButtons.Left, Keys.None, Token: ToolLiftOps.Lift),
        ToolMap.Create(ToolPick.Tool, MouseButtons.Left, Keys.Control, Token: ToolLiftOps.LiftLocal),
        ToolMap.Create(ToolTrackBall.Tool, MouseButtons.Right, Keys.None),
        ToolMap.Create(ToolPan.Tool, MouseButtons.Left, Keys.Shift),
        ToolMap.Create(ToolWheelZoom3D.Tool, MouseButtons.None, Keys.None) // always active
        )
    { Key = Keys.L };

    /// <summary>Controls eye & target with plain drag</summary>
    public static ToolSet Pan => _Pan ??= new ToolSet(
        ToolMap.Create(ToolPan.Tool, MouseButtons.Left, Keys.None),
        ToolMap.Create(ToolTrackBall.Tool, MouseButtons.Left, Keys.Shift),
        ToolMap.Create(ToolPick.Tool, MouseButtons.Right, Keys.None, Token: ToolLiftOps.Lift),
        ToolMap.Create(ToolPick.Tool, MouseButtons.Right, Keys.Control, Token: ToolLiftOps.LiftLocal),
        ToolMap.Create(ToolWheelZoom3D.Tool, MouseButtons.None, Keys.None) // always active
        )
    { Key = Keys.P };

}
