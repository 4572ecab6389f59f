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
        class Host : View3DControl
        {
            public Keys Mods;
            protected override Keys ModifierState => Mods;
            public void Drag(MouseButtons b, int x0, int y0, int x1, int y1)
            {
                OnMouseDown(new MouseEventArgs(b, 1, x0, y0, 0));
                OnMouseMove(new MouseEventArgs(b, 0, x1, y1, 0));
                OnMouseUp(new MouseEventArgs(b, 1, x1, y1, 0));
            }
            public void DoubleClickAt(int x, int y)      // in the order WinForms raises them
            {
                var e = new MouseEventArgs(MouseButtons.Left, 2, x, y, 0);
                OnMouseDown(e);
                OnMouseDoubleClick(e);
                OnMouseUp(e);
            }
            public void Wheel(int delta) => OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 200, 150, delta));
            public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
        }

        static Host Open()
        {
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
            host.Drag(MouseButtons.Left, 200, 150, 250, 150);
            Assert.True(v.Eye.x < -1);
            Assert.Equal(20, Distance(v), 4);
            var d = v.Eye - v.Target;
            Assert.Equal(0, d.x * v.Up.x + d.y * v.Up.y + d.z * v.Up.z, 4);

            var eye = v.Eye;            // arrow keys go to the set's left-button tool
            host.Key(Keys.Up);
            Assert.NotEqual(eye.y, v.Eye.y);
            host.FindForm().Close();
        }

        [Fact]
        public void PanMovesEyeAndTargetSoThePointFollowsTheCursor()
        {
            var host = Open();
            var v = host.View;
            host.Key(Keys.P);
            Assert.Same(Std3dToolSet.Pan, host.ToolSet);
            host.Drag(MouseButtons.Left, 200, 150, 240, 120);
            Assert.Equal(20, Distance(v), 4);
            Assert.Equal(-20, v.Eye.z - v.Target.z, 4);
            Assert.True(v.Target.x < 0 && v.Target.y < 0);
            // the origin, under (200,150) before, is now under (240,120)
            var ray = v.GetPickingRay(new Vector2(240, 120));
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
            var top = pick.Pick(new Vector2(200, 150));
            Assert.Equal(3, top.Z);
            Assert.Equal(1, pick.Pick(new Vector2(150, 150)).Z);
            Assert.Null(pick.Pick(new Vector2(5, 5)));
            pick.Stop();

            double? seen = null;
            EventHandler lifting = (s, e) => seen ??= (s as ToolPick).Z;
            pick.Lifting += lifting;
            host.Drag(MouseButtons.Left, 200, 150, 200, 50);         // Lift: the depth style the poly inherits
            pick.Lifting -= lifting;
            Assert.Equal(3, seen);
            Assert.Equal(4, small.RenderStyle().Top);
            Assert.True(double.IsNaN(pick.Z));
            Assert.True(top.SelectedColor.IsZero);

            host.Drag(MouseButtons.Left, 150, 150, 150, 100);         // Lift: big inherits the folder's Top
            Assert.Equal(1.5, folder.Style.Top);
            host.Mods = Keys.Control;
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
    }
}
