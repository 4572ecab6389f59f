using System;

namespace QuavaFen {
    public enum ControlTypes {
        Translate,
        Rotate,
        Scale,
    }

    public enum ControlIcons {
        Plus,
        Rotate,
        Circle,
        Square,
        Diamond,
        Resize,
    }

    /// <summary>
    /// ControlVertex
    /// An editing handle's point on an object: what it does, its icon, and how to read and move the point
    /// </summary>
    public class ControlVertex {
        public ControlTypes ControlType { get; }
        public ControlIcons ControlIcon { get; }
        public Func<Vector2> Get { get; }
        public Action<Vector2> Set { get; }

        public ControlVertex(ControlTypes controlType, ControlIcons controlIcon, Func<Vector2> get, Action<Vector2> set) {
            ControlType = controlType;
            ControlIcon = controlIcon;
            Get = get;
            Set = set;
        }

        /// <summary>
        /// Nothing is stored. Every read calls Get and every write calls Set.
        /// </summary>
        public Vector2 Point {
            get { return Get(); }
            set { Set(value); }
        }

        /// <summary>
        /// Calls Get, so printing reads the current point.
        /// </summary>
        public override string ToString() => $"{ControlType} ({Point})";
    }
}
