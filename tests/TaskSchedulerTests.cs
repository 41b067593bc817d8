/*
 * Exercises the task scheduler on a real WinForms message loop. RunForm shows a form on the test
 * thread and runs each test's script on a background thread, where onForm marshals calls onto the
 * form thread. Exceptions from the script are rethrown on the test thread after the loop ends.
 * Timing checks allow Tolerance below the expected gap and up to five seconds above it, and test
 * parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvelia.Tasks.Tests
{
    public class TaskSchedulerTests
    {
        /// <summary>
        /// Slack subtracted from lower timing bounds, for timers that fire slightly early.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(30);

        private static TimeSpan Ms(int milliseconds)
        {
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        private static void Nothing(TaskExecutionContext context)
        {
        }

        /// <summary>
        /// Polls every 10 ms and fails the test once 10 seconds have passed without the condition
        /// holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The first sleep lets a run that was already triggered actually begin, then waits for it
        /// to end. The started count must then stay unchanged for 300 ms, which is longer than the
        /// 100–200 ms intervals these tests use, so a missed stop would show up.
        /// </summary>
        private static void AssertNoNewRuns(Task task)
        {
            Thread.Sleep(100);
            WaitFor(() => !task.IsRunning);
            int count = task.ExecutionsStartedCount;
            Thread.Sleep(300);
            Assert.Equal(count, task.ExecutionsStartedCount);
        }

        /// <summary>
        /// Returns the managed id of the calling thread, which is the form's UI thread because
        /// Application.Run runs the loop here. onForm uses form.Invoke, so each marshalled call
        /// finishes before the script continues.
        /// </summary>
        private static int RunForm(Action<TaskScheduler, Action<Action>> script)
        {
            Form form = new Form();
            TaskScheduler scheduler = new TaskScheduler(form);
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { script(scheduler, action => form.Invoke(action)); }
                catch (Exception exception) { error = exception; }
                // The form is closed from the script thread unless the test already closed it.
                // BeginInvoke is used so this thread does not wait on the UI thread.
                if (!scheduler.FormIsClosed) { form.BeginInvoke(new Action(form.Close)); }
            });
            // A background thread cannot keep the process alive if a script hangs.
            thread.IsBackground = true;
            // If the script never finishes, this closes the form after 30 seconds so that
            // Application.Run returns.
            System.Windows.Forms.Timer safety = new System.Windows.Forms.Timer();
            safety.Interval = 30000;
            safety.Tick += (sender, e) => form.Close();
            // The script starts only after Shown, so the form's window exists before onForm calls
            // Invoke.
            form.Shown += (sender, e) =>
            {
                safety.Start();
                thread.Start();
            };
            Application.Run(form);
            safety.Dispose();
            // Joining ensures error has been written before it is checked.
            thread.Join();
            // ExceptionDispatchInfo rethrows with the script's original stack trace.
            if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
            return Thread.CurrentThread.ManagedThreadId;
        }

        [Fact]
        public void RunsOnScheduleOnWorkerThread()
        {
            List<DateTime> starts = new List<DateTime>();
            List<int> threads = new List<int>();
            Task task = new Task("j1", Ms(300), Ms(200), TimeSpan.Zero, context =>
            {
                lock (starts) { starts.Add(DateTime.Now); threads.Add(Thread.CurrentThread.ManagedThreadId); }
                Thread.Sleep(50);
            }, true);
            DateTime before = DateTime.MinValue;
            int uiThread = RunForm((scheduler, onForm) =>
            {
                onForm(() =>
                {
                    scheduler.Add(task);
                    // An added task is not scheduled until Start. Start makes it the current task,
                    // due at the start time plus its 300 ms initial delay.
                    Assert.False(task.Scheduled);
                    before = DateTime.Now;
                    scheduler.Start();
                    Assert.Same(task, scheduler.CurrentScheduledTask);
                    Assert.True(task.Scheduled);
                    Assert.InRange(task.ScheduledOn, before + Ms(300), DateTime.Now + Ms(300));
                });
                Assert.False(task.HasRun);
                WaitFor(() => task.IsRunning);
                Assert.True(task.HasRun);
                WaitFor(() => task.ExecutionsFinishedCount >= 3);
                onForm(scheduler.Stop);
                AssertNoNewRuns(task);
            });
            // The first run starts at least 300 ms minus tolerance after Start, and the second
            // starts one 200 ms interval after the first.
            Assert.InRange(starts[0] - before, Ms(300) - Tolerance, Ms(5000));
            Assert.InRange(starts[1] - starts[0], Ms(200) - Tolerance, Ms(5000));
            // Callbacks must never run on the form's thread.
            Assert.DoesNotContain(uiThread, threads);
            // Counts equal to the recorded starts show that no run began after Stop.
            Assert.Equal(starts.Count, task.ExecutionsStartedCount);
            Assert.Equal(starts.Count, task.ExecutionsFinishedCount);
            Assert.True(task.FinishedOn > task.StartedOn);
            // The duration covers at least the callback's 50 ms sleep.
            Assert.InRange(task.LastExecutionDuration, Ms(50) - Tolerance, Ms(5000));
        }

        [Fact]
        public void ResultAndFailureReachFinishedEvents()
        {
            int calls = 0;
            // Trace: call 1 sets Result 1, call 2 throws "boom", call 3 sets Result 3.
            Task task = new Task("j2", Ms(50), Ms(50), TimeSpan.Zero, context =>
            {
                calls++;
                if (calls == 2) { throw new InvalidOperationException("boom"); }
                context.Result = calls;
            }, true);
            List<TaskFinishedEventArgs> fromScheduler = new List<TaskFinishedEventArgs>();
            List<TaskFinishedEventArgs> fromTask = new List<TaskFinishedEventArgs>();
            List<Exception> lastErrors = new List<Exception>();
            // LastExecutionError is read inside the handler, so it must already be set when
            // Task.Finished is raised.
            task.Finished += (sender, e) => { fromTask.Add(e); lastErrors.Add(task.LastExecutionError); };
            RunForm((scheduler, onForm) =>
            {
                scheduler.TaskFinished += (sender, e) => fromScheduler.Add(e);
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                WaitFor(() => task.ExecutionsFinishedCount >= 3);
            });
            // The scheduler's TaskFinished and the task's Finished must receive equal arguments
            // for each run.
            Assert.Equal(fromScheduler.GetRange(0, 3), fromTask.GetRange(0, 3));
            Assert.True(fromTask[0].ResultUsed);
            Assert.Equal(1, fromTask[0].Result);
            Assert.Null(fromTask[0].Exception);
            // A run that threw reports ResultUsed as false and carries the exception.
            Assert.False(fromTask[1].ResultUsed);
            Assert.Equal("boom", fromTask[1].Exception.Message);
            Assert.Same(fromTask[1].Exception, lastErrors[1]);
            Assert.Equal(3, fromTask[2].Result);
            Assert.Equal(1, task.ExecutionErrorsCount);
        }

        [Fact]
        public void TaskStartingCancelsOrPostpones()
        {
            int calls = 0;
            DateTime ranOn = DateTime.MinValue;
            DateTime postponedOn = DateTime.MinValue;
            Task task = new Task("j3", Ms(50), Ms(100), TimeSpan.Zero, context => { calls++; ranOn = DateTime.Now; }, true);
            List<LogEventArgs> logs = new List<LogEventArgs>();
            RunForm((scheduler, onForm) =>
            {
                int starting = 0;
                // The first start is cancelled, so the callback is not called. The second is
                // postponed by 300 ms with the reason "busy".
                scheduler.TaskStarting += (sender, e) =>
                {
                    starting++;
                    if (starting == 1) { e.Cancel = true; }
                    if (starting == 2) { postponedOn = DateTime.Now; e.Postpone(Ms(300), "busy"); }
                };
                scheduler.Log += (sender, e) => logs.Add(e);
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                WaitFor(() => task.ExecutionsCancelledCount == 1);
                Assert.Equal(0, calls);
                WaitFor(() => task.ExecutionsFinishedCount >= 1);
            });
            Assert.Equal(1, task.ExecutionsCancelledCount);
            Assert.Equal(1, task.ExecutionsPostponedCount);
            // The postponed run must begin no earlier than 300 ms minus tolerance after Postpone
            // was called.
            Assert.InRange(ranOn - postponedOn, Ms(300) - Tolerance, Ms(5000));
            // The postponement must be the first log entry, at Info level, naming the task, the
            // delay in default TimeSpan format and the reason.
            Assert.Equal(LogLevel.Info, logs[0].LogLevel);
            Assert.Contains("j3", logs[0].Message);
            Assert.Contains("00:00:00.3000000", logs[0].Message);
            Assert.Contains("busy", logs[0].Message);
        }

        [Fact]
        public void PreventOverlapPeriodHoldsBackSecondRun()
        {
            ManualResetEvent gate = new ManualResetEvent(false);
            List<DateTime> starts = new List<DateTime>();
            // The interval is 50 ms but the overlap period is 300 ms, and the gate keeps the first
            // run blocked. The second start must therefore wait 300 ms and happen while the first
            // run is still going.
            Task task = new Task("j4", Ms(50), Ms(50), Ms(300), context =>
            {
                lock (starts) { starts.Add(DateTime.Now); }
                gate.WaitOne();
            }, true);
            RunForm((scheduler, onForm) =>
            {
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                WaitFor(() => starts.Count >= 2);
                // No run has finished, which shows the second run overlapped the first.
                Assert.Equal(0, task.ExecutionsFinishedCount);
                gate.Set();
            });
            Assert.InRange(starts[1] - starts[0], Ms(300) - Tolerance, Ms(5000));
        }

        [Fact]
        public void AbortThreadEndsRunFromFormOrInsideTask()
        {
            bool reached = false;
            // The ten-minute intervals limit each task to one run during the test. "a" is aborted
            // from the form thread, and "b" aborts itself through its context.
            Task fromForm = new Task("a", Ms(50), TimeSpan.FromMinutes(10), TimeSpan.Zero, context => Thread.Sleep(10000), true);
            Task fromInside = new Task("b", Ms(50), TimeSpan.FromMinutes(10), TimeSpan.Zero, context => { context.AbortThread(); reached = true; }, true);
            List<TaskFinishedEventArgs> finished = new List<TaskFinishedEventArgs>();
            List<string> warnings = new List<string>();
            RunForm((scheduler, onForm) =>
            {
                scheduler.TaskFinished += (sender, e) => finished.Add(e);
                scheduler.Log += (sender, e) => { lock (warnings) { if (e.LogLevel == LogLevel.Warn) { warnings.Add(e.Message); } } };
                onForm(() => { scheduler.Add(fromForm); scheduler.Add(fromInside); scheduler.Start(); });
                WaitFor(() => fromForm.IsRunning);
                onForm(fromForm.AbortThread);
                WaitFor(() => finished.Count == 2);
            });
            // Aborted runs report Aborted and no Exception, and each abort logs a Warn message
            // with the exact text checked below.
            Assert.All(finished, e => Assert.True(e.Aborted));
            Assert.All(finished, e => Assert.Null(e.Exception));
            // reached stays false, so the code after context.AbortThread never runs.
            Assert.False(reached);
            Assert.Contains("task a thread abort requested", warnings);
            Assert.Contains("task b thread abort requested", warnings);
        }

        [Fact]
        public void ChangingScheduledTaskReschedulesIt()
        {
            ManualResetEvent gate = new ManualResetEvent(false);
            // The ten-minute initial delay keeps the task from running before it is rescheduled.
            // The gate keeps the first run blocked while its settings change.
            Task task = new Task("j6", TimeSpan.FromMinutes(10), Ms(50), TimeSpan.FromMinutes(10), context => gate.WaitOne(), true);
            List<string> changed = new List<string>();
            task.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            RunForm((scheduler, onForm) =>
            {
                int startedEvents = 0;
                scheduler.TaskStarted += (sender, e) => startedEvents++;
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                DateTime before = DateTime.Now;
                // Changing InitialDelay before the first run reschedules it to now plus the new
                // delay.
                task.InitialDelay = Ms(100);
                Assert.InRange(task.ScheduledOn, before + Ms(100), DateTime.Now + Ms(100));

                WaitFor(() => startedEvents == 1);
                // While a run is blocked, the next time is StartedOn plus the larger of Interval
                // and PreventOverlapPeriod. Here 10 min vs 50 ms gives 10 min, then 1 s vs 50 ms
                // gives 1 s, then 1 s vs 5 min gives 5 min.
                Assert.Equal(task.StartedOn + TimeSpan.FromMinutes(10), task.ScheduledOn);
                task.PreventOverlapPeriod = TimeSpan.FromSeconds(1);
                Assert.Equal(task.StartedOn + TimeSpan.FromSeconds(1), task.ScheduledOn);
                task.Interval = TimeSpan.FromMinutes(5);
                Assert.Equal(task.StartedOn + TimeSpan.FromMinutes(5), task.ScheduledOn);

                task.Interval = Ms(50);
                gate.Set();
                WaitFor(() => task.ExecutionsFinishedCount >= 2);
                // Disabling removes the task from scheduling, and enabling it again resumes runs.
                task.Enabled = false;
                Assert.Null(scheduler.CurrentScheduledTask);
                AssertNoNewRuns(task);
                int count = task.ExecutionsStartedCount;
                task.Enabled = true;
                WaitFor(() => task.ExecutionsStartedCount > count);

                // Name and Callback cannot change once the task belongs to a scheduler.
                Assert.Throws<InvalidOperationException>(() => task.Name = "other");
                Assert.Throws<InvalidOperationException>(() => task.Callback = Nothing);
            });
            // One entry per accepted setting change, in order, and none for the refused Name and
            // Callback changes.
            Assert.Equal(new string[] { "InitialDelay", "PreventOverlapPeriod", "Interval", "Interval", "Enabled", "Enabled" }, changed);
        }

        [Fact]
        public void ContextInvokesOnFormThread()
        {
            List<int> threads = new List<int>();
            Form contextForm = null;
            Task task = new Task("j7", Ms(50), TimeSpan.FromMinutes(10), TimeSpan.Zero, context =>
            {
                // The context exposes the scheduler's form.
                contextForm = context.Form;
                context.Invoke(() => threads.Add(Thread.CurrentThread.ManagedThreadId));
                // Both Invoke overloads run the action on the form thread, so two of the three
                // recorded ids are the UI thread's.
                context.Invoke(() => threads.Add(Thread.CurrentThread.ManagedThreadId), true);
                lock (threads) { threads.Add(Thread.CurrentThread.ManagedThreadId); }
            }, true);
            Form form = null;
            int uiThread = RunForm((scheduler, onForm) =>
            {
                form = scheduler.Form;
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                WaitFor(() => threads.Count == 3);
            });
            Assert.Same(form, contextForm);
            Assert.Equal(2, threads.FindAll(thread => thread == uiThread).Count);
        }

        [Fact]
        public void ToSettingsStringListsChosenParts()
        {
            Task task = new Task("j8", TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1), TimeSpan.Zero, Nothing, true);
            // The flags pick, in order, the initial delay ("+"), the interval ("*"), the overlap
            // period ("%") and the enabled state.
            Assert.Equal("+ 00:00:05 * 00:01:00 % 00:00:00, enabled", task.ToSettingsString(true, true, true, true));
            task.Enabled = false;
            task.Interval = TimeSpan.FromDays(1);
            // Only the interval and the state are shown. One day prints in default TimeSpan format
            // as 1.00:00:00.
            Assert.Equal("* 1.00:00:00, disabled", task.ToSettingsString(false, true, false, true));
        }

        [Fact]
        public void InvalidSettingsAreRefused()
        {
            Task task = new Task();
            Assert.Throws<ArgumentNullException>(() => task.Name = null);
            // Negative delays are refused with the offending value, the property name and the
            // bound in the exception.
            ArgumentOutOfRangeException exception = Assert.Throws<ArgumentOutOfRangeException>(() => task.InitialDelay = Ms(-1));
            Assert.Equal(Ms(-1), exception.ActualValue);
            Assert.Contains("InitialDelay", exception.Message);
            Assert.Contains("greater than or equal to TimeSpan.Zero", exception.Message);
            Assert.Throws<ArgumentOutOfRangeException>(() => task.PreventOverlapPeriod = Ms(-1));
            // The interval must be strictly positive, so zero is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => task.Interval = TimeSpan.Zero);

            TaskScheduler scheduler = new TaskScheduler(new Form());
            Task noCallback = new Task();
            noCallback.Name = "x";
            noCallback.Interval = Ms(1);
            // A task without a callback is refused and stays uncontrolled. One without a name
            // fails with ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => scheduler.Add(noCallback));
            Assert.False(noCallback.Controlled);
            Task noName = new Task();
            noName.Interval = Ms(1);
            noName.Callback = Nothing;
            Assert.Throws<ArgumentNullException>(() => scheduler.Add(noName));
            Task controlled = new Task("y", Ms(1), Ms(1), TimeSpan.Zero, Nothing, true);
            scheduler.Add(controlled);
            // A task held by one scheduler cannot be added to another.
            Assert.Throws<InvalidOperationException>(() => new TaskScheduler(new Form()).Add(controlled));
            Assert.Throws<ArgumentNullException>(() => new TaskScheduler(null));
        }

        [Fact]
        public void StopStartAndCloseForm()
        {
            Task task = new Task("j10", Ms(200), Ms(100), TimeSpan.Zero, Nothing, true);
            RunForm((scheduler, onForm) =>
            {
                onForm(() => { scheduler.Add(task); scheduler.Start(); });
                WaitFor(() => task.ExecutionsFinishedCount >= 2);
                onForm(scheduler.Stop);
                Assert.Null(scheduler.CurrentScheduledTask);
                AssertNoNewRuns(task);

                DateTime before = DateTime.Now;
                // Restarting after Stop resets the run counters and schedules the task afresh at
                // now plus its 200 ms initial delay.
                onForm(scheduler.Start);
                Assert.Equal(0, task.ExecutionsStartedCount);
                Assert.Equal(0, task.ExecutionsFinishedCount);
                Assert.InRange(task.ScheduledOn, before + Ms(200), DateTime.Now + Ms(200));
                WaitFor(() => task.ExecutionsFinishedCount >= 1);

                // Closing the form leaves nothing scheduled and no further runs.
                onForm(scheduler.Form.Close);
                Assert.True(scheduler.FormIsClosed);
                Assert.Null(scheduler.CurrentScheduledTask);
                AssertNoNewRuns(task);
            });
        }

        [Fact]
        public void NextTaskIsEnabledOneDueFirst()
        {
            Task late = new Task("late", TimeSpan.FromMinutes(10), Ms(1), TimeSpan.Zero, Nothing, true);
            Task soon = new Task("soon", TimeSpan.FromMinutes(5), Ms(1), TimeSpan.Zero, Nothing, true);
            Task disabled = new Task("disabled", TimeSpan.FromMinutes(1), Ms(1), TimeSpan.Zero, Nothing, false);
            Task added = new Task("added", TimeSpan.FromMinutes(2), Ms(1), TimeSpan.Zero, Nothing, true);
            Task farAway = new Task("far", TimeSpan.FromDays(30), Ms(1), TimeSpan.Zero, Nothing, true);
            RunForm((scheduler, onForm) => onForm(() =>
            {
                // Tasks added after Start are scheduled immediately, and the current task is the
                // enabled one due first.
                scheduler.Add(farAway);
                scheduler.Start();
                Assert.Same(farAway, scheduler.CurrentScheduledTask);
                scheduler.Add(late);
                scheduler.Add(soon);
                // The disabled task would be due soonest at 1 minute, but it is not considered.
                scheduler.Add(disabled);
                Assert.Same(soon, scheduler.CurrentScheduledTask);
                scheduler.Add(added);
                Assert.Same(added, scheduler.CurrentScheduledTask);
                Assert.Equal(added.ScheduledOn, scheduler.ScheduledOn);
                // A task displaced as current must read DateTime.MinValue for ScheduledOn, and the
                // scheduler's own ScheduledOn matches the current task's.
                Assert.Equal(DateTime.MinValue, soon.ScheduledOn);
            }));
        }
    }
}
