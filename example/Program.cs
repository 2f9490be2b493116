// Usage: dotnet run --project example -- <host:port> <serial port>
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;

using HardwareMessageHandlers;
using NLog;

// The first argument must be host:port. Index 0 is the host and index 1 the port parsed below; an
// argument without a colon makes hostAndPort[1] throw.
var hostAndPort = args[0].Split(':');
// A Trace minimum level and a console target print every message that the "echo" logger writes.
LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Trace).WriteToConsole());
var logger = LogManager.GetLogger("echo");

var handler = new HardwareMessageHandler("example");
handler.FatalError += (sender, e) => Console.WriteLine($"Fatal error: {e.Message}");
try
{
    using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
    socket.Connect(hostAndPort[0], int.Parse(hostAndPort[1]));
    // Each request is wrapped in an unstarted task and handed to the queue, which returns the
    // task's result.
    var reply = handler.AddTaskToQueueAndRun(new Task<string>(() =>
        handler.SendSocketMessageWithLoggingAndGetResponse(socket, "hello over TCP", "echo", logger)));
    Console.WriteLine($"Socket reply: {reply}");

    using var port = new SerialPort(args[1], 9600) { ReadTimeout = 1000 };
    port.Open();
    reply = handler.AddTaskToQueueAndRun(new Task<string>(() =>
        handler.SendSerialMessageWithLoggingAndGetResponse(port, "hello over serial", "echo", logger)));
    Console.WriteLine($"Serial reply: {reply}");

    // The three-byte send and the three-byte read run in one queued job, one after the other.
    var bytes = handler.AddTaskToQueueAndRun(new Task<byte[]>(() =>
    {
        handler.SendSerialBytesWithLogging(port, new byte[] { 0x01, 0x02, 0x03 }, "echo", logger);
        return handler.RecieveSerialBytesWithLogging(port, "echo", logger, 3);
    }));
    Console.WriteLine($"Serial bytes: {BitConverter.ToString(bytes!)}");
}
finally
{
    // The handler is disposed in finally, so this also runs when a connect, open or read throws.
    handler.Dispose();
}
