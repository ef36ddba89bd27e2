/*
 * Event data that carries the BrivaNixCommandReturnCode of an undo or redo, set once by the
 * constructor and exposed read-only through Code.
 */
using System;

namespace BrivaNix
{
    public class UndoRedoEventArgs : EventArgs
    {
        private BrivaNixCommandReturnCode code;
        public UndoRedoEventArgs(BrivaNixCommandReturnCode code)
        {
            Init(code);
        }
        public BrivaNixCommandReturnCode Code => code;
        private void Init(BrivaNixCommandReturnCode code)
        {
            this.code = code;
        }
    }
}
