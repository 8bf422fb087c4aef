/*
 * Declares P/Invoke wrappers that open a process by its id with chosen access rights, read its
 * image file name through psapi, and close the handle. A caller must close every handle that
 * OpenProcess returns. The access flags can be combined with bitwise OR because the enum carries
 * the Flags attribute.
 */
namespace NClientSync
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Wrappers around native windows code.
    /// </summary>
    internal static class ProcessInterop
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure. SetLastError is not set here, so
        /// Marshal.GetLastWin32Error does not report this call's error.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, UInt32 dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns the number of characters copied, or 0 on failure. nSize should not exceed the
        /// StringBuilder's capacity. The path comes back in device form, not as a drive-letter
        /// path.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        public static extern uint GetProcessImageFileName(
            [In] IntPtr hProcess,
            [Out] StringBuilder lpImageFileName,
            [In] uint nSize);


        [Flags]
        public enum ProcessAccessFlags : uint
        {
            /// <summary>
            /// All is the combined mask the code defines for full access; the remaining members are
            /// single rights.
            /// </summary>
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VMOperation = 0x00000008,
            VMRead = 0x00000010,
            VMWrite = 0x00000020,
            DupHandle = 0x00000040,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            Synchronize = 0x00100000
        }
    }

}
