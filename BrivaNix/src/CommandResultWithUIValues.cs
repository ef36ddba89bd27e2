/*
 * Extends CommandResult for point-status commands whose undo or redo also restores cleaning UI
 * values. It reads the auto-clean value and the crop top, bottom and radius values from the native
 * result. CommandManager creates it only for CommandChangePointStatusWithUI results.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    public class CommandResultWithUIValues : CommandResult
    {
        #region DLL Imports
        [DllImport("BevelComponents.dll")]
        private static extern float CommandResultWithUIValues_AutoClean(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern float CommandResultWithUIValues_CropTop(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern float CommandResultWithUIValues_CropBottom(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern float CommandResultWithUIValues_CropRadius(IntPtr result);

        #endregion

        internal CommandResultWithUIValues(IntPtr result) : base(result)
        {
        }

        #region Properties
        /// <summary>
        /// Each property calls native code on every read through _object, so the values are only
        /// meaningful before Dispose deletes the native result.
        /// </summary>
        public float AutoClean
        {
            get => CommandResultWithUIValues_AutoClean(_object);
        }

        public float CropTop
        {
            get => CommandResultWithUIValues_CropTop(_object);
        }

        public float CropBottom
        {
            get => CommandResultWithUIValues_CropBottom(_object);
        }

        public float CropRadius
        {
            get => CommandResultWithUIValues_CropRadius(_object);
        }


        #endregion
    }
}
