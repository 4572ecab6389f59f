/*
 * Tracks a plotter cursor in integer device coordinates and converts between world and device
 * space through a matrix and its precomputed inverse. PlotDevice's Step and MoveTo update its
 * PlotCursor field in place, each saving the previous cursor and step first. WorldCursor maps the
 * current cursor back to world space.
 */
namespace QuavaFen {
    public struct PlotCursor {

        public Vector3l Cursor { get; private set; }
        public Vector3l StepDir { get; private set; }
        public Vector3l LastCursor { get; private set;}
        public Vector3l LastStepDir { get; private set; }

        /// <summary>
        /// Returns a copy of the updated struct; calling this on a field mutates the field itself.
        /// </summary>
        public PlotCursor Step(Vector3l stepDir) {
            LastStepDir = StepDir;
            LastCursor = Cursor;
            StepDir = stepDir;
            Cursor += stepDir;
            return this;
        }

        /// <summary>
        /// StepDir becomes the difference from the old cursor, so a jump is recorded like a single
        /// step.
        /// </summary>
        public PlotCursor MoveTo(Vector3l v) {
            LastStepDir = StepDir;
            LastCursor = Cursor;
            StepDir = v - Cursor;
            Cursor = v;
            return this;
        }
    }

    public class PlotDevice {

        public PlotCursor PlotCursor;

        public Vector3 WorldCursor => InverseTransformPoint(PlotCursor.Cursor);

        Matrix2 xform;
        Matrix2 xformInv;

        public PlotDevice() {
            this.xform = new Matrix2();
            this.xformInv = new Matrix2();
            // Places the cursor at Vector3l.MaxValue before any real move.
            this.PlotCursor.MoveTo(Vector3l.MaxValue);
        }

        public PlotDevice(Matrix2 m) {
            this.xform = m.Clone();
            this.xformInv = m.Clone();
            // The inverse is computed once here, so the inverse transforms need no per-call
            // inversion.
            xformInv.Invert();
            this.PlotCursor.MoveTo(Vector3l.MaxValue);
        }

        public virtual PlotCursor Step(Vector3l stepDir) {
            return PlotCursor.Step(stepDir);
        }

        public virtual PlotCursor MoveTo(Vector3l v) {
            return PlotCursor.MoveTo(v);
        }

        public virtual void ValidateCursor(Vector3l v) {
            return;
        }

        public virtual Vector3l TransformPoint(Vector3 v) {
            return (Vector3l)((Vector2)v).TransformPoint(xform);
        }

        public virtual Vector3l TransformVector(Vector3 v) {
            return (Vector3l)((Vector2)v).TransformVector(xform);
        }

        public virtual Vector3 InverseTransformPoint(Vector3l v) {
            return ((Vector2)v).TransformPoint(xformInv);
        }

        public virtual Vector3 InverseTransformVector(Vector3l v) {
            return ((Vector2)v).TransformVector(xformInv);
        }
    }
}
