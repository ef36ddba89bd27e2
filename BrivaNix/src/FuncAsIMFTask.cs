using System;

namespace BrivaNix
{
    public partial class FileExporter
    {
        public partial class FuncAsIMFTask
        {
            /// <summary>
            /// Runs the function with the task's token on the calling thread. True gives No_Error,
            /// false File_Write_Error, a cancellation MFTask_TaskCancelled and any other exception
            /// Exception; the task is unregistered in every case.
            /// </summary>
            public BrivaNixErrorCode Join()
            {
                try
                {
                    return Func(CancellationToken) ? BrivaNixErrorCode.No_Error : BrivaNixErrorCode.File_Write_Error;
                }
                catch (OperationCanceledException)
                {
                    return BrivaNixErrorCode.MFTask_TaskCancelled;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return BrivaNixErrorCode.Exception;
                }
                finally
                {
                    MFTaskManager.UnregisterTask(this);
                }
            }
        }
    }
}
