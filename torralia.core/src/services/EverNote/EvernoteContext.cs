/*
 * Holds one EverNoteService reference behind a plain get and set property, and it stays null until
 * something assigns it.
 */
using EvernoteLib;
namespace torralia.core.services.EverNote {
    public class EvernoteContext {
        
        private EverNoteService _evernoteService;
        
        public EverNoteService Service {
            get {
                return this._evernoteService;
            }
            set {
                this._evernoteService = value;
            }
        }
    }
}
