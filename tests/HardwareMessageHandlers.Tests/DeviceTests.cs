/*
 * Runs HardwareMessageHandler's send and receive methods against an EchoDevice created per test,
 * over a loopback TCP socket from Connect or the device's pseudo-terminal serial port from Open.
 * NewLogger gives each test its own LogFactory and MemoryTarget, so log.Logs holds only that
 * test's messages and can be compared exactly. Most calls are wrapped in a cold task passed to
 * AddTaskToQueueAndRun. The handler is disposed in finally; the using declarations then dispose
 * the socket or port and the device in reverse order when the method ends.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using NLog;
using NLog.Config;
using NLog.Targets;
using Stubs;
using Xunit;

namespace HardwareMessageHandlers.Tests
{
    /// <summary>
    /// Each test talks to its own in-process EchoDevice through a queued job, as a caller does.
    /// </summary>
    public class DeviceTests
    {
        // 1201 bytes in UTF-8: longer than one 1024-byte read, with a character across its end.
        private static readonly string LongReply = "a" + new string('é', 600);

        /// <summary>
        /// A private LogFactory keeps these messages away from global NLog configuration and from
        /// other tests' targets. The ${message} layout stores only the rendered text, so assertions
        /// can compare strings such as "echo writing: PING".
        /// </summary>
        private static Logger NewLogger(out MemoryTarget log)
        {
            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            log = new MemoryTarget { Layout = "${message}" };
            config.AddRuleForAllLevels(log);
            factory.Configuration = config;
            return factory.GetLogger("device");
        }

        /// <summary>
        /// The caller owns the returned socket and disposes it through its using declaration.
        /// </summary>
        private static Socket Connect(EchoDevice device)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, device.TcpPort);
            return socket;
        }

        /// <summary>
        /// readTimeout is in milliseconds; a SerialPort read that waits longer throws
        /// TimeoutException.
        /// </summary>
        private static SerialPort Open(EchoDevice device, int readTimeout)
        {
            var port = new SerialPort(device.SerialPortName, 9600) { ReadTimeout = readTimeout };
            port.Open();
            return port;
        }

        [Fact]
        public void SocketRequestGetsTheReplyAndLogsBoth()
        {
            var logger = NewLogger(out var log);
            using var device = new EchoDevice(0);
            using var socket = Connect(device);
            var handler = new HardwareMessageHandler("test");
            try
            {
                Assert.Equal("PING", handler.AddTaskToQueueAndRun(new Task<string>(() =>
                    handler.SendSocketMessageWithLoggingAndGetResponse(socket, "PING", "echo", logger))));
                // The expected list is exact: one writing line, then one response line with the
                // reply's bytes in dashed hex, here P, I, N, G as 50-49-4E-47.
                Assert.Equal(new[] { "echo writing: PING", "echo response: PING - hex: 50-49-4E-47" }, log.Logs);

                // Without the logger argument these calls cannot reach this test's MemoryTarget,
                // whose factory is local, so only the reply values are checked.
                Assert.Equal("PONG", handler.AddTaskToQueueAndRun(new Task<string>(() =>
                    handler.SendSocketMessageWithLoggingAndGetResponse(socket, "PONG", "echo"))));
                // LongReply's 1201 bytes must come back whole and correctly decoded, not cut at
                // the first read.
                Assert.Equal(LongReply, handler.AddTaskToQueueAndRun(new Task<string>(() =>
                    handler.SendSocketMessageWithLoggingAndGetResponse(socket, LongReply, "echo"))));
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public async Task SocketMessageSentOneWayIsReceivedBothWays()
        {
            var logger = NewLogger(out var log);
            using var device = new EchoDevice(0);
            using var socket = Connect(device);
            var handler = new HardwareMessageHandler("test");
            try
            {
                // The send and the receive share one queued job, so the receive reads the echo of
                // this send.
                Assert.Equal("one", handler.AddTaskToQueueAndRun(new Task<string>(() =>
                {
                    handler.SendSocketMessageWithLoggingNoResponse(socket, "one", "echo", logger);
                    return handler.ReceiveSocketMessageWithLogging(socket, "echo", logger);
                })));

                // Called directly on the test thread, not queued; no job is pending at this point.
                handler.SendSocketMessageWithLoggingNoResponse(socket, "two", "echo", logger);
                Assert.Equal("two", await handler.ReceiveSocketMessageAsyncWithLogging(socket, "echo", logger));
                // Contains is used because the list also holds the earlier entries. The bytes
                // 74-77-6F are "two".
                Assert.Contains("echo response: two - hex: 74-77-6F", log.Logs);

                // Each LongReply is sent just before one receive, so the blocking path and the
                // async path each have to return the full 1201-byte echo.
                handler.SendSocketMessageWithLoggingNoResponse(socket, LongReply, "echo", logger);
                Assert.Equal(LongReply, handler.ReceiveSocketMessageWithLogging(socket, "echo", logger));
                handler.SendSocketMessageWithLoggingNoResponse(socket, LongReply, "echo", logger);
                Assert.Equal(LongReply, await handler.ReceiveSocketMessageAsyncWithLogging(socket, "echo", logger));
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void SerialLinesComeBackFromTheDevice()
        {
            var logger = NewLogger(out var log);
            using var device = new EchoDevice(0);
            using var port = Open(device, 2000);
            var handler = new HardwareMessageHandler("test");
            try
            {
                Assert.Equal("HELLO", handler.AddTaskToQueueAndRun(new Task<string>(() =>
                    handler.SendSerialMessageWithLoggingAndGetResponse(port, "HELLO", "echo", logger))));

                // An untyped task suffices because no reply is wanted. The test expects the
                // handler to end "BYE" with the port's newline, since port.ReadLine must return
                // the echoed line.
                handler.AddTaskToQueueAndRun(new Task(() => handler.SendSerialMessageWithLoggingNoResponse(port, "BYE", "echo", logger)));
                Assert.Equal("BYE", port.ReadLine());
                // There is no response line for BYE because the echo was read with port.ReadLine,
                // outside the handler.
                Assert.Equal(new[] { "echo writing: HELLO", "echo response: HELLO - hex: 48-45-4C-4C-4F", "echo writing: BYE" }, log.Logs);
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void SerialBytesAreReadByLengthOrUntilTimeout()
        {
            var logger = NewLogger(out var log);
            using var device = new EchoDevice(0);
            // The 500 ms timeout bounds the read at 296, which has no byte count.
            using var port = Open(device, 500);
            var handler = new HardwareMessageHandler("test");
            try
            {
                var firstTwo = handler.AddTaskToQueueAndRun(new Task<byte[]>(() =>
                {
                    handler.SendSerialBytesWithLogging(port, new byte[] { 0x01, 0x02, 0xAB, 0xFF }, "echo", logger);
                    // A count of 2 takes only 01 02 of the four echoed bytes; AB FF stay in the
                    // port's input buffer.
                    return handler.RecieveSerialBytesWithLogging(port, "echo", logger, 2);
                }));
                Assert.Equal(new byte[] { 0x01, 0x02 }, firstTwo);

                // With no count, the test expects the read to return what is buffered once the
                // timeout passes, here the two remaining bytes.
                var rest = handler.AddTaskToQueueAndRun(new Task<byte[]>(() => handler.RecieveSerialBytesWithLogging(port, "echo", logger)));
                Assert.Equal(new byte[] { 0xAB, 0xFF }, rest);
                // Serial byte logs show contiguous uppercase hex, unlike the dashed hex in socket
                // response lines.
                Assert.Equal(new[] { "echo writing: 0102ABFF", "echo response: 0102", "echo response: ABFF" }, log.Logs);
            }
            finally
            {
                handler.Dispose();
            }
        }
    }
}
