/*
 * Wraps a native task handle: FromHandle builds the wrapper and registers it with MFTaskManager,
 * Join gets the native error code and unregisters, Stop forwards a stop request, and Dispose
 * deletes the native task once. The constructor hands native code a function pointer to the
 * verbose progress method, which prints progress to the console.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    public class MFTask : SharedObject, IMFTask
    {
        [DllImport("BevelComponents.dll")]
        private static extern void MFTask_Stop(IntPtr Task);

        [DllImport("BevelComponents.dll")]
        private static extern BrivaNixErrorCode MFTask_Join(IntPtr Task);

        [DllImport("BevelComponents.dll")]
        private static extern void MFTask_Delete(IntPtr task);

        [DllImport("BevelComponents.dll")]
        private static extern int MFTask_RegisterProgressCallback(IntPtr task, IntPtr callback);

        [DllImport("BevelComponents.dll")]
        private static extern int MFTask_RegisterVerboseProgressCallback(IntPtr task, IntPtr callback);

        private ProgressCallback progressReported;
        private ProgressMessageCallback progressReportedVerbose;

        /// <summary>
        /// Private so every wrapper is built through FromHandle and registered; only the verbose
        /// callback is handed to native code.
        /// </summary>
        private MFTask(IntPtr _object) : base(_object)
        {
            progressReported = new ProgressCallback(ProgressReported);
            progressReportedVerbose = new ProgressMessageCallback(ProgressReported);

            // This ensures that the delegate that is passed to the C# will not be garbage collected.
            MFTask_RegisterVerboseProgressCallback(this._object,
                Marshal.GetFunctionPointerForDelegate(progressReportedVerbose));
        }

        internal static MFTask FromHandle(IntPtr _object)
        {
            var taskToAdd = new MFTask(_object);
            MFTaskManager.RegisterCurrentTask(taskToAdd);
            return taskToAdd;
        }

        public void Stop()
        {
            MFTask_Stop(this._object);
        }

        /// <summary>
        /// Unregisters after the native join returns, whatever the error code; the native task
        /// stays allocated until Dispose.
        /// </summary>
        public BrivaNixErrorCode Join()
        {
            var errorCode = MFTask_Join(this._object);
            MFTaskManager.UnregisterTask(this);
            return errorCode;
        }

        public void ProgressReported(float value)
        {
            // Prints the scaled float as is, e.g. 0.5 as "Progress: 50%"; other fractions keep
            // their decimals.
            Console.WriteLine("Progress: " + (100 * value).ToString() + "%");
        }
        private delegate void ProgressCallback(float value);
        private delegate void ProgressMessageCallback(float value, string message);

        public void ProgressReported(float value, string message)
        {
            // Convert.ToInt32 rounds to the nearest whole percent, halves to even, e.g. 0.333
            // prints "Progress: 33%, " followed by the message.
            Console.WriteLine("Progress: " + Convert.ToInt32(100 * value).ToString() + "%, " + message);
        }

        #region IDisposable Support
        // Logic behind implementing IDisposable (https://stackoverflow.com/questions/49166005/ienumerable-how-to-implement-dispose-to-free-unmanaged-resources)
        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Zeroing _object after the delete makes a second call skip the native delete.
                if (_object != System.IntPtr.Zero)
                {
                    MFTask_Delete(_object);
                    _object = System.IntPtr.Zero;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
