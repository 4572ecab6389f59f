/*
 * Models a filled region as one outer SegPath plus hole paths, and builds new shapes from it by
 * boolean operations, offsetting, untangling and stroke conversion; it also evaluates rational
 * B-splines. BooleanOp splits every path at the crossings between two shapes, wraps paths that
 * nothing crosses as whole looped sequences, and tags each sequence with the side of the other
 * shape it borders. It then keeps the sequences the chosen operation needs and rebuilds paths from
 * them. Most builders finish the same way: nest the result paths, mark holes by nesting parity,
 * unnest, and convert to Shapes. Spline evaluates points by de Boor's algorithm in homogeneous
 * coordinates, and CurveApproximation samples them densely before fitting curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;

namespace QuavaFen
{
    public class Shape
    {
        public SegPath Path;
        public List<SegPath> Holes;
        /// <summary>
        /// Purify sets this to true on shapes made from stroking a path and false on the inner
        /// regions those strokes enclose; elsewhere it is free for callers.
        /// </summary>
        public object Tag { get; set; }

        public Shape(SegPath path)
        {
            this.Path = path;
            this.Holes = new List<SegPath>();
        }

        /// <summary>
        /// The list is new, but it holds the same SegPath references the caller passed.
        /// </summary>
        public Shape(SegPath path, IEnumerable<SegPath> holes)
        {
            this.Path = path;
            this.Holes = new List<SegPath>(holes);
        }

        /// <summary>
        /// Yields lazily: the outer path first, then each hole in list order.
        /// </summary>
        public IEnumerable<SegPath> AllPaths()
        {
            yield return Path;
            foreach (var sp in Holes)
                yield return sp;
        }

        /// <summary>
        /// Each path goes through SegPath.Clone, so the copy never shares the Holes list or any
        /// path reference with this shape.
        /// </summary>
        public Shape Clone()
        {
            return new Shape(Path.Clone(), Holes.Select(s => s.Clone()));
        }

        public void Condense(double epsilon = 1e-3)
        {
            Path.Condense(epsilon);
            Holes.Do(h => h.Condense(epsilon));
        }

        /// <summary>
        /// Only the two outer paths must be closed; holes are not checked. Union returns null when
        /// the shapes do not overlap, which Union(IEnumerable) treats as "no collision"; otherwise
        /// the result may hold several shapes.
        /// </summary>
        public static List<Shape> BooleanOp(Shape shape1, Shape shape2, BoolOps op)
        {
            // exceptions for if paths are not closed
            if (!shape1.Path.Closed || !shape2.Path.Closed)
                throw new InvalidOperationException("Boolean Op Shapes must be Closed.");

            if (op == BoolOps.Union)
            {
                // A quick bounds test lets a union of shapes that are clearly apart skip the
                // intersection work.
                if (!shape1.Path.Bounds.IntersectsWith(shape2.Path.Bounds))
                    return null;
            }

            // FIND AND ORGANIZE INTERSECTIONS *************************************************
            var ixList = SegPath.IntersectPathsWithHoles(shape1.Path, shape1.Holes, shape2.Path, shape2.Holes);
            // Intersection references are patched before GenIxSeqs splits the paths into sequences
            // running from one intersection to the next.
            var ixRefs = PathIntersection.PatchIxRefs(ixList);
            var ixSeqs = SegRefSeq.GenIxSeqs(ixList, ixRefs);

            var paths = new List<SegPath>();
            paths.Add(shape1.Path);
            paths.Add(shape2.Path);
            paths.AddRange(shape1.Holes);
            paths.AddRange(shape2.Holes);

            // Removes every path touched by any intersection, so only paths that nothing crosses
            // are left; the loop stops early once none remain.
            foreach (var ix in ixList)
            {
                if (paths.Contains(ix.RefA.Seg.Path))
                    paths.Remove(ix.RefA.Seg.Path);
                if (paths.Contains(ix.RefB.Seg.Path))
                    paths.Remove(ix.RefB.Seg.Path);
                if (paths.Count == 0)
                    break;
            }

            // An uncrossed path, such as a hole lying wholly inside the other shape, still takes
            // part in the result as one closed sequence with null refs, so it is tagged and
            // filtered like the split ones.
            foreach(var path in paths)
            {
                var seq = new SegRefSeq();
                seq.AddRange(path.Segments.Select(s => new SegRef(s, null, null)));
                seq.Looped = true;
                ixSeqs.Add(seq);
            }

            // TAG THE SEQUENCES ***************************************************************
            CategorizeIxSeqs(shape1, shape2, ixSeqs);

            // FILTER THE SEQUENCES ************************************************************
            var retSeqs = new List<SegRefSeq>();
            switch (op)
            {
                case BoolOps.Union:
                default:
                    // A null Tag means CategorizeIxSeqs found no non-null subsegment to sample, so
                    // that sequence is dropped by every operation.
                    retSeqs = ixSeqs.Where(s => s.Tag != null && ShapeCat.catsAorB.Contains((ShapeCat)s.Tag))
                        .ToList();
                    break;
                case BoolOps.Intersection:
                    retSeqs = ixSeqs.Where(s => s.Tag != null && ShapeCat.catsAandB.Contains((ShapeCat)s.Tag))
                        .ToList();
                    break;
                case BoolOps.Not:
                    retSeqs = ixSeqs.Where(s => s.Tag != null && ShapeCat.catsAnotB.Contains((ShapeCat)s.Tag))
                        .ToList();
                    break;
            }

            // if Union results in only tangents and all sequences lie outside the other shape, the shapes are separate
            if (op == BoolOps.Union && ixList.Where(i => i.Itype != INTERSECTION.TANGENT).Count() == 0)
            {
                if (ixSeqs.All(s => ShapeCat.catsNoAB.Contains((ShapeCat)s.Tag)))
                    return null;
            }

            // Sequences are joined into paths through the intersection list, and each retained
            // sequence is also turned into a path by ToPath.
            var newPaths = SegRefSeq.IxSeqsToPaths(ixList, retSeqs).ToList();
            if (retSeqs.Any())
                newPaths.AddRange(retSeqs.Select(s => s.ToPath()));

            // FINALIZE NEW SHAPES *********************************************************
            var nPath = new NestedPath(newPaths, true);
            // A path whose parity flag is false is marked as a hole, so nesting depth alone
            // decides which results are outer boundaries and which are holes.
            nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
            nPath.UnNest();

            return nPath.ToShapes();
        }

        /// <summary>
        /// For each sequence, a point at the middle of its first usable subsegment is probed on
        /// both sides along the normal, and the results are stored as a ShapeCat with catIn and
        /// catOut. Sequences with no usable subsegment keep their previous Tag.
        /// </summary>
        public static void CategorizeIxSeqs(Shape shapeA, Shape shapeB, List<SegRefSeq> seqList)
        {
            var PointInsideRule = new SegPath.PointInsideRule(SegPath.PointInsideNonZeroRule);

            foreach (var seq in seqList)
            {
                var seg = seq.Select(r => r.SubSegment()).FirstOrDefault(s => s != null);

                if (seg != null)
                {
                    Vector2 pt = seg.TtoPoint(0.5);
                    Vector2 normDir = seg.NormalAtT(0.5).Normalize;

                    SegPath owner = seq.First().Seg.Path;
                    // Flipping the normal for clockwise paths makes normDir face the same side
                    // relative to the path's winding, whichever way the owner runs.
                    if (owner.Direction == DIR.CW)
                        normDir = -normDir;

                    // Any path that is not shapeA's outer path or one of its holes is taken to
                    // belong to shapeB.
                    Shape parent = (owner == shapeA.Path || shapeA.Holes.Contains(owner)) ? shapeA : shapeB;
                    Shape other = (parent == shapeA) ? shapeB : shapeA;

                    // A zero result from the other shape's outer path leads on to its holes: a
                    // zero from any hole gives AinnerB or BinnerA, and no zero from any hole gives
                    // B or A. A nonzero result from the outer path gives None. The probe point is
                    // the same for both sides; only the direction d changes.
                    ShapeCats CategorizeSeq(Vector2 d)
                    {
                        // finds side of sequence closest to Shape other
                        if (PointInsideRule(other.Path, pt, d, false) == 0)
                        {
                            foreach (var o in other.Holes)
                            {
                                if (PointInsideRule(o, pt, d, false) == 0)
                                    return (parent == shapeA) ? ShapeCats.AinnerB : ShapeCats.BinnerA;
                            }

                            return (parent == shapeA) ? ShapeCats.B : ShapeCats.A;
                        }

                        return ShapeCats.None;
                    }

                    ShapeCats catIn = ShapeCats.None, catOut = ShapeCats.None;

                    // The owner is a hole here, so the normal side is tagged as outside its parent
                    // and the opposite side as inside it. For an outer path, only the side
                    // opposite the normal gets the OutsideA or OutsideB flag.
                    if (owner != shapeA.Path && owner != shapeB.Path)
                    {
                        catOut = ((parent == shapeA) ? ShapeCats.OutsideA : ShapeCats.OutsideB) | CategorizeSeq(normDir);
                        catIn = ((parent == shapeA) ? ShapeCats.InsideA : ShapeCats.InsideB) | CategorizeSeq(-normDir);
                    }
                    else
                    {
                        catOut = CategorizeSeq(normDir);
                        catIn = ((parent == shapeA) ? ShapeCats.OutsideA : ShapeCats.OutsideB) | CategorizeSeq(-normDir);
                    }

                    seq.Tag = new ShapeCat() { catIn = catIn, catOut = catOut };
                }
            }
        }

        public enum ShapeBoolOps
        {
            Before,
            Intersections,
            SegRefs,
            Sequences,
            CatIxSeqs,
            After
        }

        /// <summary>
        /// Merges any number of shapes, working on clones so the inputs are never modified. Example
        /// with A, B and C, where only A and C touch: A∪B is null so B waits; A∪C merges into AC
        /// and B is requeued; AC∪B is null; the list is empty with one waiting shape, so the result
        /// is [AC, B].
        /// </summary>
        public static List<Shape> Union(IEnumerable<Shape> shapes)
        {
            var retList = new List<Shape>();
            var list = new List<Shape>(shapes.Select(s => s.Clone()));
            var tempList = new List<Shape>();

            // With zero or one shape there is nothing to merge, and the clones are returned as
            // they are.
            if (list.Count < 2)
                return list;

            Shape lastRemainder = list.First();
            list.Remove(lastRemainder);

            while (list.Count > 0)
            {
                // do boolean op
                Shape cShape = list.First();
                list.Remove(cShape);
                var result = BooleanOp(lastRemainder, cShape, BoolOps.Union);

                if(result == null)
                {
                    // shapes not in collision
                    tempList.Add(cShape);
                }
                else
                {
                    // shapes collided, set lastRemainder to resulting Shape
                    lastRemainder = result.First();
                    // Shapes deferred earlier may touch the enlarged remainder, so they are tested
                    // again. Any extra shapes from the union result start out deferred.
                    list.AddRange(tempList);
                    tempList.Clear();
                    tempList.AddRange(result.Skip(1));
                }

                // if no Shapes to boolean op with
                if (list.Count == 0)
                {
                    // No shapes are left to test against lastRemainder, so it is final.
                    retList.Add(lastRemainder);

                    if (tempList.Count <= 1)
                    {
                        // all remaining shapes are separate
                        retList.AddRange(tempList);
                        return retList;
                    }
                    else
                    {
                        // loop again
                        list.AddRange(tempList);
                        tempList.Clear();
                        lastRemainder = list.First();
                        list.Remove(lastRemainder);
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Holes are nested with the outlined path without being offset, and only the first
        /// resulting shape is returned.
        /// </summary>
        public Shape Outline(double offset, SegPath.OutlineDirection direction, bool keepInnerLines, 
            LineJoin lineJoin, double miterLimit = 10.0)
        {
            var retShape = Path.Outline(offset, direction, keepInnerLines, lineJoin, miterLimit);
            var nPath = new NestedPath(true);
            nPath.Nest(retShape);
            nPath.Nest(Holes);
            nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
            nPath.UnNest();
            return nPath.ToShapes().FirstOrDefault();
        }

        public Shape Expand(double offset, bool keepInnerLines, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10.0, 
            LineCaps startCap = LineCaps.Flat, LineCaps endCap = LineCaps.Flat)
        {
            var retShape = Path.Expand(offset, keepInnerLines, lineJoin, miterLimit, startCap, endCap);

            // An open path has no holes to combine, so its expansion is returned directly.
            if (!Path.Closed)
                return retShape;

            var nPath = new NestedPath(true);
            nPath.Nest(retShape);
            nPath.Nest(Holes);
            nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
            nPath.UnNest();
            return nPath.ToShapes().FirstOrDefault();
        }

        /// <summary>
        /// A contraction can split the outer path into pieces, so every resulting shape is returned
        /// rather than only the first.
        /// </summary>
        public List<Shape> Contract(double offset, bool keepInnerLines, LineJoin lineJoin = LineJoin.Miter, double miterLimit = 10.0)
        {
            var nPath = new NestedPath(Path.Contract(offset, keepInnerLines, lineJoin, miterLimit), true);
            nPath.Nest(Holes);
            nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
            nPath.UnNest();
            return nPath.ToShapes();
        }

        public List<Shape> Untangle(SegPath.PointInsideRule rule, bool keepInnerLines)
        {
            var nestedPaths = Path.Untangle(rule, keepInnerLines);

            // A null result from SegPath.Untangle is passed through as null.
            if (nestedPaths == null)
                return null;

            var nPath = new NestedPath(nestedPaths, true);
            nPath.Nest(Holes);
            // Only closed paths can become holes; open paths stay outer paths whatever their
            // depth.
            nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd && np.Path.Closed, true);
            nPath.UnNest();
            return nPath.ToShapes();
        }

        public enum ShapePurify
        {
            Before,
            After
        }

        /// <summary>
        /// Turns a stroked or filled path into shapes tagged by kind, in one of four ways: an open
        /// path, an unfilled closed path, a filled path whose fill matches its stroke, and a filled
        /// path with a separate stroke. Each way catches its own exceptions, so a failure returns
        /// whatever shapes were already added, which may be none.
        /// </summary>
        public List<Shape> Purify(double width, bool filled, bool fillEQline, LineJoin lineJoin, double miterLimit, 
            LineCaps startCap, LineCaps endCap)
        {
            var retShapes = new List<Shape>();

            if (!Path.Closed)
            {
                try
                {
                    // Expand receives width / 2 here, while the Outline calls below receive width
                    // itself.
                    var nShape = Path.Expand(width / 2, true, lineJoin, miterLimit, startCap, endCap);
                    nShape.Tag = true;
                    retShapes.Add(nShape);
                }
                catch (Exception) { }
            }
            else if (!filled)
            {
                try
                {
                    var nShape = Path.Outline(width, true, lineJoin, miterLimit);
                    nShape.Tag = true;
                    retShapes.Add(nShape);

                    foreach (SegPath h in Holes)
                    {
                        nShape = h.Outline(width, true, lineJoin, miterLimit);
                        nShape.Tag = true;
                        retShapes.Add(nShape);
                    }
                }
                catch (Exception) { }
            }
            else if (fillEQline)
            {
                try
                {
                    // The outer path is expanded with flat caps, and each hole is contracted by
                    // the same half width. Nesting then cuts the shrunken holes out of the
                    // expanded outline.
                    var nShape = Path.Expand(width / 2, false, lineJoin, miterLimit, LineCaps.Flat, LineCaps.Flat);
                    nShape.Tag = false;

                    if (Holes.Count == 0)
                    {
                        nShape.Tag = true;
                        retShapes.Add(nShape);
                    }
                    else
                    {
                        var nPath = new NestedPath(true);
                        nPath.Nest(nShape);

                        foreach (SegPath h in Holes)
                        {
                            var cList = h.Contract(width / 2, false, lineJoin, miterLimit);
                            nPath.Nest(cList);
                        }
                        nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
                        nPath.UnNest();

                        nShape = nPath.ToShapes().First();
                        nShape.Tag = true;
                        retShapes.Add(nShape);
                    }
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    var nShape = Path.Outline(width, true, lineJoin, miterLimit);
                    nShape.Tag = true;
                    retShapes.Add(nShape);

                    if (Holes.Count == 0)
                    {
                        // Without original holes, the regions enclosed by the outline's own holes
                        // become separate shapes tagged false, and the outline keeps no holes.
                        retShapes.AddRange(nShape.Holes.Select(p => new Shape(p) { Tag = false }));
                        nShape.Holes = new List<SegPath>();
                    }
                    else
                    {
                        // The outline's inner holes are cloned into candidate fill shapes. Each
                        // original hole's outline is added as a stroke shape, and its path is also
                        // nested, so parity carves the hole strokes out of the fill regions.
                        var cList = nShape.Holes.Select(p => new Shape(p.Clone())).ToList();
                        var nPath = new NestedPath(cList, true);

                        foreach (SegPath h in Holes)
                        {
                            var ns = h.Outline(width, true, lineJoin, miterLimit);
                            ns.Tag = true;
                            retShapes.Add(ns);

                            nPath.Nest(ns.Path.Clone());
                        }
                        nPath.DoAllPathsEvenOdd((np, odd) => np.Hole = !odd, true);
                        nPath.UnNest();
                        cList = nPath.ToShapes();
                        cList.ForEach(s => s.Tag = false);
                        retShapes.AddRange(cList);
                    }
                }
                catch (Exception) { }
            }

            return retShapes;
        }

        /// <summary>
        /// Builds a regular polygon, a star, or a circle when sides is below 3, centred on the
        /// origin, and optionally rounds the corners and adds a central bore hole.
        /// </summary>
        public static Shape RegularPoly(int sides, double radius, double starRadius, double cornerRadius, 
            double boreHoleDiameter, out Vector2 RadiusPoint, out Vector2 StarRadiusPoint)
        {
            SegPath sp;

            if (sides >= 3)
            {
                sp = new SegPath();
                // Angles are in degrees. For sides = 4, the step is 90 and the start is 45 − 90 =
                // −45, so vertices fall at −45, 45, 135, 225 and 315, closing back on the first.
                double intAngle = 360.0 / sides;
                double currAngle = intAngle / 2.0 - 90.0;
                int maxPts = sides;

                // A star halves the angular step and doubles the vertex count, so points alternate
                // between the two radii: even i uses radius, odd i uses starRadius.
                if (starRadius > 0.0)
                {
                    intAngle /= 2.0;
                    maxPts *= 2;
                }

                var lastPoint = Vector2.FromAngle(currAngle) * radius;
                RadiusPoint = lastPoint;
                var radii = new double[] { radius, starRadius > 0.0 ? starRadius : radius };

                for (int i = 1; i <= maxPts; i++)
                {
                    currAngle += intAngle;

                    Vector2 nextPoint = Vector2.FromAngle(currAngle) * radii[i & 1];
                    sp.AddLast(new Line(lastPoint, nextPoint));
                    lastPoint = nextPoint;
                }

                sp.Closed = true;
                // For a star, this is the first inner vertex; for a plain polygon, it is the
                // midpoint of the first edge.
                StarRadiusPoint = starRadius > 0.0 ? sp.First.EndPoint : sp.First.Chord.MidPoint;

                // Do corner rounding here
                if (cornerRadius > 0.0 && cornerRadius <= sp.First.Length / 2)
                    sp.RoundCorners(cornerRadius);
            }
            else
            {
                var circle = new EllipticalArc(Vector2.Zero, radius, DIR.CCW);
                sp = new SegPath(circle) { Closed = true };
                StarRadiusPoint = Vector2.Zero;
                RadiusPoint = new Vector2(radius, 0);
            }

            var shape = new Shape(sp);

            if (boreHoleDiameter > 0.0)
            {
                // The bore hole is a counter-clockwise circle at the origin, with its radius taken
                // as half the given diameter.
                var shapePath = new SegPath(new EllipticalArc(Vector2.Zero, boreHoleDiameter / 2.0, DIR.CCW)) { Closed = true };
                shape.Holes.Add(shapePath);
            }

            return shape;
        }
    }

    public class Spline
    {
        public List<Vector2> Points;
        public List<double> Knots;
        public List<double> Weights;

        public int NPoints => Points.Count;
        public int NKnots => Knots.Count;
        /// <summary>
        /// Degree follows from the counts: for example, 4 control points and 8 knots give 8 − 4 − 1
        /// = 3.
        /// </summary>
        public int Degree => NKnots - NPoints - 1;
        public int Order => Degree + 1;

        public Spline(IEnumerable<Vector2> ctrlPts, IEnumerable<double> knots)
        {
            Points = new List<Vector2>(ctrlPts);
            Knots = new List<double>(knots);
        }

        /// <summary>
        /// t runs from 0 to 1 and is mapped onto the valid knot range. Missing weights are filled
        /// in with 1.0 on first use, which changes the Weights field.
        /// </summary>
        public Vector2 Interpolate(double t)
        {
            if (Degree < 1)
                throw new Exception("degree must be at least 1 (linear)");

            if (Degree > NPoints - 1)
                throw new Exception("degree must be less than or equal to point count - 1");

            if (Weights == null)
                Weights = Enumerable.Repeat(1.0, NPoints).ToList();

            int[] domain = new int[] { Degree, NKnots - 1 - Degree };

            // Get domain bounds
            var low = Knots[domain[0]];
            var high = Knots[domain[1]];

            // With knots {0,0,0,0,1,1,1,1} and degree 3, the domain indices are 3 and 4, so low is
            // 0, high is 1, and t is left unchanged.
            t = t * (high - low) + low;
           
            if (t < low || t > high)
                throw new Exception("out of bounds");

            // Find s (the spline segment containing t)
            int s;
            // If no span matches, s stays at domain[1].
            for (s = domain[0]; s < domain[1]; s++)
            {
                if (t >= Knots[s] && t <= Knots[s + 1])
                    break;
            }

            // Each point is multiplied by its weight, and the weight is kept in z, so that de
            // Boor's affine steps also work for rational splines.
            Vector3[] v = new Vector3[NPoints];
            for (int i = 0; i < NPoints; i++)
            {
                v[i] = new Vector3(Points[i] * Weights[i]);
                v[i].z = Weights[i];
            }

            // Compute points for Blossom
            for (int l = 1; l <= Degree + 1; l++)
            {
                // i runs downward so that v[i - 1] still holds the previous level's value when
                // v[i] is overwritten.
                for (int i = s; i > s - Degree - 1 + l; i--)
                {
                    double alpha = (t - Knots[i]) / (Knots[i + Degree + 1 - l] - Knots[i]);
                    v[i] = (1.0 - alpha) * v[i - 1] + alpha * v[i];
                }
            }

            // Dividing by the accumulated weight projects the homogeneous result back to 2D.
            return (Vector2)v[s] / v[s].z;
        }

        /// <summary>
        /// Samples the spline evenly in t and restarts with more samples whenever two consecutive
        /// points are more than epsilon apart. The final samples are then fitted to curves within
        /// epsilon.
        /// </summary>
        public IEnumerable<Curve> CurveApproximation(double epsilon)
        {
            int numSegs = 100;
            List<Vector2> plots;
            bool errorLoop;

            do
            {
                errorLoop = false;
                plots = new List<Vector2>();

                for (int i = 0; i <= numSegs; i++)
                {
                    Vector2 nPoint = Interpolate((double)i / numSegs);

                    double dist = (plots.Count > 0) ? nPoint.DistanceTo(plots.Last()) : 0.0;

                    if (dist > epsilon)
                    {
                        // The sample count grows in proportion to the gap: for example, 100
                        // samples with a gap of 0.05 and epsilon 0.01 become 500 + 10 = 510.
                        numSegs = (int)Math.Ceiling(numSegs * dist / epsilon) + 10;
                        errorLoop = true;
                        break;
                    }
                    else
                        plots.Add(nPoint);
                }
            } while (errorLoop);

            return CurveFitting.FitCurve(plots, epsilon);
        }
    }
}
