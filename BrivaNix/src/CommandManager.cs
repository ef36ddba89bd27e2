/*
 * Wraps a native command manager from BevelComponents.dll in a process-wide managed singleton that
 * provides undo, redo and their availability. Undo and Redo each call native code and read the
 * result's return code. They then raise the matching event with that code and only afterwards wrap
 * the native pointer. Point-status changes that carry UI values are wrapped as
 * CommandResultWithUIValues, everything else as CommandResult. Listeners such as BrushSelector use
 * the code in the event to decide whether their cached data is stale. The slider delegate fields
 * are public for other code to assign.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    public class CommandManager
    {
        #region DLL Imports

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CommandManager_Instance();

        [DllImport("BevelComponents.dll")]
        private static extern void CommandManager_DeleteInstance();

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CommandManager_Undo();

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CommandManager_Redo();

        [DllImport("BevelComponents.dll")]
        private static extern int CommandManager_UndoCount();

        [DllImport("BevelComponents.dll")]
        private static extern int CommandManager_RedoCount();

        #endregion

        #region Singleton
        /// <summary>
        /// Created when the type initializes and never replaced; Release deletes the native
        /// instance but leaves this field as it is.
        /// </summary>
        public static readonly CommandManager Instance = new CommandManager();
        #endregion

        #region Events
        public event EventHandler<UndoRedoEventArgs> UndoExecuted;
        public event EventHandler<UndoRedoEventArgs> RedoExecuted;
        #endregion

        #region Command UI Sliders
        public UpdateCleaningSlider UpdateCropRadiusSlider;
        public UpdateCleaningSlider UpdateCropTopSlider;
        public UpdateCleaningSlider UpdateCropBottomSlider;
        public UpdateCleaningSlider UpdateCropAutoCleanSlider;
        #endregion

        #region Methods
        public void Release()
        {
            CommandManager_DeleteInstance();
        }
        #endregion

        #region Properties
        public bool CanUndo
        {
            // Both counts are queried from native code on every read, with nothing cached on the
            // managed side.
            get => CommandManager_UndoCount() > 0;
        }

        public bool CanRedo
        {
            get => CommandManager_RedoCount() > 0;
        }
        #endregion

        /// <summary>
        /// Undo last command. This triggers the UndoExecuted event after the command was executed.
        /// </summary>
        /// <returns>result of the undo</returns>
        public CommandResult Undo()
        {
            IntPtr resultNativeObject = CommandManager_Undo();
            // GetResultCode throws on a code the enum doesn't define, and it does so before the
            // event is raised.
            BrivaNixCommandReturnCode resultCode = CommandResult.GetResultCode(resultNativeObject);
            // Handlers receive only the code, because the result wrapper is built after the event.
            UndoExecuted?.Invoke(this, new UndoRedoEventArgs(resultCode));

            // Only this code gets the subclass carrying slider values, so callers can type-test
            // the returned CommandResult to restore the UI.
            if (resultCode == BrivaNixCommandReturnCode.CommandChangePointStatusWithUI)
            {
                return new CommandResultWithUIValues(resultNativeObject);
            }
            else
            {
                return new CommandResult(resultNativeObject);
            }
        }

        /// <summary>
        /// Redo last command. This triggers the RedoExecuted event after the command was executed.
        /// </summary>
        /// <returns>result of the redo</returns>
        public CommandResult Redo()
        {
            IntPtr resultNativeObject = CommandManager_Redo();
            BrivaNixCommandReturnCode resultCode = CommandResult.GetResultCode(resultNativeObject);
            // Follows the same order as Undo: read the code, raise the event, then wrap the
            // result.
            RedoExecuted?.Invoke(this, new UndoRedoEventArgs(resultCode));

            if (resultCode == BrivaNixCommandReturnCode.CommandChangePointStatusWithUI)
            {
                return new CommandResultWithUIValues(resultNativeObject);
            }
            else
            {
                return new CommandResult(resultNativeObject);
            }
        }
    }
}
