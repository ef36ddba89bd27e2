/*
 * Declares a single native int-returning entry point from BevelComponents.dll.
 */
using System.Runtime.InteropServices;

internal sealed class BevelNativeConstants
{
    [DllImport("BevelComponents.dll")]
    public static extern int OverrideBevelConstants();
}
