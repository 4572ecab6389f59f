using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace QuavaFen {
    public static class dbg {
        #region Enum Watcher

        [Conditional("DEBUG")]
        public static void Register(params Type[] ta) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void ShowIf(Enum e, params object[] objects) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Show(params object[] objects) { }

        #endregion

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Assert(bool condition, string msg = "", params object[] objects) { }

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void Fail(string msg, params object[] objects) { }
    }
}
