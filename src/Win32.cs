/*
 * Holds user32 declarations for sending and receiving WM_COPYDATA between processes, including the
 * COPYDATASTRUCT layout that MainWindow.WndProc reads from lParam.
 */
using System;
using System.Runtime.InteropServices;

namespace torneTec.SessionManagerGUI
{
    class Win32
    {
        #region Structures and Enumerations

        /// <summary>
        /// Marked as flags, so values can be combined with a bitwise or.
        /// </summary>
        [Flags()]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        #endregion

        

        #region Win32 API declarations

        public const uint WM_COPYDATA = 0x4A;

        // http://msdn.microsoft.com/en-us/library/ms644952(VS.85).aspx
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// When MainWindow reads it, this carries a ManagerViews value; cbData is the byte
            /// length of the buffer at lpData.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }


        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out IntPtr lpdwResult);

        #endregion
    }
}
