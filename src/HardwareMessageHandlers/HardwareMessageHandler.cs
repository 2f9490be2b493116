using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using GeneralEventArg;

namespace HardwareMessageHandlers
{
    
    /// <summary>
    /// Runs queued device jobs one at a time on a dedicated thread started in the constructor.
    /// Callers block until their own job finishes, so jobs from many threads never overlap on the
    /// device.
    /// </summary>
    public class HardwareMessageHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used to send socket messages in a standardized way to allow for better logging considerations (different verbosity levels for different devices in their loggers).  Logs the resonse as well as the message sent.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="message"></param>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public string SendSocketMessageWithLoggingAndGetResponse(Socket socket, string message, string deviceName, Logger logger = null)
        {
            if (logger != null)
                logger.Trace($"{deviceName} writing: {message}");
            socket.Send(Encoding.UTF8.GetBytes(message));


            // Reads until no more of the reply has arrived, then decodes it whole, so a reply longer
            // than the buffer is not cut and no character is split between reads. Nothing marks a
            // reply's end, so a part still on its way is not waited for.
            var buffer = new byte[1024];
            var received = new List<byte>();
            do
            {
                var bytesReceived = socket.Receive(buffer, SocketFlags.None);
                received.AddRange(buffer.Take(bytesReceived));
            } while (socket.Available > 0);
            var result = Encoding.UTF8.GetString(received.ToArray());

            // The hex dump re-encodes the decoded string with Encoding.Default rather than showing
            // the raw received bytes, so it can differ from what arrived on the wire.
            if (logger != null)
                logger.Trace($"{deviceName} response: {result} - hex: {BitConverter.ToString(Encoding.Default.GetBytes(result))}");

            return result;
        }

