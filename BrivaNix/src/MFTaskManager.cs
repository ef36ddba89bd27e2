using System.Collections.Generic;

namespace BrivaNix
{
    /// <summary>
    /// Keeps the tasks that are running, from their start until they are joined or stopped.
    /// </summary>
    public static class MFTaskManager
    {
        private static readonly List<IMFTask> tasks = new List<IMFTask>();

        public static IReadOnlyList<IMFTask> CurrentTasks
        {
            get
            {
                lock (tasks)
                {
                    return tasks.ToArray();
                }
            }
        }

        public static void RegisterCurrentTask(IMFTask task)
        {
            lock (tasks)
            {
                tasks.Add(task);
            }
        }

        public static void UnregisterTask(IMFTask task)
        {
            lock (tasks)
            {
                tasks.Remove(task);
            }
        }
    }
}
