/*
 * Event arguments that hold one string collection, which is set at construction and exposed
 * read-only through P0.
 */
using System;
using System.Collections.Generic;

namespace Xam.Plugin.Mixpanel.Android.MPMetrics {
    public class MixpanelTweaksUpdatedEventArgs : EventArgs {
        private ICollection<string> p0;

        /// <summary>
        /// The reference is stored as given, with no copy or null check, so the caller's later
        /// changes show through P0.
        /// </summary>
        public MixpanelTweaksUpdatedEventArgs (ICollection<string> p0) {
            this.p0 = p0;
        }

        public ICollection<string> P0 {
            get {
                return this.p0;
            }
        }
    }
}
