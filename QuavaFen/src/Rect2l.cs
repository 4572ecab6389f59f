/*
 * Holds an axis-aligned rectangle as two 64-bit integer corners, Min and Max, and derives edges,
 * location, size, width and height from them. Starting from Empty and calling Enclose for each
 * point grows the rectangle into the bounding box of those points. Contains tests inclusive
 * bounds.
 */
using System;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// Rect2l
    /// Use for rectangles with long (64-bit) integer values
    ///     - "Left" is starting x (Min.x); "Right" is ending x (Max.x)
    ///     - "Top" is starting y (Min.y); "Bottom" is ending y (Max.y)
    /// </summary>
    public struct Rect2l {
        public Vector2l Min;
        public Vector2l Max;

        public Rect2l(Vector2l min, Vector2l max) {
            Min = min;
            Max = max;
        }

        public Rect2l(Rect2 rc) {
            // Each corner of the Rect2 is converted separately by Vector2l's explicit cast.
            Min = (Vector2l)rc.Min;
            Max = (Vector2l)rc.Max;
        }

        public static Rect2l Empty {
            get {
                // The corners start inverted, so the first Enclose call replaces both of them: for
                // example, Enclose((3,4)) yields (3,4)-(3,4).
                return new Rect2l(Vector2l.MaxValue, Vector2l.MinValue);
            }
        }

        public Vector2l Location {
            get {
                return Min;
            }
        }

        public Vector2l Size {
            get {
                // Size is the corner difference, so (1,1)-(4,3) gives (3,2), and a rectangle with
                // equal corners has size zero.
                return Max - Min;
            }
        }

        public long Left {
            get {
                return Min.x;
            }
            set {
                Min.x = value;
            }
        }
        public long Right {
            get {
                return Max.x;
            }
            set {
                Max.x = value;
            }
        }

        public long Bottom {
            get {
                return Max.y;
            }
            set {
                Max.y = value;
            }
        }
        public long Top {
            get {
                return Min.y;
            }
            set {
                Min.y = value;
            }
        }

        public long Width {
            get {
                return Size.x;
            }
            set {
                // Min stays fixed and only Max moves. A negative value puts Max.x before Min.x.
                Max.x = Min.x + value;
            }
        }
        public long Height {
            get {
                return Size.y;
            }
            set {
                Max.y = Min.y + value;
            }
        }

        public void Enclose(Vector2l v) {
            if (Min.x > v.x) {
                Min.x = v.x;
            }
            if (Max.x < v.x) {
                Max.x = v.x;
            }

            if (Min.y > v.y) {
                Min.y = v.y;
            }
            if (Max.y < v.y) {
                Max.y = v.y;
            }
        }

        public bool Contains(Vector2l v) {
            // All four edges are inclusive, since !(v.y > Max.y) equals v.y <= Max.y.
            return v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && !(v.y > Max.y);
        }

        public bool Contains(Rect2l r) {
            // Checking the two corners is enough only when r has Min at or below Max on both axes.
            return this.Contains(r.Min) && this.Contains(r.Max);
        }

        /// <summary>
        /// returns string of type: "(Min)-(Max)"
        /// </summary>
        public override string ToString() {
            return string.Format("({0})-({1})", this.Min, this.Max);
        }
    }
}
