// STAND-IN: a plain GDI+ painter for the 3D view, used by View3DControl where Direct3D 11 (d3d11.dll) cannot create
// its device, as on Linux/Mono. It is not a renderer: it projects the view's vertex list through the view's own
// ViewMatrix and ProjectionMatrix, sorts the triangles far to near and fills each flat-shaded towards the eye,
// so that the drawing and what the 3D tools do to the camera and to the surfaces can be seen.
using System;
using System.Drawing;
using System.Linq;
using QuavaFen;
using SharpDX;
using Color = System.Drawing.Color;

namespace DrateVik3D
   {
   static class GdiRender3D
      {
      public static void Paint(Graphics g, View3D view)
         {
         g.Clear(view.BackColor);
         if (view.VertexList == null)
            return;
         var m = view.ViewMatrix * view.ProjectionMatrix;
         var eye = D3D.FMV3toV3(view.Eye);
         float w = view.Dim.x, h = view.Dim.y;
         var faces = view.VertexList.Triangles().Select(tri =>
            {
            var pts = new PointF[3];
            float depth = 0;
            foreach (var i in new[] { 0, 1, 2 })
               {
               var p = SharpDX.Vector4.Transform(new SharpDX.Vector4(D3D.FMV4ftoV3(tri[i].Position), 1), m);
               if (p.W < 0.1f)
                  return null;   // behind the eye
               pts[i] = new PointF((p.X / p.W + 1) * w / 2, (1 - p.Y / p.W) * h / 2);
               depth += p.W;
               }
            var v0 = D3D.FMV4ftoV3(tri[0].Position);
            var normal = SharpDX.Vector3.Normalize(SharpDX.Vector3.Cross(
               D3D.FMV4ftoV3(tri[1].Position) - v0, D3D.FMV4ftoV3(tri[2].Position) - v0));
            var shade = 0.3f + 0.7f * Math.Abs(SharpDX.Vector3.Dot(normal, SharpDX.Vector3.Normalize(eye - v0)));
            var c = tri[0].Color;
            var color = Color.FromArgb(Byte(c.x * shade), Byte(c.y * shade), Byte(c.z * shade));
            return new { pts, depth, color };
            }).Where(f => f != null).OrderByDescending(f => f.depth);
         foreach (var f in faces)
            using (var brush = new SolidBrush(f.color))
               g.FillPolygon(brush, f.pts);
         }

      static int Byte(float v) => v > 0 ? (int) Math.Min(255, v * 255) : 0;
      }
   }
