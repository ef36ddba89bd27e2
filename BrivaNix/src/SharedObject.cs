using System;

namespace BrivaNix
{
    /**
     * @brief Base class for any 'public' objects.
     * 
     */
    public class SharedObject
    {
        /// @brief Object pointer of the byte allocated in unmanaged C++.
        protected IntPtr _object;

        protected SharedObject()
        {
            this._object = IntPtr.Zero;
        }

        protected SharedObject(IntPtr ptr)
        {
            this._object = ptr;
        }

        internal IntPtr GetPointer()
        {
            return _object;
        }

        /// <summary>
        /// The hash comes from the native pointer so that it stays consistent with Equals. Two
        /// wrappers of the same native object hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return _object.GetHashCode();
        }

        /// <summary>
        /// Identity is the native pointer. Any two SharedObject instances pointing to the same
        /// native object are equal, even if their types differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            SharedObject other = obj as SharedObject;

            if (other == null)
                return false;

            return _object == other._object;
        }
    }
}
