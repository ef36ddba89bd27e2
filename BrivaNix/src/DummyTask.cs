/*
 * A task that does no work: it registers with MFTaskManager when constructed, Join returns
 * No_Error at once, and Stop unregisters it.
 */
namespace BrivaNix
{
    public class DummyTask : IMFTask
    {
        public DummyTask()
        {
            MFTaskManager.RegisterCurrentTask(this);
        }

        public BrivaNixErrorCode Join()
        {
            return BrivaNixErrorCode.No_Error;
        }

        public void Stop()
        {
            MFTaskManager.UnregisterTask(this);
        }
    }
}
