/*
 * Wraps a native command result pointer, reads its return code through native calls and deletes
 * the native object on Dispose. The static GetResultCode lets CommandManager read a code from a
 * raw pointer before any wrapper exists. GetResultCode and the Code property both throw when
 * native code returns a value that BrivaNixCommandReturnCode does not define.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    public class CommandResult : SharedObject, IDisposable
    {
        #region DLL Imports

        [DllImport("BevelComponents.dll")]
        private static extern Int32 CommandResult_GetCode(IntPtr obj);

        [DllImport("BevelComponents.dll")]
        private static extern void CommandResult_Delete(IntPtr obj);
        #endregion

        private bool disposed = false;

        internal CommandResult(IntPtr result) : base(result)
        {
        }

        /// <summary>
        /// Native GetCode, called by CommandManager.
        /// </summary>
        internal static BrivaNixCommandReturnCode GetResultCode(IntPtr p)
        {
            int type = CommandResult_GetCode(p);
            if (Enum.IsDefined(typeof(BrivaNixCommandReturnCode), type))
            {
                return (BrivaNixCommandReturnCode)type;
            }
            else
            {
                throw new Exception("Unknown command return code in DotNet wrapper! " + type);
            }
        }

        #region Properties
        public BrivaNixCommandReturnCode Code
        {
            get
            {
                int type = CommandResult_GetCode(_object);
                if (Enum.IsDefined(typeof(BrivaNixCommandReturnCode), type))
                {
                    return (BrivaNixCommandReturnCode)type;
                }
                else
                {
                    throw new Exception("Command has unknown return value! Value = " + type);
                }
            }
        }
        #endregion

        /// <summary>
        /// Deletes the native object at most once and then zeroes the pointer. The disposed flag
        /// makes repeated Dispose calls harmless, and the disposing argument doesn't change what
        /// runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if(_object != IntPtr.Zero)
                {
                    CommandResult_Delete(_object);
                    _object = IntPtr.Zero;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object, since the native result
            // has already been released.
            GC.SuppressFinalize(this);
        }
    }
}
