/*
 * Keeps a table of debug switches, one per value of each registered enum, and saves the
 * switched-on names as a comma-separated list in application settings. Register, ShowIf, Show,
 * Assert and Fail are compiled away outside DEBUG builds, and the last four have empty bodies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace QuavaFen {
    public static class dbg {
        #region Enum Watcher

        // Flags "<Enum>_<Value>" of the registered enums; the set ones persist under "DebugFlags" in AppSettings.
        static readonly Dictionary<string, bool> _Flags = new Dictionary<string, bool>();
        static HashSet<string> _SavedFlags;
        /// <summary>
        /// Loaded once on first use; a missing setting counts as an empty list and empty entries
        /// are dropped.
        /// </summary>
        static HashSet<string> SavedFlags => _SavedFlags ?? (_SavedFlags = new HashSet<string>(
            (AppSettings.SettingsHolder["DebugFlags"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));

        [Conditional("DEBUG")]
        public static void Register(params Type[] types) {
            // Names already present keep their current value; only new ones are seeded from the
            // saved set.
            foreach (var t in types)
                foreach (var name in Enum.GetNames(t))
                    if (!_Flags.ContainsKey(t.Name + "_" + name))
                        _Flags[t.Name + "_" + name] = SavedFlags.Contains(t.Name + "_" + name);
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while flags change.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, bool>> Flags => _Flags.ToList();

        /// <summary>
        /// Takes any name, registered or not, and updates the saved set at once; it reaches the
        /// settings store only when SaveDebugFlags runs.
        /// </summary>
        public static void SetFlag(string name, bool value) {
            _Flags[name] = value;
            if (value)
                SavedFlags.Add(name);
            else
                SavedFlags.Remove(name);
        }

        public static void SaveDebugFlags() {
            AppSettings.SettingsHolder["DebugFlags"] = string.Join(",", SavedFlags);
            AppSettings.SettingsHolder.Save();
        }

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
