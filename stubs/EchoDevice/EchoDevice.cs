// A plain stand-in for a real device, which can't be had here: it writes every byte it gets back
// to its sender, on a pseudo-terminal that serves as its serial port and on TCP sockets.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32.SafeHandles;

namespace Stubs
{
    public class EchoDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        private readonly FileStream Master;
        // Kept open so that reads on the master don't fail while no serial port is open.
        private readonly SafeFileHandle Slave;
        private readonly TcpListener Listener;

        /// <summary>
        /// The pseudo-terminal's slave path (e.g. /dev/pts/3), which SerialPort opens.
        /// </summary>
        public string SerialPortName { get; }

        public int TcpPort => ((IPEndPoint)Listener.LocalEndpoint).Port;

        /// <param name="tcpPort">The port to listen on at 127.0.0.1; 0 takes any free port.</param>
        public EchoDevice(int tcpPort)
        {
            if (openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException($"openpty failed: {Marshal.GetLastPInvokeError()}");
            SerialPortName = Marshal.PtrToStringAnsi(ptsname(master))!;
            Slave = new SafeFileHandle(slave, true);
            Master = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
            Listener = new TcpListener(IPAddress.Loopback, tcpPort);
            Listener.Start();

            RunInBackground(() => Echo(Master));
            RunInBackground(() =>
            {
                while (true)
                {
                    var client = new NetworkStream(Listener.AcceptSocket(), true);
                    RunInBackground(() => Echo(client));
                }
            });
        }

        private static void Echo(Stream stream)
        {
            // Large enough that a message that arrives at once is echoed in one write, as one reply.
            var buffer = new byte[65536];
            int count;
            while ((count = stream.Read(buffer)) > 0)
                stream.Write(buffer, 0, count);
            stream.Dispose();
        }

        /// <summary>
        /// Each loop ends when its stream or the listener is closed.
        /// </summary>
        private static void RunInBackground(Action loop)
        {
            new Thread(() =>
            {
                try { loop(); }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Listener.Stop();
            Master.Dispose();
            Slave.Dispose();
        }

        public static void Main(string[] args)
        {
            using var device = new EchoDevice(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine($"Serial port: {device.SerialPortName}");
            Console.WriteLine($"TCP port: {device.TcpPort}");
            Console.WriteLine("Echoing until Enter.");
            Console.ReadLine();
        }
    }
}
