/*
 * Turns a polygon into triangle lists for a layered 3D view. Each surface takes its colour and its
 * top and bottom heights from a Style, and its Vertices enumerator yields VertexShaderInput
 * triples. FlatSurface emits a horizontal cap from the polygon's triangulated mesh at one height.
 * RibbonSurface emits the vertical wall between the two heights along the polygon outline. Flip
 * picks which side a surface faces and reverses triangle winding to match. SetZ changes a height
 * on the surface and, when the polygon returns a depth style, writes the same value into it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using QuavaFen;
using System.Drawing.Drawing2D;

namespace DrateVik {
    // This some kind of virtual extrusion
    public abstract class PolySurface : ISurface, IVertexList {

        /// <summary>
        /// When true, a flat surface sits at Bottom and faces +Z, and both surface kinds emit their
        /// triangles with reversed winding.
        /// </summary>
        protected readonly bool Flip;
        public readonly Poly Poly, Owner;

        public Vector3 Color { get; set; }
        /// <summary>
        /// An all-zero SelectedColor means no highlight, and Vertices then uses Color; any other
        /// value replaces Color.
        /// </summary>
        public Vector3 SelectedColor { get; set; } = new Vector3(0, 0, 0);

        /// <summary>
        /// Heights copied from the Style; geometry places vertices at their negatives.
        /// </summary>
        protected double Top, Bottom;
        public abstract double Z { get; }
        public abstract void SetZ(double z, bool local = false);
        public PolySurface(Poly poly, Poly owner, bool flip, Style actualFill) {
            Poly = poly;
            Owner = owner;
            Color = actualFill.FillColor;
            Top = (double)actualFill.Top;
            Bottom = (double)actualFill.Bottom;
            Flip = flip;
        }

        /// <summary>
        /// Refreshes colour and heights without touching Flip, Poly or Owner; Vertices reads the
        /// fields each time it is enumerated, so the next enumeration uses the new values.
        /// </summary>
        public void Set(Style actualFill) {
            Color = actualFill.FillColor;
            Top = (double)actualFill.Top;
            Bottom = (double)actualFill.Bottom;
        }

        public abstract IEnumerable<VertexShaderInput> Vertices {
            get;
        }

    }
    public class FlatSurface : PolySurface {

        public override double Z {
            get {
                return Flip ? Bottom : Top;
            }
        }

        public override void SetZ(double z, bool local = false) {
            // An equal value returns before the style is touched, so repeated sets do nothing.
            if (Z == z) return;
            if (Flip)
                Bottom = z;
            else Top = z;
            // Fetches the polygon's depth style with the inverse of Flip and writes the height
            // just set into it, so style and surface agree; a null style leaves only the surface
            // changed.
            var fill = Poly.GetDepthStyle(local, !Flip);
            if (fill != null) {
                if (this.Flip)
                    fill.Bottom = Bottom;
                else
                    fill.Top = Top;
            }
        }
        public FlatSurface(Poly poly, Poly owner, bool flip, Style actualFill) : base(poly, owner, flip, actualFill) {
        }

        public override IEnumerable<VertexShaderInput> Vertices {
            get {
                var mesh = Poly.GetMesh(20);
                // No mesh means nothing to draw, so the enumerator ends empty.
                if (mesh == null) yield break;
                // Heights are negated into scene Z; for example, Top 5 puts the cap's vertices at
                // z = -5.
                var z = -Z;
                var normal = new Vector3(0, 0, Flip ? 1 : -1);
                var color = SelectedColor.IsZero ? Color : SelectedColor;
                var tris = mesh.Triangles;
                foreach (var t in tris) {
                    var verts = new[] {
                        Triangulate.ToVector3(t.GetVertex(0),z),
                        Triangulate.ToVector3(t.GetVertex(1),z),
                        Triangulate.ToVector3(t.GetVertex(2),z)
                    };
                    // Unflipped triangles come out in order 2,1,0, while flipped ones come out
                    // 0,1,2 after the swap, so the two facings have opposite winding to match
                    // their opposite normals.
                    if (Flip) Math2.Swap(ref verts[0], ref verts[2]);
                    yield return new VertexShaderInput(verts[2], normal, color);
                    yield return new VertexShaderInput(verts[1], normal, color);
                    yield return new VertexShaderInput(verts[0], normal, color);
                }
            }
        }
    }
    public class RibbonSurface : PolySurface {

        public override double Z {
            get {
                return Top;
            }
        }
        public override void SetZ(double z, bool local = false) {
            if (Z == z) return;
            Top = z;
            // Ribbon heights are written to the owner's depth style when there is an owner,
            // otherwise to the polygon's own.
            var fill = (Owner ?? Poly).GetDepthStyle(local, true);
            if (fill != null) {
                fill.Top = Top;
            }
        }
        public RibbonSurface(Poly poly, Poly owner, bool flip, Style actualFill) : base(poly, owner, flip, actualFill) {
        }

        public override IEnumerable<VertexShaderInput> Vertices {
            get {
                var top = -Top;
                var bottom = -Bottom;
                // Equal heights give a wall of zero height, so no triangles are emitted.
                if (Bottom == Top) yield break;
                var points = Poly.GetPolyPoints();
                // Starting from the last point makes the first edge run from last to first,
                // closing the outline; points A, B, C give edges C-A, A-B, B-C.
                var startOutline = points.Last();
                var color = SelectedColor.IsZero ? Color : SelectedColor;
                foreach (var pnt in points) {
                    // First half of the edge's quad: start point at the top, end point at the
                    // bottom, start point at the bottom.
                    var v0 = new Vector3(startOutline, top);
                    var v1 = new Vector3(pnt, bottom);
                    var v2 = new Vector3(startOutline, bottom);
                    if (Flip) {
                        Math2.Swap(ref v0, ref v2);
                    }
                    // The normal is taken from the first triangle after any swap, so it follows
                    // Flip, and it is reused for the second triangle of the same quad.
                    var normal = ((v1 - v0).Cross(v2 - v0)).Normalize;

                    yield return new VertexShaderInput(v0, normal, color);
                    yield return new VertexShaderInput(v1, normal, color);
                    yield return new VertexShaderInput(v2, normal, color);

                    // Second half of the quad: start point at the top, end point at the top, end
                    // point at the bottom, swapped the same way under Flip.
                    v0 = new Vector3(startOutline, top);
                    v1 = new Vector3(pnt, top);
                    v2 = new Vector3(pnt, bottom);
                    if (Flip) {
                        Math2.Swap(ref v0, ref v2);
                    }

                    yield return new VertexShaderInput(v0, normal, color);
                    yield return new VertexShaderInput(v1, normal, color);
                    yield return new VertexShaderInput(v2, normal, color);

                    startOutline = pnt;
                }
            }
        }
    }
}