        public void SendSocketMessageWithLoggingNoResponse(Socket socket, string message, string deviceName, Logger logger = null)
        {
            if (logger != null)
                logger.Trace($"{deviceName} writing: " + message);
            socket.Send(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Used to recieve socket messages in a standardized way to allow for better logging considerations (different verbosity levels for different devices in their loggers).
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public string ReceiveSocketMessageWithLogging(Socket socket, string deviceName, Logger logger)
        {
            var buffer = new byte[1024];
            var received = new List<byte>();
            do
            {
                var bytesReceived = socket.Receive(buffer, SocketFlags.None);
                received.AddRange(buffer.Take(bytesReceived));
            } while (socket.Available > 0);
            var result = Encoding.UTF8.GetString(received.ToArray());
            logger.Trace($"{deviceName} response: {result} - hex: {BitConverter.ToString(Encoding.Default.GetBytes(result))}");
            return result;
        }

        public async Task<string> ReceiveSocketMessageAsyncWithLogging(Socket socket, string deviceName, Logger logger)
        {
            var buffer = new byte[1024];
            var received = new List<byte>();
            do
            {
                var bytesReceived = await socket.ReceiveAsync(buffer, SocketFlags.None);
                received.AddRange(buffer.Take(bytesReceived));
            } while (socket.Available > 0);
            var response = Encoding.UTF8.GetString(received.ToArray());
            logger.Trace($"{deviceName} response: {response} - hex: {BitConverter.ToString(Encoding.Default.GetBytes(response))}");
            return response;
        }

        public HardwareMessageHandler(string name) 
        {
            // The worker thread is a foreground thread, so it keeps the process alive until
            // Dispose sets the kill flag.
            new Thread(() => QueueHandler(name)).Start();
        }

        public event EventHandler<GeneralEventArgs> FatalError;

        //Task setup to run orders in sequence!
        private Queue<Task> WorkQueue = new Queue<Task>();
        private bool QueueHandlerKill = false;
        private CancellationTokenSource Disposed = new CancellationTokenSource();
        /// <summary>
        /// Used to send serial messages in a standardized way to allow for better logging considerations (different verbosity levels for different devices in their loggers).  Logs the resonse as well as the message sent.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="message"></param>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public string SendSerialMessageWithLoggingAndGetResponse(SerialPort port, string message, string deviceName, Logger logger)
        {
            logger.Trace($"{deviceName} writing: {message}");
            port.WriteLine(message);
            var result = port.ReadLine();
            logger.Trace($"{deviceName} response: {result} - hex: {BitConverter.ToString(Encoding.Default.GetBytes(result))}");

            return result;
        }

        public void SendSerialBytesWithLogging(SerialPort port, byte[] message, string deviceName, Logger logger)
        {
            var messageOut = deviceName + " writing: ";
            messageOut += Convert.ToHexString(message);
            logger.Trace(messageOut);
            port.Write(message, 0, message.Length);
        }

        public byte[] RecieveSerialBytesWithLogging(SerialPort port, string deviceName, Logger logger, int responseLength = 0)
        {
            var responseBytes = new List<byte>();
            int byteCountToDo = responseLength;
            // Zero or a negative length means read until ReadByte returns -1 or the port times
            // out, capped at int.MaxValue bytes.
            if (!(responseLength > 0))
            {
                byteCountToDo = int.MaxValue;
            }
            try
            {
                // The Add in the iterator runs after each body pass, so the -1 end marker is never
                // stored. The initial i = 0 is never added because the body reassigns it first.
                for (int i = 0; responseBytes.Count < byteCountToDo; 
                    responseBytes.Add((byte)i))
                {
                    i = port.ReadByte();
                    if (i == -1)
                    {
                        break;
                    }
                }
            }
            catch (TimeoutException)
            {
                //whatever, if the port takes too long it's been read
            }

            var messageOut = deviceName + " response: ";
            messageOut += Convert.ToHexString(responseBytes.ToArray());
            logger.Trace(messageOut);
            
            return responseBytes.ToArray();
        }

        /// <summary>
        /// Used to send serial messages in a standardized way to allow for better logging considerations (different verbosity levels for different devices in their loggers).
        /// </summary>
        /// <param name="port"></param>
        /// <param name="message"></param>
        /// <param name="deviceName"></param>
        public void SendSerialMessageWithLoggingNoResponse(SerialPort port, string message, string deviceName, Logger logger)
        {
            logger.Trace($"{deviceName} writing: " + message);
            port.WriteLine(message);
        }

        public void AddTaskToQueueAndRun(Task task)
        {
            // Wraps the untyped task in a typed one whose body starts and waits on it, so both
            // overloads go through the same queue and error handling.
            AddTaskToQueueAndRun<object?>(new Task<object?>(() => AddReturnType(task)));
        }

        public T? AddTaskToQueueAndRun<T>(Task<T> task)
        {
            // Basically just overall kill switch for getting rid of the task if dispose has been called
            var ct = Disposed.Token;


            // Queue<T> is not thread-safe and this runs on caller threads, so every Enqueue and
            // Dequeue holds its lock.
            lock (WorkQueue) WorkQueue.Enqueue(task);

            try
            {
                // The wait ends with an OperationCanceledException if Dispose is called first.
                // That exception is not caught here, so it reaches the caller.
                task.Wait(ct);
            }
            catch (AggregateException)
            {
                //Don't want to kill the program, but also don't want to get innercepted cancellation exceptions here either
            }
            // Rethrows the first inner exception so callers see the device error itself instead of
            // an AggregateException wrapper.
            if (task.IsFaulted && task.Exception != null && task.Exception.InnerException != null)
            {
                throw task.Exception.InnerException;
            }
            else if (task.IsFaulted && task.Exception != null)
            {
                throw task.Exception;
            }
            // For a non-faulted task that was cancelled, reading Result throws an
            // AggregateException.
            return task.Result;
        }

        public void Dispose()
        {
            // The loop stops only after its current job ends. Jobs still queued are never started,
            // and their callers are released only by the cancellation below.
            QueueHandlerKill = true;
            Disposed.Cancel();
        }
        private void QueueHandler(string name)
        {
            while(!QueueHandlerKill)
            {
                if (WorkQueue.Count == 0)
                {
                    // Polls every 10 ms because the queue gives no signal when an item arrives.
                    Thread.Sleep(10);
                }
                else
                {
                    try
                    {
                        Task task;
                        lock (WorkQueue) task = WorkQueue.Dequeue();
                        // Start and Wait are basically syncronous, there's no reason to start the task from the dispatcher seperately from
                        // the caller as the waits are all syncronous in nature.
                        task.Start();
                        // Waits here for the job, so a job that blocks stalls every job queued
                        // behind it.
                        task.Wait();
                        if (WorkQueue.Count > 10)
                            Logger.Trace($"{name} Queue: {WorkQueue.Count}");
                    }

                    catch (Exception ex)
                    {
                        // A failed job is reported here but does not stop the loop. Its caller
                        // also sees the exception, because Wait rethrows it there.
                        FatalError?.Invoke(this, new GeneralEventArgs(ex.Message, 0));
                    }

                }
            }
        }
        

        /// <summary>
        /// Runs inside the wrapper task, so the given task is started only when the wrapper's
        /// turn in the queue comes.
        /// </summary>
        private object? AddReturnType(Task task)
        {
            // Basically just overall kill switch for getting rid of the task if dispose has been called
            var ct = Disposed.Token;

            // Start throws if the task has already been started or was created by Task.Run, so
            // only cold tasks may be passed.
            task.Start();

            try
            {
                task.Wait(ct);
            }
            catch (AggregateException)
            {
                //Don't want to kill the program, but also don't want to get innercepted cancellation exceptions here either
            }
            if (task.IsFaulted && task.Exception != null && task.Exception.InnerException != null)
            {
                throw task.Exception.InnerException;
            }
            else if (task.IsFaulted && task.Exception != null)
            {
                throw task.Exception;
            }
            // The untyped overload has no value to return, so this returns null to fit the typed
            // queue.
            return null;
        }
    }

}
