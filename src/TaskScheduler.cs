/*
 * Runs named tasks on a timer owned by a Windows Forms form, and each execution gets its own
 * background thread. The scheduler keeps one Task.Controller per added Task, and each controller
 * holds a virtual next-run time. ScheduleNext arms a single WinForms timer for the earliest
 * enabled controller, and delays it while a running task's overlap window is still open. When the
 * timer ticks, TaskStarting subscribers may cancel or postpone the run. Otherwise the controller's
 * Run executes the callback on a new thread and marshals start and finish bookkeeping back to the
 * form's thread through Invoke, whose events trigger rescheduling. Property changes on a
 * controlled task raise PropertyChanged, which reschedules when the change affects timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Ixvelia.Tasks
{
    /// <summary>
    /// One instance is created per Task and reused for every TaskStarted notification of that task.
    /// </summary>
    public class TaskEventArgs : EventArgs
    {
        public Task Task { get; private set; }

        public TaskEventArgs(Task task)
        {
            if (task == null) { throw new ArgumentNullException("task"); }
            Task = task;
        }
    }

    /// <summary>
    /// Passed to TaskStarting handlers before each run. Timer_Tick checks Cancel before the
    /// postpone duration, so Cancel wins when both are set, and a postpone of zero lets the run go
    /// ahead.
    /// </summary>
    public class TaskStartingEventArgs : EventArgs
    {
        public Task Task { get; private set; }
        public TimeSpan PostponeDuration { get; private set; }
        public string PostponeReason { get; private set; }
        public bool Cancel { get; set; }

        public TaskStartingEventArgs(Task task)
        {
            if (task == null) { throw new ArgumentNullException("task"); }
            Task = task;
        }

        /// <summary>
        /// Only the latest call counts, since each call overwrites both values; negative durations
        /// are refused.
        /// </summary>
        public void Postpone(TimeSpan duration, string reason)
        {
            if (duration < TimeSpan.Zero) { throw new ArgumentOutOfRangeException("duration"); }
            PostponeDuration = duration;
            PostponeReason = reason;
        }
        public void Postpone(TimeSpan duration)
        {
            Postpone(duration, null);
        }
    }

    public class TaskFinishedEventArgs : EventArgs
    {
        public Task Task { get; private set; }
        public TimeSpan Duration { get; private set; }
        public Exception Exception { get; private set; }
        public bool Aborted { get; private set; }
        public object Result { get; private set; }
        public bool ResultUsed { get; private set; }

        /// <summary>
        /// Result and ResultUsed are read from the execution context after the callback has
        /// returned or thrown, so they reflect whatever the callback stored there.
        /// </summary>
        public TaskFinishedEventArgs(Task task, TimeSpan duration, Exception exception, bool aborted, object result, bool resultUsed)
        {
            if (task == null) { throw new ArgumentNullException("task"); }
            Task = task;
            Duration = duration;
            Exception = exception;
            Aborted = aborted;
            Result = result;
            ResultUsed = resultUsed;
        }
    }

    public class LogEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public LogLevel LogLevel { get; private set; }
        public Exception Exception { get; private set; }

        public LogEventArgs(string message, LogLevel logLevel, Exception exception)
        {
            if (message == null) { throw new ArgumentNullException("message"); }
            Message = message;
            LogLevel = logLevel;
            Exception = exception;
        }
    }

    public class TaskPropertyChangedEventArgs : EventArgs
    {
        public string PropertyName { get; private set; }
        public object PropertyValue { get; private set; }
        public bool ShouldReschedule { get; private set; }

        public TaskPropertyChangedEventArgs(string propertyName, object propertyValue, bool shouldReschedule)
        {
            if (propertyName == null) { throw new ArgumentNullException("propertyName"); }
            PropertyName = propertyName;
            PropertyValue = propertyValue;
            ShouldReschedule = shouldReschedule;
        }
    }

    public class Task
    {
        /// <summary>
        /// Binds one Task to one TaskScheduler and holds the per-binding state: the next virtual
        /// run time and the thread currently executing the callback.
        /// </summary>
        public class Controller
        {
            public TaskScheduler TaskScheduler { get; private set; }
            public Task Task { get; private set; }
            /// <summary>
            /// DateTime.MinValue here means not scheduled; VirtualScheduled tests exactly that
            /// value.
            /// </summary>
            public DateTime VirtualScheduledOn { get; private set; }

            /// <summary>
            /// Set for the span of Run so AbortThread can reach the worker thread; null when idle.
            /// </summary>
            private Thread runningThread;

            public event TaskEventHandler TaskStarted;
            protected void OnTaskStarted(Task task)
            {
                if (TaskStarted != null) { TaskStarted(this, task.TaskEventArgs); }
            }
            public event TaskFinishedEventHandler TaskFinished;
            protected void OnTaskFinished(TaskFinishedEventArgs e)
            {
                if (TaskFinished != null) { TaskFinished(this, e); }
            }
            public event LogEventHandler Log;
            protected void OnLog(LogLevel logLevel, string message, Exception exception)
            {
                if (Log != null) { Log(this, new LogEventArgs(message, logLevel, exception)); }
            }

            internal Controller(TaskScheduler scheduler, Task task)
            {
                if (scheduler == null) { throw new ArgumentNullException("scheduler"); }
                if (task == null) { throw new ArgumentNullException("task"); }
                // A task can be bound only once, because the controller field set below is never
                // cleared.
                if (task.Controlled) { throw new InvalidOperationException("Task " + task.Name + " is controlled by another Controller."); }
                // Each property is assigned to itself so its setter's validation runs while the
                // task is still uncontrolled. A task built with the parameterless constructor
                // still has a null Name, a zero Interval and the placeholder callback, so one of
                // these assignments throws and the task is never added.
                task.Name = task.Name;
                task.Enabled = task.Enabled;
                task.InitialDelay = task.InitialDelay;
                task.Interval = task.Interval;
                task.PreventOverlapPeriod = task.PreventOverlapPeriod;
                task.Callback = task.Callback;
                TaskScheduler = scheduler;
                Task = task;
                // Setting this makes Controlled true, after which Name and Callback can no longer
                // change and the timing setters start raising PropertyChanged.
                Task.controller = this;
                VirtualScheduledOn = DateTime.MinValue;
            }

            public bool VirtualScheduled
            {
                get { return VirtualScheduledOn != DateTime.MinValue; }
            }

            /// <summary>
            /// Earliest time a new run may start while the current one is still going: StartedOn
            /// 10:00:00 with a 30 second period gives 10:00:30. It is computed from StartedOn even
            /// after the run has finished, so ScheduleNext only applies it while the task is
            /// running.
            /// </summary>
            public DateTime OverlapEnd
            {
                get
                {
                    DateTime startedOn = Task.StartedOn;
                    // No start yet, or a zero period, means there is no overlap window.
                    if (startedOn == DateTime.MinValue || Task.PreventOverlapPeriod == TimeSpan.Zero) { return DateTime.MinValue; }
                    else { return startedOn.Add(Task.PreventOverlapPeriod); }
                }
            }

            public void ExecutionCancelled()
            {
                Task.ExecutionsCancelledCount++;
            }

            public void ExecutionPostponed()
            {
                Task.ExecutionsPostponedCount++;
            }

            /// <summary>
            /// Clears the counters and timestamps so the next VirtualScheduleAuto treats the task
            /// as never run and uses InitialDelay. A run in progress keeps its StartedOn, so
            /// IsRunning stays true and that run's finish is still recorded.
            /// </summary>
            public void Reset()
            {
                lock (this)
                {
                    if (!Task.IsRunning)
                    {
                        Task.StartedOn = DateTime.MinValue;
                        Task.FinishedOn = DateTime.MinValue;
                    }
                    Task.ExecutionsStartedCount = 0;
                    Task.ExecutionsCancelledCount = 0;
                    Task.ExecutionsPostponedCount = 0;
                    Task.ExecutionsFinishedCount = 0;
                    Task.ExecutionErrorsCount = 0;
                    Task.LastExecutionError = null;
                    Task.LastExecutionDuration = TimeSpan.MinValue;
                }
            }

            /// <summary>
            /// TimeSpan.MaxValue is treated as never and clears the schedule rather than being
            /// added to the date, which would exceed DateTime's range.
            /// </summary>
            public void VirtualSchedule(DateTime dateFrom, TimeSpan timeSpan)
            {
                VirtualScheduledOn = timeSpan == TimeSpan.MaxValue ? DateTime.MinValue : dateFrom.Add(timeSpan);
            }
            /// <summary>
            /// Before the first run the delay is InitialDelay, afterwards Interval. With
            /// InitialDelay 5 s and Interval 60 s, a fresh task added at 10:00:00 gets 10:00:05.
            /// </summary>
            public void VirtualScheduleAuto(DateTime dateFrom)
            {
                TimeSpan timeSpan = Task.HasRun ? Task.Interval : Task.InitialDelay;
                VirtualSchedule(dateFrom, timeSpan);
            }

            /// <summary>
            /// Runs on the background thread started by Timer_Tick. The start and finish
            /// bookkeeping is pushed to the form's thread with a blocking Invoke, so the Task's
            /// state and events are updated there, and the start block completes before the
            /// callback runs.
            /// </summary>
            public void Run()
            {
                Stopwatch stopwatch = null;
                Exception exception = null;
                // Created before the try so the finally block can read Result and ResultUsed even
                // if the callback throws.
                TaskExecutionContext executionContext = new TaskExecutionContext(this);
                bool aborted = false;
                try
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                    runningThread = Thread.CurrentThread;

                    // Blocking here means StartedOn is set before the callback begins, and the
                    // scheduler's TaskStarted handler has already rescheduled with this run's
                    // overlap window.
                    TaskScheduler.Invoke(() =>
                    {
                        lock (this)
                        {
                            Task.StartedOn = DateTime.Now;
                            Task.FinishedOn = DateTime.MinValue;
                            Task.ExecutionsStartedCount++;
                        }
                        // After the form closes, Invoke runs this inline on the worker thread, so
                        // events are skipped and only the counters are updated.
                        if (TaskScheduler.FormIsClosed) { return; }
                        OnTaskStarted(Task);
                        Task.OnStarted();
                    }, false);

                    // Read once into a local; a null callback simply produces a run with no work.
                    TaskCallback callback = Task.Callback;
                    if (callback != null)
                    {
                        callback(executionContext);
                    }
                }
                catch (ThreadAbortException) { aborted = true; }
                catch (Exception e) { exception = e; }
                finally
                {
                    // Cleared first so a later AbortThread call finds no thread to abort.
                    runningThread = null;

                    // Duration covers the whole Run, including time spent waiting for the form's
                    // thread in the start Invoke.
                    TimeSpan duration = TimeSpan.Zero;
                    if (stopwatch != null)
                    {
                        stopwatch.Stop();
                        duration = stopwatch.Elapsed;
                    }

                    // Again blocking, so FinishedOn is set and IsRunning turns false before the
                    // scheduler's TaskFinished handler recomputes the timer.
                    TaskScheduler.Invoke(() =>
                    {
                        lock (this)
                        {
                            Task.FinishedOn = DateTime.Now;
                            Task.ExecutionsFinishedCount++;
                            Task.LastExecutionError = exception;
                            Task.LastExecutionDuration = duration;
                            // An aborted run leaves exception null, so it is counted as finished
                            // but not as an error.
                            if (exception != null) { Task.ExecutionErrorsCount++; }
                        }

                        if (TaskScheduler.FormIsClosed) { return; }

                        TaskFinishedEventArgs e = new TaskFinishedEventArgs(Task, duration, exception, aborted, executionContext.Result, executionContext.ResultUsed);
                        OnTaskFinished(e);
                        Task.OnFinished(e);
                    }, false);
                }
            }

            /// <summary>
            /// Does nothing unless the task is running and a worker thread is recorded.
            /// </summary>
            public void AbortThread()
            {
                if (!Task.IsRunning) { return; }
                if (runningThread == null) { return; }

                OnLog(LogLevel.Warn, "task " + Task.Name + " thread abort requested", null);
                try
                {
                    // When called from the task's own thread, Abort raises ThreadAbortException
                    // right here, which is logged as a warning; any other exception is logged as
                    // an error.
                    try { runningThread.Abort(); }
                    catch (ThreadAbortException) { OnLog(LogLevel.Warn, "task " + Task.Name + " thread was aborted", null); }
                    catch (Exception e) { OnLog(LogLevel.Error, "task " + Task.Name + " AbortThread", e); }
                }
                finally { runningThread = null; }
            }
        }

        private Controller controller;
        private string name;
        private bool enabled;
        private TimeSpan initialDelay;
        private TimeSpan interval;
        private TimeSpan preventOverlapPeriod;

        public DateTime StartedOn { get; private set; }
        public DateTime FinishedOn { get; private set; }
        public int ExecutionsStartedCount { get; private set; }
        public int ExecutionsFinishedCount { get; private set; }
        public int ExecutionsCancelledCount { get; private set; }
        public int ExecutionsPostponedCount { get; private set; }
        public int ExecutionErrorsCount { get; private set; }
        public Exception LastExecutionError { get; private set; }
        public TimeSpan LastExecutionDuration { get; private set; }
        /// <summary>
        /// Created once in each constructor and handed to every TaskStarted subscriber.
        /// </summary>
        public TaskEventArgs TaskEventArgs { get; private set; }

        public event EventHandler Started;
        protected void OnStarted()
        {
            if (Started != null) { Started(this, EventArgs.Empty); }
        }
        public event TaskFinishedEventHandler Finished;
        protected void OnFinished(TaskFinishedEventArgs e)
        {
            if (Finished != null) { Finished(this, e); }
        }
        public event TaskPropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName, object propertyValue, bool shouldReschedule)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new TaskPropertyChangedEventArgs(propertyName, propertyValue, shouldReschedule)); }
        }

        public TaskScheduler TaskScheduler 
        { 
            get { return controller == null ? null : controller.TaskScheduler; }
        }

        public bool Controlled
        {
            get { return controller != null; }
        }

        /// <summary>
        /// Only the task the timer is currently armed for counts as scheduled; other tasks with a
        /// virtual run time report false, and ScheduledOn reports MinValue for them.
        /// </summary>
        public bool Scheduled
        {
            get { return controller != null && controller.TaskScheduler != null && controller.TaskScheduler.CurrentScheduledTask == this; }
        }

        public DateTime ScheduledOn
        {
            get { return (controller == null || controller.TaskScheduler == null || controller.TaskScheduler.CurrentScheduledTask != this) ? DateTime.MinValue : controller.TaskScheduler.ScheduledOn; }
        }

        /// <summary>
        /// Run sets StartedOn and clears FinishedOn together at the start, so this holds from that
        /// moment until the finish block sets FinishedOn.
        /// </summary>
        public bool IsRunning
        {
            get { return StartedOn != DateTime.MinValue && FinishedOn == DateTime.MinValue; }
        }

        public bool HasRun
        {
            get { return StartedOn != DateTime.MinValue; }
        }

        public string Name
        {
            get { return name; }
            // Assigning the current value is a no-op even for a controlled task; only a real
            // change throws.
            set
            {
                if (value == null) { throw TaskScheduler.Utils.GetPropertyNullException("Name"); }
                if (value != name)
                {
                    if (Controlled) { throw GetInvalidPropertyChangeException("Name"); }
                    name = value;
                }
            }
        }
        public bool Enabled
        {
            get { return enabled; }
            // Enabling a controlled task schedules it from now, using InitialDelay or Interval
            // depending on HasRun. Both directions request a reschedule, since ScheduleNext skips
            // disabled tasks.
            set
            {
                if (value != enabled)
                {
                    enabled = value;
                    if (Controlled)
                    {
                        if (value) { controller.VirtualScheduleAuto(DateTime.Now); }
                        OnPropertyChanged("Enabled", value, true);
                    }
                }
            }
        }
        /// <summary>
        /// Placeholder marking an unset callback. The setter refuses it, so a task still holding it
        /// fails the Controller's validation.
        /// </summary>
        private TaskCallback callback = NullCallback;
        public TaskCallback Callback
        {
            get { return callback; }
            set
            {
                // Delegates compare equal when they wrap the same method and target, so any
                // delegate to NullCallback is refused.
                if (value == new TaskCallback(NullCallback)) { throw TaskScheduler.Utils.GetPropertyNotInitializedException("Callback"); }
                if (value != callback)
                {
                    if (Controlled) { throw GetInvalidPropertyChangeException("Callback"); }
                    callback = value;
                }
            }
        }
        public TimeSpan InitialDelay
        {
            get { return initialDelay; }
            // Only affects timing before the first run; after that the new value is stored without
            // moving the schedule.
            set
            {
                if (value < TimeSpan.Zero) { throw TaskScheduler.Utils.GetPropertyValueOutOfRangeException("InitialDelay", value, "greater than or equal to TimeSpan.Zero"); }
                if (value != initialDelay)
                {
                    initialDelay = value;
                    if (Controlled)
                    {
                        // Rescheduled from now, not from when the task was added: setting 10 s at
                        // 10:00:03 gives 10:00:13.
                        bool shouldReschedule = !HasRun;
                        if (shouldReschedule) { controller.VirtualSchedule(DateTime.Now, initialDelay); }
                        OnPropertyChanged("InitialDelay", value, shouldReschedule);
                    }
                }
            }
        }
        public TimeSpan Interval
        {
            get { return interval; }
            // Zero is refused here, while InitialDelay accepts it.
            set
            {
                if (value <= TimeSpan.Zero) { throw TaskScheduler.Utils.GetPropertyValueOutOfRangeException("Interval", value, "greater than TimeSpan.Zero"); }
                if (value != interval)
                {
                    interval = value;
                    if (Controlled)
                    {
                        // Measured from the last start: StartedOn 10:00:00 with a new Interval of
                        // 2 minutes gives 10:02:00. If that time is already past, the timer fires
                        // after 1 ms.
                        bool shouldReschedule = HasRun;
                        if (shouldReschedule) { controller.VirtualSchedule(StartedOn, interval); }
                        OnPropertyChanged("Interval", value, shouldReschedule);
                    }
                }
            }
        }
        public TimeSpan PreventOverlapPeriod
        {
            get { return preventOverlapPeriod; }
            set
            {
                if (value < TimeSpan.Zero) { throw TaskScheduler.Utils.GetPropertyValueOutOfRangeException("PreventOverlapPeriod", value, "greater than or equal to TimeSpan.Zero"); }
                if (value != preventOverlapPeriod)
                {
                    preventOverlapPeriod = value;
                    if (Controlled)
                    {
                        // The overlap window only matters while a run is in progress, so only then
                        // is a reschedule requested.
                        bool shouldReschedule = IsRunning;
                        OnPropertyChanged("PreventOverlapPeriod", value, shouldReschedule); 
                    }
                }
            }
        }

        /// <summary>
        /// Leaves Name null, Interval zero and the placeholder callback; these must be set before
        /// the task is added to a scheduler.
        /// </summary>
        public Task()
        {
			Enabled = true;
			// TimeSpan.MinValue marks that no execution has been measured yet, matching what Reset
			// stores.
			LastExecutionDuration = TimeSpan.MinValue;
            TaskEventArgs = new TaskEventArgs(this);
        }
        /// <summary>
        /// Each value goes through its setter, so invalid arguments throw here just as they would
        /// later.
        /// </summary>
        public Task(string name, TimeSpan initialDelay, TimeSpan interval, TimeSpan preventOverlapPeriod, TaskCallback callback, bool enabled)
        {
			Name = name;
			InitialDelay = initialDelay;
			Interval = interval;
			PreventOverlapPeriod = preventOverlapPeriod;
			Callback = callback;
			Enabled = enabled;
			LastExecutionDuration = TimeSpan.MinValue;
            TaskEventArgs = new TaskEventArgs(this);
        }

        /// <summary>
        /// An uncontrolled task has no worker thread, so nothing happens.
        /// </summary>
        public void AbortThread()
        {
            if (Controlled) { controller.AbortThread(); }
        }

        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Builds a compact summary with "+" for InitialDelay, "*" for Interval and "%" for
        /// PreventOverlapPeriod. For example, with every flag set except preventOverlapPeriod, and
        /// values of 5 s and 1 minute, it gives "+ 00:00:05 * 00:01:00, enabled". With no time
        /// flags the first item is empty, so the result begins with ", ".
        /// </summary>
        public string ToSettingsString(bool initialDelay, bool interval, bool preventOverlapPeriod, bool enabled)
        {
            List<string> items = new List<string>();
            if (initialDelay) { items.Add("+ " + TaskScheduler.Utils.TimeSpanToString(InitialDelay)); }
            if (interval) { items.Add("* " + TaskScheduler.Utils.TimeSpanToString(Interval)); }
            if (preventOverlapPeriod) { items.Add("% " + TaskScheduler.Utils.TimeSpanToString(PreventOverlapPeriod)); }
            string timeSpans = string.Join(" ", items.ToArray());

            items.Clear();
            items.Add(timeSpans);
            if (enabled) { items.Add(Enabled ? "enabled" : "disabled"); }
            return string.Join(", ", items.ToArray());
        }

        private static Exception GetInvalidPropertyChangeException(string propertyName)
        {
            return new InvalidOperationException("Changing the " + propertyName + " property of a controlled Task is not allowed.");
        }

        private static void NullCallback(TaskExecutionContext executionContext)
        {
            // Do nothing...
        }
    }

    public class TaskScheduler
    {
        public static class Utils
        {
            public static ArgumentNullException GetPropertyNullException(string propertyName)
            {
                return new ArgumentNullException(propertyName, "The " + propertyName + " property cannot be null.");
            }

            public static InvalidOperationException GetPropertyNotInitializedException(string propertyName)
            {
                return new InvalidOperationException("The " + propertyName + " property is not initialized.");
            }

            public static ArgumentOutOfRangeException GetPropertyValueOutOfRangeException(string propertyName, object value, string condition)
            {
                return new ArgumentOutOfRangeException(propertyName, value, "The " + propertyName + " property must be " + condition + ".");
            }

            /// <summary>
            /// Uses TimeSpan's default format, such as 00:01:30 or 1.02:00:00.
            /// </summary>
            public static string TimeSpanToString(TimeSpan timeSpan)
            {
                return timeSpan.ToString();
            }
        }

        /// <summary>
        /// Kept in insertion order, so ScheduleNext picks the first of equally early controllers.
        /// </summary>
        private List<Task.Controller> controllers = new List<Task.Controller>();
        /// <summary>
        /// Ticks on the thread that owns the form's message loop. This single timer serves all
        /// tasks and is re-armed by ScheduleNext.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The controller the timer is armed for, with ScheduledOn as its due time; both are
        /// cleared each time ScheduleNext begins.
        /// </summary>
        private Task.Controller scheduledController;
        private bool started;

        public Form Form { get; private set; }
        public bool FormIsClosed { get; private set; }
        public DateTime ScheduledOn { get; private set; }

        public Task CurrentScheduledTask
        {
            get { return scheduledController == null ? null : scheduledController.Task; }
        }

        public event TaskStartingEventHandler TaskStarting;
        protected void OnTaskStarting(TaskStartingEventArgs e)
        {
            if (TaskStarting != null) { TaskStarting(this, e); }
        }
        public event TaskEventHandler TaskStarted;
        protected void OnTaskStarted(TaskEventArgs e)
        {
            if (TaskStarted != null) { TaskStarted(this, e); }
        }
        public event TaskFinishedEventHandler TaskFinished;
        protected void OnTaskFinished(TaskFinishedEventArgs e)
        {
            if (TaskFinished != null) { TaskFinished(this, e); }
        }
        public event LogEventHandler Log;
        protected void OnLog(LogLevel logLevel, string message, Exception exception)
        {
            if (Log != null) { Log(this, new LogEventArgs(message, logLevel, exception)); }
        }

        public TaskScheduler(Form form)
        {
            if (form == null) { throw new ArgumentNullException("form"); }
            Form = form;
            Form.FormClosed += Form_FormClosed;
            timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Runs the action directly when already on the form's thread or after the form has closed.
        /// Otherwise notBlocking chooses BeginInvoke, which returns at once, over Invoke, which
        /// waits for the action to finish.
        /// </summary>
        public void Invoke(Action action, bool notBlocking)
        {
            if (action == null) { throw new ArgumentNullException("action"); }
            if (FormIsClosed || !Form.InvokeRequired) { action(); }
            else if (notBlocking) { Form.BeginInvoke(action); }
            else { Form.Invoke(action); }
        }

        /// <summary>
        /// The Controller constructor validates and binds the task, and throws before anything is
        /// subscribed or stored. Before Start the task waits for Start to schedule it; after Start
        /// it is scheduled from now right away.
        /// </summary>
        public void Add(Task task)
        {
            Task.Controller controller = new Task.Controller(this, task);
            controller.TaskStarted += Controller_TaskStarted;
            controller.TaskFinished += Controller_TaskFinished;
            controller.Log += Controller_Log;
            task.PropertyChanged += Task_PropertyChanged;
            controllers.Add(controller);
            if (started)
            {
                controller.VirtualScheduleAuto(DateTime.Now);
                ScheduleNext();
            }
        }

        /// <summary>
        /// Counters are reset on every Start, so each task waits its InitialDelay again unless it
        /// is still running.
        /// </summary>
        public void Start()
        {
            started = true;
            DateTime now = DateTime.Now;
            foreach (Task.Controller controller in controllers)
            {
                controller.Reset();
                controller.VirtualScheduleAuto(now);
            }
            ScheduleNext();
        }

        /// <summary>
        /// Only disarms the timer; threads already running their callbacks continue and still
        /// report their finish.
        /// </summary>
        public void Stop()
        {
            started = false;
            ScheduleNext();
        }

        /// <summary>
        /// Stops the timer and clears the current target first, so a stopped scheduler, or one with
        /// nothing enabled and scheduled, ends with no timer armed.
        /// </summary>
        private void ScheduleNext()
        {
            timer.Stop();
            scheduledController = null;
            ScheduledOn = DateTime.MinValue;
            if (!started) { return; }

            foreach (Task.Controller controller in controllers)
            {
                if (!controller.Task.Enabled || !controller.VirtualScheduled) { continue; }
                DateTime scheduledOn = controller.VirtualScheduledOn;
                // A running task cannot start again before its overlap window ends: a task due at
                // 10:00:05 that started at 10:00:00 with a 30 s period is moved to 10:00:30.
                if (controller.Task.IsRunning && controller.OverlapEnd > scheduledOn) { scheduledOn = controller.OverlapEnd; }
                // Only a strictly earlier time replaces the current pick, so on a tie the
                // controller added first is kept.
                if (scheduledController == null || scheduledOn < ScheduledOn)
                {
                    scheduledController = controller;
                    ScheduledOn = scheduledOn;
                }
            }
            if (scheduledController == null) { return; }

            double milliseconds = (ScheduledOn - DateTime.Now).TotalMilliseconds;
            // Clamped to at least 1 ms, because a due time in the past gives a negative value and
            // the timer needs a positive interval. It is also capped at int.MaxValue ms, about
            // 24.8 days, and Timer_Tick re-arms when it fires early, so longer waits are covered
            // in steps.
            timer.Interval = (int)Math.Max(1, Math.Min(int.MaxValue, milliseconds));
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            DateTime now = DateTime.Now;
            // Happens when the interval was capped; the timer is simply re-armed for the remaining
            // time.
            if (now < ScheduledOn)
            {
                ScheduleNext();
                return;
            }

            Task.Controller controller = scheduledController;
            Task task = controller.Task;
            TaskStartingEventArgs startingEventArgs = new TaskStartingEventArgs(task);
            OnTaskStarting(startingEventArgs);
            // A cancelled run still counts the next Interval from now. A postponement counts from
            // now by its own duration and leaves Interval for the run after.
            if (startingEventArgs.Cancel)
            {
                controller.ExecutionCancelled();
                controller.VirtualSchedule(now, task.Interval);
            }
            else if (startingEventArgs.PostponeDuration > TimeSpan.Zero)
            {
                controller.ExecutionPostponed();
                OnLog(LogLevel.Info, "task " + task.Name + " postponed for " + Utils.TimeSpanToString(startingEventArgs.PostponeDuration) + ": " + startingEventArgs.PostponeReason, null);
                controller.VirtualSchedule(now, startingEventArgs.PostponeDuration);
            }
            else
            {
                // The next run is set before the thread starts, so it is measured from the tick,
                // not from when the callback finishes.
                controller.VirtualSchedule(now, task.Interval);
                Thread thread = new Thread(controller.Run);
                // Background threads do not keep the process alive once its foreground threads
                // have ended.
                thread.IsBackground = true;
                thread.Start();
            }
            ScheduleNext();
        }

        /// <summary>
        /// Rescheduling here, once StartedOn is set, applies the overlap window of the run that
        /// just began.
        /// </summary>
        private void Controller_TaskStarted(object sender, TaskEventArgs e)
        {
            ScheduleNext();
            OnTaskStarted(e);
        }

        /// <summary>
        /// Once FinishedOn is set the overlap window no longer applies, so the next due time may
        /// move earlier.
        /// </summary>
        private void Controller_TaskFinished(object sender, TaskFinishedEventArgs e)
        {
            ScheduleNext();
            OnTaskFinished(e);
        }

        private void Controller_Log(object sender, LogEventArgs e)
        {
            OnLog(e.LogLevel, e.Message, e.Exception);
        }

        private void Task_PropertyChanged(object sender, TaskPropertyChangedEventArgs e)
        {
            // Setters may run on any thread, so the recomputation is marshaled to the form's
            // thread and the setter waits for it.
            if (e.ShouldReschedule) { Invoke(ScheduleNext, false); }
        }

        /// <summary>
        /// Setting FormIsClosed first makes Invoke run actions inline from now on, and Stop then
        /// disarms the timer.
        /// </summary>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            FormIsClosed = true;
            Stop();
        }
    }
}
