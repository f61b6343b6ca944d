using System.Collections.Generic;
namespace torralia.core.configuration {
    /// <summary>
    /// Keeps a dictionary keyed by ID beside the list so removal can find the stored instance by
    /// ID. Only Add and Remove keep the index in step, because they hide rather than override the
    /// base methods.
    /// </summary>
    public class SyncEntryList:List<SyncEntry> {
        public SyncEntryList():base() {
            _index=new Dictionary<long,SyncEntry>();
        }
        private Dictionary<long,SyncEntry> _index;
        /// <summary>
        /// Add a syncEntry to the list.  Override to build search index.
        /// </summary>
        public new void Add(SyncEntry syncEntry) {
            // The index is updated first, so a duplicate ID throws here before the list changes,
            // and list and index stay in step.
            _index.Add(syncEntry.ID,syncEntry);
            base.Add(syncEntry);
        }
        /// <summary>
        /// Remove syncEnry, and update index
        /// </summary>
        public new void Remove(SyncEntry syncEntry) {
            if(syncEntry == null) {
                return;
            }
            if(!_index.ContainsKey(syncEntry.ID)) {
                return;
            }
            // Removes the instance held in the index, not the argument, so a different object
            // carrying the same ID still removes the stored entry.
            base.Remove(_index[syncEntry.ID]);
            _index.Remove(syncEntry.ID);
        }
    }
}
