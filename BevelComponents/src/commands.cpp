// The undo/redo stack (CommandManager_, CommandResult_ exports) and the point-status command.
#include "scene.h"

#include <deque>

namespace
{
// What undo or redo hands back: the command's code and, for point statuses with UI, the slider
// values.
struct CommandResult
{
    CommandCode code;
    std::array<float, 4> values{};
};

// Command code runs with no lock held: it locks scenes and notifies observers.
std::mutex stackMutex;
std::vector<std::unique_ptr<Command>> undoStack;
std::vector<std::unique_ptr<Command>> redoStack;

CommandResult* Run(std::vector<std::unique_ptr<Command>>& from, std::vector<std::unique_ptr<Command>>& to, bool undo)
{
    std::unique_ptr<Command> command;
    {
        std::lock_guard<std::mutex> lock(stackMutex);
        if (from.empty())
        {
            return new CommandResult{undo ? CommandCode::NoUndoPossible : CommandCode::NoRedoPossible};
        }
        command = std::move(from.back());
        from.pop_back();
    }
    auto result = new CommandResult{command->Code()};
    try
    {
        if (undo)
        {
            command->Undo();
        }
        else
        {
            command->Redo();
        }
    }
    catch (...)
    {
        result->code = CommandCode::Exception;
        return result;
    }
    command->UIValues(undo, result->values);
    std::lock_guard<std::mutex> lock(stackMutex);
    to.push_back(std::move(command));
    return result;
}

// Destroys commands outside the lock: a delete command frees the graphic it holds.
void Drop(std::vector<std::unique_ptr<Command>> dropped)
{
    dropped.clear();
}
}

void PushCommand(std::unique_ptr<Command> command)
{
    std::vector<std::unique_ptr<Command>> dropped;
    {
        std::lock_guard<std::mutex> lock(stackMutex);
        undoStack.push_back(std::move(command));
        dropped.swap(redoStack);
    }
    Drop(std::move(dropped));
}

void ClearCommands()
{
    std::vector<std::unique_ptr<Command>> dropped;
    {
        std::lock_guard<std::mutex> lock(stackMutex);
        dropped.swap(undoStack);
        for (auto& command : redoStack)
        {
            dropped.push_back(std::move(command));
        }
        redoStack.clear();
    }
    Drop(std::move(dropped));
}

void DropCommandsUsing(const Graphic* graphic)
{
    std::vector<std::unique_ptr<Command>> dropped;
    {
        std::lock_guard<std::mutex> lock(stackMutex);
        for (auto* stack : {&undoStack, &redoStack})
        {
            auto kept = std::stable_partition(stack->begin(), stack->end(), [graphic](const std::unique_ptr<Command>& c) {
                return !c->Uses(graphic);
            });
            std::move(kept, stack->end(), std::back_inserter(dropped));
            stack->erase(kept, stack->end());
        }
    }
    Drop(std::move(dropped));
}

// ---- PointStatusCommand ----

PointStatusCommand::PointStatusCommand(std::vector<StatusChange> changes) : changes(std::move(changes)) {}

PointStatusCommand::PointStatusCommand(std::vector<StatusChange> changes, std::array<float, 4> uiBefore, std::array<float, 4> uiAfter)
    : changes(std::move(changes)), withUI(true), uiBefore(uiBefore), uiAfter(uiAfter) {}

CommandCode PointStatusCommand::Code() const
{
    return withUI ? CommandCode::ChangePointStatusWithUI : CommandCode::ChangePointStatus;
}

namespace
{
// Puts one side of each change back and notifies Cleaned when a cleaned point is involved, else
// Selection.
void Apply(std::vector<StatusChange>& changes, bool before)
{
    for (StatusChange& change : changes)
    {
        const std::vector<PointStatus>& from = before ? change.after : change.before;
        const std::vector<PointStatus>& to = before ? change.before : change.after;
        bool cleaned = false;
        {
            std::unique_lock<std::recursive_mutex> lock;
            if (change.cloud->scene)
            {
                lock = std::unique_lock<std::recursive_mutex>(change.cloud->scene->mutex);
            }
            for (size_t i = 0; i < from.size() && i < to.size(); ++i)
            {
                cleaned = cleaned || (from[i] != to[i] && (from[i] == PointStatus::Cleaned || to[i] == PointStatus::Cleaned));
            }
            change.cloud->statuses = to;
        }
        MarkProjectChanged();
        change.cloud->Notify(cleaned ? ObservableProperty::PointStatuses_Cleaned : ObservableProperty::PointStatuses_Selection);
    }
}
}

void PointStatusCommand::Undo()
{
    Apply(changes, true);
}

void PointStatusCommand::Redo()
{
    Apply(changes, false);
}

bool PointStatusCommand::UIValues(bool afterUndo, std::array<float, 4>& values) const
{
    if (withUI)
    {
        values = afterUndo ? uiBefore : uiAfter;
    }
    return withUI;
}

bool PointStatusCommand::Uses(const Graphic* graphic) const
{
    for (const StatusChange& change : changes)
    {
        if (change.cloud == graphic)
        {
            return true;
        }
    }
    return false;
}

// ---- Exports ----

namespace
{
int stackHandle;
}

BEVEL_API void* CommandManager_Instance()
{
    return &stackHandle;
}

BEVEL_API void CommandManager_DeleteInstance()
{
    ClearCommands();
}

BEVEL_API CommandResult* CommandManager_Undo()
{
    return Run(undoStack, redoStack, true);
}

BEVEL_API CommandResult* CommandManager_Redo()
{
    return Run(redoStack, undoStack, false);
}

BEVEL_API int32_t CommandManager_UndoCount()
{
    std::lock_guard<std::mutex> lock(stackMutex);
    return static_cast<int32_t>(undoStack.size());
}

BEVEL_API int32_t CommandManager_RedoCount()
{
    std::lock_guard<std::mutex> lock(stackMutex);
    return static_cast<int32_t>(redoStack.size());
}

BEVEL_API int32_t CommandResult_GetCode(CommandResult* result)
{
    return static_cast<int32_t>(result ? result->code : CommandCode::Exception);
}

BEVEL_API void CommandResult_Delete(CommandResult* result)
{
    delete result;
}

BEVEL_API float CommandResultWithUIValues_AutoClean(CommandResult* result)
{
    return result ? result->values[0] : 0.0f;
}

BEVEL_API float CommandResultWithUIValues_CropTop(CommandResult* result)
{
    return result ? result->values[1] : 0.0f;
}

BEVEL_API float CommandResultWithUIValues_CropBottom(CommandResult* result)
{
    return result ? result->values[2] : 0.0f;
}

BEVEL_API float CommandResultWithUIValues_CropRadius(CommandResult* result)
{
    return result ? result->values[3] : 0.0f;
}
