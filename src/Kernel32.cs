/*
 * Exposes Win32 LoadLibrary for preloading the gateway DLL.
 */
using System;
using System.Runtime.InteropServices;

namespace Connect.Interop
{
    public class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string fileName);
    }
}
