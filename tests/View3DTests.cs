using System;
using System.Collections.Generic;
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
        // A 4 x 4 square facing the eye at height Z (drawn at z = -Z, as PolySurface does)
        class Square : ISurface
        {
            public double Z { get; set; }
            public int SetZCalls;
            public void SetZ(double z, bool local = false) { Z = z; SetZCalls++; }
            public Vector3 SelectedColor { get; set; }
            public IEnumerable<VertexShaderInput> Vertices
            {
                get
                {
                    var n = new Vector3(0, 0, -1);
                    var c = new Vector3(0, 1, 0);
                    foreach (var (x, y) in new[] { (-2, -2), (-2, 2), (2, 2), (-2, -2), (2, 2), (2, -2) })
                        yield return new VertexShaderInput(new Vector3(x, y, -Z), n, c);
                }
            }
        }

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
            public void Wheel(int delta) => OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 200, 150, delta));
            public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
        }

        static Host Open(params ISurface[] surfaces)
        {
            var form = new Form { ClientSize = new Size(400, 300) };
            var host = new Host { Dock = DockStyle.Fill };
            form.Controls.Add(host);
            form.Show();
            host.View.VertexList = new SurfaceList(surfaces);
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
        public void LiftPicksTheNearestSurfaceAndSetsItsZ()
        {
            var low = new Square { Z = 1 };
            var high = new Square { Z = 2 };
            var host = Open(low, high);
            host.ToolSet = Std3dToolSet.Lift;
            var pick = ToolPick.Tool;
            pick.Start(host);
            Assert.Same(high, pick.Pick(new Vector2(200, 150)));
            Assert.Null(pick.Pick(new Vector2(5, 5)));
            pick.Stop();

            double? seen = null;
            EventHandler lifting = (s, e) => seen ??= (s as ToolPick).Z;
            pick.Lifting += lifting;
            host.Drag(MouseButtons.Left, 200, 150, 200, 50);
            pick.Lifting -= lifting;
            Assert.Equal(2, seen);
            Assert.Equal(3, high.Z);
            Assert.Equal(1, high.SetZCalls);
            Assert.Equal(1, low.Z);
            Assert.True(high.SelectedColor.IsZero);
            Assert.True(double.IsNaN(pick.Z));
            host.FindForm().Close();
        }
    }
}
