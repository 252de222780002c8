using System;
using System.Runtime.InteropServices;

namespace HydraDownloaderUI
{
    /// <summary>
    /// Windows named events. The library name is "kernel32" so that under Mono a libkernel32.so
    /// beside the program is found (Mono maps "kernel32.dll" to its own internals).
    /// </summary>
    public static class win32API
    {
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, String lpName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, String lpName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
