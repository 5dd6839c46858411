using System;
using System.Runtime.InteropServices;

namespace TwitchClient
{
    /// <summary>
    /// What this helper shares with the host windows CN and DVR: the entropy that protects the
    /// stream key, the WM_COPYDATA layouts and the sends to each window.
    /// </summary>
    public class DVRShared
    {
        private const int WM_COPYDATA = 0x4A;

        public static readonly byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// One chat line. The strings have a fixed size so that the struct can be copied to
        /// another process as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CHATSTRUCT
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string User;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string Message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Color;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string Emotes;
            public bool Moderator;
            public bool Subscriber;

            public CHATSTRUCT(string user, string message, string color, string emotes, bool moderator, bool subscriber)
            {
                User = user;
                Message = message;
                Color = color;
                Emotes = emotes;
                Moderator = moderator;
                Subscriber = subscriber;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CHATCOPYSTRUCT
        {
            public int NumOfChats;
            public int Viewers;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public CHATSTRUCT[] Chats;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Returns the window's answer, zero where the window isn't there.
        /// </summary>
        public static IntPtr SendMessageToCN(int msg, IntPtr wParam, IntPtr lParam)
        {
            return SendMessage(FindWindow(null, "CN"), msg, wParam, lParam);
        }

        public static IntPtr SendMessageCopyDataToCN(IntPtr wParam, COPYDATASTRUCT cds)
        {
            return SendMessage(FindWindow(null, "CN"), WM_COPYDATA, wParam, ref cds);
        }

        public static IntPtr SendMessageCopyDataToDVR(IntPtr wParam, COPYDATASTRUCT cds)
        {
            return SendMessage(FindWindow(null, "DVR"), WM_COPYDATA, wParam, ref cds);
        }
    }
}
