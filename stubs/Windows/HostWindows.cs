// Stand-in for the host windows CN and DVR, the programs that start this helper on Windows and
// get its window messages. Each window listens on loopback and writes its port to a file named
// after its title, where stubs/user32.c finds it. Every message is printed and answered with Answer.
// Start: mono HostWindows.exe [answer]; each line typed then sets the answer (0 ends a get_chat run).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using TwitchClient;

namespace Stubs
{
    public class HostWindows
    {
        private const int WM_COPYDATA = 0x4A;

        public class Message
        {
            public string Window;
            public int Msg;
            public long WParam;
            public DVRShared.CHATCOPYSTRUCT Chats;
        }

        public static long Answer = 1;
        public static readonly List<Message> Received = new List<Message>();

        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Answer = long.Parse(args[0]);
            }
            Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Answer = long.Parse(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start()
        {
            string folder = Environment.GetEnvironmentVariable("USER32_WINDOWS") ?? "/tmp/user32-windows";
            Directory.CreateDirectory(folder);
            foreach (string title in new[] { "CN", "DVR" })
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                File.WriteAllText(Path.Combine(folder, title), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                new Thread(() => Listen(title, listener)) { IsBackground = true }.Start();
            }
        }

        private static void Listen(string title, TcpListener listener)
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new BinaryReader(client.GetStream()))
                {
                    var message = new Message { Window = title, Msg = reader.ReadInt32(), WParam = reader.ReadInt64() };
                    reader.ReadInt64();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    Console.WriteLine("{0} got {1}, wParam {2}", title, message.Msg, message.WParam);
                    if (message.Msg == WM_COPYDATA)
                    {
                        IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                        Marshal.Copy(data, 0, buffer, data.Length);
                        message.Chats = (DVRShared.CHATCOPYSTRUCT)Marshal.PtrToStructure(buffer, typeof(DVRShared.CHATCOPYSTRUCT));
                        Marshal.FreeHGlobal(buffer);
                        Console.WriteLine("  {0} viewers, {1} chats", message.Chats.Viewers, message.Chats.NumOfChats);
                        for (int i = 0; i < message.Chats.NumOfChats; i++)
                        {
                            DVRShared.CHATSTRUCT chat = message.Chats.Chats[i];
                            Console.WriteLine("  {0}: {1} (color {2}, emotes {3}, moderator {4}, subscriber {5})", chat.User, chat.Message, chat.Color, chat.Emotes, chat.Moderator, chat.Subscriber);
                        }
                    }
                    lock (Received)
                    {
                        Received.Add(message);
                    }
                    client.GetStream().Write(BitConverter.GetBytes(Interlocked.Read(ref Answer)), 0, 8);
                }
            }
        }
    }
}
