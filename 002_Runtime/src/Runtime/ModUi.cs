using System;
using System.Collections.Generic;

namespace DorlaLix.Runtime {

    /// <summary>
    /// Whether one of the mod's windows currently has the cursor, so that clicks and
    /// keys meant for a window are not also acted on in the world.
    ///
    /// Each assembly that owns windows registers its own "is one of my windows open"
    /// check here; the answer is read live every time it is asked, never cached.
    /// </summary>
    public static class ModUi {
        /// <summary>
        /// Registrations are never removed, and adding the same check twice only means it is asked
        /// twice.
        /// </summary>
        static readonly List<Func<bool>> Blockers = new List<Func<bool>>();

        /// <summary>
        /// Registers one owner's "is one of my windows open" question. Nothing in the
        /// rule below has to change for one more window to count.
        /// </summary>
        public static void AddBlocker(Func<bool> isOpen) { Blockers.Add(isOpen); }

        /// <summary>
        /// True when any registered check reports an open window. A check that
        /// throws is treated as not blocking.
        /// </summary>
        public static bool BlocksGame {
            get {
                foreach (var blocks in Blockers) {
                    // The checks after the first one that reports an open window are not asked.
                    try { if (blocks()) return true; } catch { }
                }
                return false;
            }
        }
    }
}
