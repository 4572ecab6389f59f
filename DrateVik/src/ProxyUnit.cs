/*
 * Stands in for another unit that is built on demand. GetBackingUnit supplies that unit, and the
 * BackingUnit getter caches it and makes the proxy its parent. Drawing, paths, polygons, bounds
 * and hit distance are all forwarded to the cached unit. The proxy keeps its own placement matrix,
 * Xform, which is persisted through XformElements. Any property change that
 * Unit.PhysicalPropertyChange reports as physical drops the cache, so the next access rebuilds it
 * from current state. For selection the proxy is a single leaf: it has no indexable children,
 * accepts no nested units and returns itself from hits and marquee selection.
 */
using QuavaFen;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DrateVik {
    public abstract class ProxyUnit : Unit {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected Unit _BackingUnit;
        public Unit BackingUnit {
            get {
                // Null means not built yet or invalidated; building also links the new unit's
                // Parent to this proxy.
                if (_BackingUnit == null) {
                    _BackingUnit = GetBackingUnit();
                    _BackingUnit.Parent = this;
                }
                return _BackingUnit;
            }
        }

        public abstract Unit GetBackingUnit();

        /// <summary>
        /// The target is cast to ProxyUnit and receives Xform.Clone() rather than this proxy's
        /// matrix object.
        /// </summary>
        public override Unit CopySettings(Unit unit) {
            base.CopySettings(unit);
            (unit as ProxyUnit).Xform = Xform.Clone();
            return unit;
        }
        /// <summary>
        /// A proxy exposes no indexable children, so both index lookups throw.
        /// </summary>
        public override int ChildIndex(object child) {
            throw new ArgumentException("ChildIndex: invalid call");
        }
        public override object ChildFromIndex(int inx) {
            throw new ArgumentException("ChildFromIndex: invalid call");
        }

        protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null, bool persistent = true) {
            // The cache is cleared before listeners are notified, so a listener that reads
            // BackingUnit gets a unit rebuilt from the new state.
            if (Unit.PhysicalPropertyChange(propertyName)) {
                _BackingUnit = null;
            }
            base.RaisePropertyChanged(propertyName, persistent);
        }
        public override void OnSubChange(object sender, string propertyName, bool persistent) {
            // Changes from sub-units are raised again on this proxy with a "Units." prefix, so
            // they also go through the physical-change test.
            this.RaisePropertyChanged("Units." + propertyName, persistent);
        }

        public override bool ContainedBy(Poly poly,bool allowBoundary  = false) {
            // True only if every first-level polygon of the backing unit lies in poly; a backing
            // unit with no polygons gives true, since All on an empty sequence is true.
            return BackingUnit.FirstPolys().All(p => p.ContainedBy(poly,allowBoundary));
        }

        /// <summary>
        /// Nothing can be nested inside a proxy.
        /// </summary>
        public override bool NestUnit(Unit unit, bool allowBoundary =true) {
            return false;
        }

        public override void OnDraw(Unit.RenderContext rc) {
            BackingUnit.Draw(rc);
        }

        public override void DrawHighlight(DrawContext dc, int level) {
            BackingUnit.DrawHighlight(dc,level);
        }

        public override void BuildPath(GraphicsPath path) {
            BackingUnit.BuildPath(path);
        }

        public override IEnumerable<Poly> FirstPolys() {
            return BackingUnit.FirstPolys();
        }

        public override IEnumerable<Poly> AllPolys() {
            return BackingUnit.AllPolys();
        }

        /// <summary>
        /// Only the proxy itself is listed, not the units inside its backing unit.
        /// </summary>
        public override IEnumerable<Unit> AllUnits() {
            yield return this;
        }


        public override Rect2 Bounds {
            get {
                return BackingUnit.Bounds;
            }
        }
        public override Rect2 VisibleBounds {
            get {
                // A hidden proxy reports empty visible bounds whatever its backing unit holds.
                if (!Visible) return Rect2.Empty;
                return BackingUnit.VisibleBounds;
            }
        }
        /// <summary>
        /// Persisted form of Xform: reading returns its elements, and writing replaces the matrix
        /// with one built from the array.
        /// </summary>
        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected double[] XformElements {
            get {
                return Xform.Elements;
            }
            set {
                Xform = new Matrix2(value);
            }
        }

        protected Matrix2 Xform { get; set; } = new Matrix2();
        public override void Transform(Matrix2 mat) {
            // The base transform runs first, then Xform is multiplied by the same matrix, and a
            // change is raised with a null property name.
            base.Transform(mat);
            Xform.Multiply(mat, true);
            RaisePropertyChanged(null);
        }
        public void ResetTransform() {
            // Goes back to a new default matrix and raises an "Xform" change.
            Xform = new Matrix2();
            RaisePropertyChanged("Xform");
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override Vector2 Center {
            get {
                return Xform.Translation;
            }
            set {
                // Moves by the difference from the current translation; for example, Center (2,3)
                // set to (5,3) calls Translate with (3,0).
                Translate(value - Center);
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override Vector2 RotationVector {
            get {
                return Vector2.FromAngle(Xform.Rotation);
            }
            set {
                // Rotates about Center by the gap between the requested direction and the current
                // rotation, rounded to three decimals; a current rotation of 0.5 and a requested
                // polar angle of 1.2 give 0.7.
                var angle = value.PolarAngle - Xform.Rotation;
                angle = Math.Round(angle, 3);
                RotateAt(angle, Center);
            }
        }

        public override List<ControlVertex> Controls() {
            // Three handles, each reading and writing through a property: translate on Center,
            // rotate on RotationVector and scale on XExtent.
            return new List<ControlVertex>() {
                new ControlVertex(
                    ControlTypes.Translate,ControlIcons.Plus,
                    () => Center,
                    (v) => Center = v
                ), new ControlVertex(
                    ControlTypes.Rotate,ControlIcons.Rotate,
                    () => RotationVector,
                    (v) => RotationVector = v
                ), new ControlVertex(
                    ControlTypes.Scale,ControlIcons.Circle,
                    () => XExtent,
                    (v) => XExtent = v
                )
            };
        }

        public override double NearestHit(Vector2 point, out object selectable, double maxDistance, bool ignoreVisibility = true) {
            // Visibility counts only when ignoreVisibility is false; a hidden proxy then misses
            // with double.MaxValue.
            if (!Visible && !ignoreVisibility) {
                selectable = null;
                return double.MaxValue;
            }
            // The distance comes from the backing unit, but the object it selects is discarded, so
            // a hit selects the proxy as a whole.
            double dist = BackingUnit.NearestHit(point, out object _, maxDistance, ignoreVisibility);
            selectable = this;
            return dist;
        }

        public override IEnumerable<object> MarqueeSelect(Rect2 marquee) {
            // Selected only when the marquee contains the whole Bounds, not on partial overlap.
            if (marquee.Contains(Bounds))
                yield return this;
        }
    }
}
