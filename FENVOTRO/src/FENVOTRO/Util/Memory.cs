/*
 * Exposes the C runtime memcpy from msvcrt.dll, which copies count bytes from src to dest.
 */
using System.Runtime.InteropServices;

namespace FENVOTRO.Util
{
    public static class Memory
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint memcpy(nint dest, nint src, nuint count);
    }
}
