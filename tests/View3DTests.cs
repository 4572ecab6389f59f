/*
 * Drives the 3D view control with simulated mouse, wheel and key input inside a shown 400 by 300
 * form, then checks the camera. Orbiting keeps the eye 20 from the target and at right angles to
 * Up, panning moves eye and target together, and each wheel notch moves the eye a twentieth of the
 * way. The lift pick tool is run against an extruded folder, and the picked surface's top is
 * written back into the style it comes from. The main form tests check the surface list built for
 * a document, a lift taken back into it, and framing of a first drawing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DrateVik3D;
using QuavaFen;
using Xunit;
using Vector2 = QuavaFen.Vector2;
using Vector3 = QuavaFen.Vector3;

namespace DrateVik.Tests
{
    public class View3DTests
    {
        /// <summary>
        /// Subclassing exposes the control's protected input handlers, so tests can raise events
        /// without a real mouse or keyboard.
        /// </summary>
        class Host : View3DControl
        {
            public Keys Mods;
            /// <summary>
            /// Tools read modifiers through this property, so setting Mods stands in for a held key
            /// such as Control.
            /// </summary>
            protected override Keys ModifierState => Mods;
            /// <summary>
            /// A drag is down, a single move to the end point, then up, so the tool sees the whole
            /// offset in one move.
            /// </summary>
            public void Drag(MouseButtons b, int x0, int y0, int x1, int y1)
            {
                OnMouseDown(new MouseEventArgs(b, 1, x0, y0, 0));
                OnMouseMove(new MouseEventArgs(b, 0, x1, y1, 0));
                OnMouseUp(new MouseEventArgs(b, 1, x1, y1, 0));
            }
            public void DoubleClickAt(int x, int y)      // in the order WinForms raises them
            {
                // The same arguments, with a click count of 2, go to all three handlers.
                var e = new MouseEventArgs(MouseButtons.Left, 2, x, y, 0);
                OnMouseDown(e);
                OnMouseDoubleClick(e);
                OnMouseUp(e);
            }
            /// <summary>
            /// Wheel events land at the client centre (200,150); a delta of 120 is one standard
            /// notch.
            /// </summary>
            public void Wheel(int delta) => OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 200, 150, delta));
            public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
        }

        static Host Open()
        {
            // The form must be shown so the docked control takes the 400 by 300 client size that
            // View.Dim is checked against.
            var form = new Form { ClientSize = new Size(400, 300) };
            var host = new Host { Dock = DockStyle.Fill };
            form.Controls.Add(host);
            form.Show();
            return host;
        }

        static double Distance(View3D v) => Math.Sqrt((v.Eye - v.Target).SquaredLength);

        [Fact]
        public void OrbitTurnsTheEyeAroundTheTarget()
        {
            var host = Open();
            var v = host.View;
            Assert.Equal((400L, 300L), (v.Dim.x, v.Dim.y));
            // A 50-pixel drag to the right turns the eye to negative x while its distance stays
            // 20.
            host.Drag(MouseButtons.Left, 200, 150, 250, 150);
            Assert.True(v.Eye.x < -1);
            Assert.Equal(20, Distance(v), 4);
            var d = v.Eye - v.Target;
            // The eye offset's dot product with Up stays zero, so the orbit keeps Up at right
            // angles to the line of sight.
            Assert.Equal(0, d.x * v.Up.x + d.y * v.Up.y + d.z * v.Up.z, 4);

            var eye = v.Eye;            // arrow keys go to the set's left-button tool
            host.Key(Keys.Up);
            Assert.NotEqual(eye.y, v.Eye.y);

            // after that turn a vertical drag still turns about the screen's horizontal axis
            var right = SharpDX.Vector3.Cross(D3D.FMV3toV3(v.Up), D3D.FMV3toV3(v.Target - v.Eye));
            host.Drag(MouseButtons.Left, 200, 150, 200, 200);
            // The right axis is Up × view direction, taken before this drag. A vertical drag that
            // turns about it leaves the eye offset at right angles to it.
            Assert.Equal(0, SharpDX.Vector3.Dot(right, D3D.FMV3toV3(v.Eye - v.Target)), 3);
            host.FindForm().Close();
        }

        [Fact]
        public void PanMovesEyeAndTargetSoThePointFollowsTheCursor()
        {
            var host = Open();
            var v = host.View;
            // P switches the control to the pan tool set.
            host.Key(Keys.P);
            Assert.Same(Std3dToolSet.Pan, host.ToolSet);
            host.Drag(MouseButtons.Left, 200, 150, 240, 120);
            Assert.Equal(20, Distance(v), 4);
            // The eye stays 20 straight back along negative z, so panning moves the camera without
            // turning it.
            Assert.Equal(-20, v.Eye.z - v.Target.z, 4);
            Assert.True(v.Target.x < 0 && v.Target.y < 0);
            // the origin, under (200,150) before, is now under (240,120)
            var ray = v.GetPickingRay(new Vector2(240, 120));
            // Meets the picking ray with the z = 0 plane at t = −Pz / Dz.
            var hit = ray.Position + ray.Direction * (-ray.Position.Z / ray.Direction.Z);
            Assert.Equal(0, hit.X, 3);
            Assert.Equal(0, hit.Y, 3);
            host.FindForm().Close();
        }

        [Fact]
        public void WheelMovesTheEyeATwentiethTowardsTheTarget()
        {
            var host = Open();
            host.Wheel(120);
            // One notch forward gives 20 − 20/20 = 19. One notch back from 19 gives 19 + 19/20 =
            // 19.95, not 20, because each step uses the current distance.
            Assert.Equal(19, Distance(host.View), 4);
            host.Wheel(-120);
            Assert.Equal(19.95, Distance(host.View), 4);
            host.FindForm().Close();
        }

        [Fact]
        public void LiftPicksTheNearestSurfaceAndWritesItsTopIntoTheDocument()
        {
            var folder = new Folder();
            var layer = new Layer();
            // Big is 12 by 12 about the origin, and small is 2 by 2 with its own Top of 3.
            var big = new Poly(new Rect2(new Vector2(-6, -6), new Vector2(6, 6)));
            var small = new Poly(new Rect2(new Vector2(-1, -1), new Vector2(1, 1)));
            big.Style.FillColor = small.Style.FillColor = Color.Red;
            small.Style.Top = 3;
            layer.Add(big, small);
            folder.Add(layer);
            var host = Open();
            host.View.VertexList = folder.Extrude();
            host.ToolSet = Std3dToolSet.Lift;
            var pick = ToolPick.Tool;
            pick.Start(host);
            // The centre pixel hits small's top at 3, (150,150) lands on big alone at 1, and the
            // corner (5,5) hits nothing.
            var top = pick.Pick(new Vector2(200, 150));
            Assert.Equal(3, top.Z);
            Assert.Equal(1, pick.Pick(new Vector2(150, 150)).Z);
            Assert.Null(pick.Pick(new Vector2(5, 5)));
            pick.Stop();

            double? seen = null;
            // ??= keeps only the first Z reported by Lifting, the height where the drag began.
            EventHandler lifting = (s, e) => seen ??= (s as ToolPick).Z;
            pick.Lifting += lifting;
            host.Drag(MouseButtons.Left, 200, 150, 200, 50);         // Lift: the nearest style with a Top (small's own)
            pick.Lifting -= lifting;
            Assert.Equal(3, seen);
            // In this framing, 100 pixels upward lifted small's top from 3 to 4. Afterwards Z is
            // NaN again and the surface's selection colour is cleared.
            Assert.Equal(4, small.RenderStyle().Top);
            Assert.True(double.IsNaN(pick.Z));
            Assert.True(top.SelectedColor.IsZero);

            host.Drag(MouseButtons.Left, 150, 150, 150, 100);         // Lift: big inherits the folder's Top
            // Big's top comes from the folder, so 50 pixels upward raises the folder's Top from 1
            // to 1.5.
            Assert.Equal(1.5, folder.Style.Top);
            host.Mods = Keys.Control;
            // With Control held, 50 pixels down writes 1.5 − 0.5 = 1 into big's own style and
            // leaves the folder and small as they were.
            host.Drag(MouseButtons.Left, 150, 150, 150, 200);         // Lift Local: big's own style
            Assert.Equal(1, big.Style.Top);
            Assert.Equal(1.5, folder.Style.Top);
            Assert.Equal(4, small.RenderStyle().Top);

            var clicks = 0;             // while the pick holds the mouse
            EventHandler doubleClick = (s, e) => clicks++;
            pick.DoubleClick += doubleClick;
            host.DoubleClickAt(200, 150);
            pick.DoubleClick -= doubleClick;
            Assert.Equal(1, clicks);
            Assert.True(top.SelectedColor.IsZero);
            host.FindForm().Close();
        }

        [Fact]
        public void MainFormShowsTheDocumentAndTakesBackALift()
        {
            var folder = new Folder();
            var poly = new Poly(new Rect2(new Vector2(0, 0), new Vector2(40, 20)));
            poly.Style.FillColor = Color.Red;
            folder.Add(poly);
            using var form = new MainForm();
            form.Show();
            form.SetDocument(folder);
            var view = form.view3D;
            // SetDocument extrudes the folder into a SurfaceList.
            var list = Assert.IsType<SurfaceList>(view.View.VertexList);
            Assert.Equal(3, list.Surfaces.Count);       // top, bottom, wall
            var changes = 0;
            folder.PropertyChanged += (s, e) => changes++;

            var pick = ToolPick.Tool;                   // lift the top, framed in the middle, by 0.5
            var (x, y) = (view.ClientSize.Width / 2, view.ClientSize.Height / 2);
            pick.Start(view);
            pick.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            pick.OnMouseMove(true, new MouseEventArgs(MouseButtons.Left, 0, x, y - 50, 0));
            pick.OnMouseUp(true, new MouseEventArgs(MouseButtons.Left, 1, x, y - 50, 0));
            pick.Stop();
            Assert.Equal(1.5, folder.Style.Top);
            // The lift raises exactly one PropertyChanged on the folder, shows the new Z in the
            // status strip, and replaces the surface list.
            Assert.Equal(1, changes);
            Assert.Equal("Z 1.5", form.statusStrip.Items[0].Text);
            Assert.NotSame(list, view.View.VertexList);
        }

        [Fact]
        public void MainFormFramesADrawingBegunInAnEmptyDocument()
        {
            using var form = new MainForm();
            form.Show();
            form.Doc.Add(new Poly(new Rect2(new Vector2(100, 50), new Vector2(140, 70))));
            // The view target moves to the centre of the new rectangle, (120,60,0).
            Assert.Equal(new Vector3(120, 60, 0), form.view3D.View.Target);
            Assert.True(form.view3D.View.Eye.z < -40);     // the 40 wide rectangle is seen whole
        }
    }
}
