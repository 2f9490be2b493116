/*
 * Tests the job queue of HardwareMessageHandler: AddTaskToQueueAndRun takes an unstarted Task or
 * Task<T>, runs it, and blocks the caller until it ends, returning the result of a typed job. The
 * tests check several points. Jobs from many threads run one at a time, and each result goes back
 * to its own caller. A job's exception reaches its caller and FatalError without stopping later
 * jobs. A task that has already started is refused. Dispose releases waiting callers and drops
 * jobs that have not begun.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GeneralEventArg;
using Xunit;

namespace HardwareMessageHandlers.Tests
{
    public class QueueTests
    {
        [Fact]
        public void TypedJobReturnsItsResultAndUntypedJobRuns()
        {
            var handler = new HardwareMessageHandler("test");
            try
            {
                Assert.Equal(42, handler.AddTaskToQueueAndRun(new Task<int>(() => 42)));

                var ran = false;
                // The call returns only after the untyped job has run, so ran is already true at
                // the next line.
                handler.AddTaskToQueueAndRun(new Task(() => ran = true));
                Assert.True(ran);
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void JobsFromManyThreadsNeverOverlapAndEachCallerGetsItsOwnResult()
        {
            var handler = new HardwareMessageHandler("test");
            try
            {
                int running = 0, mostAtOnce = 0;
                // 8 caller threads times 50 jobs each gives 400 results, indexed by caller and job
                // number.
                var results = new int[8, 50];
                var callers = Enumerable.Range(0, 8).Select(caller => new Thread(() =>
                {
                    for (var n = 0; n < 50; n++)
                        results[caller, n] = handler.AddTaskToQueueAndRun(new Task<int>(() =>
                        {
                            // Increment returns the number of jobs inside this body at that
                            // moment. Any overlap would push it to 2 or more, so mostAtOnce stays
                            // 1 only if jobs run one at a time.
                            mostAtOnce = Math.Max(mostAtOnce, Interlocked.Increment(ref running));
                            Interlocked.Decrement(ref running);
                            // Caller 3's job 7 returns 307. Each pair gets its own value, so a
                            // result delivered to the wrong caller fails the check below.
                            return caller * 100 + n;
                        }));
                })).ToArray();
                foreach (var thread in callers)
                    thread.Start();

                // The 30-second Join bound turns a hung caller into a test failure instead of a
                // hang.
                Assert.All(callers, thread => Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "a queued job was lost"));
                Assert.Equal(1, mostAtOnce);
                for (var caller = 0; caller < 8; caller++)
                    for (var n = 0; n < 50; n++)
                        Assert.Equal(caller * 100 + n, results[caller, n]);
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void FailingJobReachesItsCallerAndFatalErrorAndTheQueueGoesOn()
        {
            var handler = new HardwareMessageHandler("test");
            // The TaskCompletionSource captures the event args on whichever thread raises
            // FatalError; the test then waits up to 5 seconds for it.
            var fatal = new TaskCompletionSource<GeneralEventArgs>();
            handler.FatalError += (sender, e) => fatal.TrySetResult(e);
            try
            {
                // The caller gets the job's own exception type and message, not an
                // AggregateException.
                var thrown = Assert.Throws<TimeoutException>(() =>
                    handler.AddTaskToQueueAndRun(new Task<int>(() => throw new TimeoutException("device silent"))));
                Assert.Equal("device silent", thrown.Message);
                Assert.True(fatal.Task.Wait(TimeSpan.FromSeconds(5)));
                Assert.Contains("device silent", fatal.Task.Result.Message);

                Assert.Throws<TimeoutException>(() =>
                    handler.AddTaskToQueueAndRun(new Task(() => throw new TimeoutException("untyped"))));
                // Task.Run hands over a task that is already started, and the test expects
                // InvalidOperationException for it.
                Assert.Throws<InvalidOperationException>(() => handler.AddTaskToQueueAndRun(Task.Run(() => { })));

                // After three refused or failed jobs, the queue still runs a new one.
                Assert.Equal("next", handler.AddTaskToQueueAndRun(new Task<string>(() => "next")));
            }
            finally
            {
                handler.Dispose();
            }
        }

        [Fact]
        public void DisposeReleasesWaitingCallersAndDropsQueuedJobs()
        {
            var handler = new HardwareMessageHandler("test");
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            // This job signals started and then blocks on gate, holding the queue while the second
            // job waits behind it.
            var running = new Task<int>(() => { started.Set(); gate.Wait(); return 1; });
            var queuedRan = false;
            try
            {
                var first = Task.Run(() => handler.AddTaskToQueueAndRun(running));
                Assert.True(started.Wait(TimeSpan.FromSeconds(5)));
                var second = Task.Run(() => handler.AddTaskToQueueAndRun(new Task(() => queuedRan = true)));
                // The pause gives the second caller time to enqueue its job before Dispose.
                Thread.Sleep(100);

                handler.Dispose();
                var waiting = Assert.ThrowsAny<AggregateException>(() => second.Wait(TimeSpan.FromSeconds(5)));
                // The waiting caller is released with a cancellation instead of blocking until the
                // held job ends.
                Assert.IsAssignableFrom<OperationCanceledException>(waiting.InnerException);
            }
            finally
            {
                // This is a second Dispose call when the try block completes, so the test expects
                // disposing twice not to throw.
                handler.Dispose();
                // Opening the gate lets the held job finish so its thread can end.
                gate.Set();
            }
            running.Wait(TimeSpan.FromSeconds(5));
            Thread.Sleep(100);
            // The held job has finished, and after a short pause, queuedRan is still false, so the
            // dropped job never ran.
            Assert.False(queuedRan);
        }
    }
}
