// Native tasks: work on its own thread with cancel and progress (Task, MFTask_ exports).
#include "scene.h"

Task* Task::Start(Work work)
{
    Task* task = new Task();
    task->thread = std::thread([task, work]() { task->result = work(*task); });
    return task;
}

Task::~Task()
{
    Stop();
    Join();
}

uint32_t Task::Join()
{
    if (!joined)
    {
        thread.join();
        joined = true;
    }
    return result;
}

void Task::Stop()
{
    cancelled = true;
}

void Task::Progress(float value, const std::string& message)
{
    std::lock_guard<std::mutex> lock(progressMutex);
    reported = true;
    lastValue = value;
    lastMessage = message;
    if (progressCallback)
    {
        progressCallback(value, message.c_str());
    }
}

void Task::SetProgressCallback(ProgressCallback callback)
{
    std::lock_guard<std::mutex> lock(progressMutex);
    progressCallback = callback;
    if (callback && reported)
    {
        callback(lastValue, lastMessage.c_str());
    }
}

BEVEL_API void MFTask_Stop(Task* task)
{
    if (task)
    {
        task->Stop();
    }
}

BEVEL_API uint32_t MFTask_Join(Task* task)
{
    return task ? task->Join() : MFTask_NoTask;
}

BEVEL_API void MFTask_Delete(Task* task)
{
    delete task;
}

BEVEL_API int32_t MFTask_RegisterVerboseProgressCallback(Task* task, Task::ProgressCallback callback)
{
    if (!task)
    {
        return -1;
    }
    task->SetProgressCallback(callback);
    return 0;
}
