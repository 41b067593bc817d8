/*
 * Shows a window whose label displays the current time, driven by two recurring tasks on a
 * scheduler bound to that form. One task writes the time and its run count into the label each
 * second and stores that text as the run result; the other throws every three seconds. Finished
 * runs and scheduler log entries go to the console, and scheduling begins once the form is shown.
 */
using System;
using System.Windows.Forms;

namespace Ixvelia.Tasks.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Form form = new Form();
            form.Text = "Ixvelia.Tasks example";
            Label label = new Label();
            label.Dock = DockStyle.Fill;
            form.Controls.Add(label);

            TaskScheduler scheduler = new TaskScheduler(form);
            // The arguments are name, initial delay, interval, overlap period, callback and
            // enabled flag, so this task first runs at once and then every second.
            scheduler.Add(new Task("clock", TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.Zero, context =>
            {
                string text = DateTime.Now.ToLongTimeString() + ", run " + context.Task.ExecutionsStartedCount;
                context.Result = text;
                // The callback runs on a worker thread, not the form's thread, so the label is
                // changed through context.Invoke.
                context.Invoke(() => label.Text = text);
            }, true));
            scheduler.Add(new Task("failing", TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3), TimeSpan.Zero, context =>
            {
                throw new InvalidOperationException("this task fails every 3 seconds");
            }, true));

            scheduler.TaskFinished += (sender, e) =>
            {
                string outcome = e.Exception != null ? "failed: " + e.Exception.Message : "result: " + e.Result;
                Console.WriteLine(e.Task.Name + " finished in " + e.Duration.TotalMilliseconds + " ms, " + outcome);
            };
            scheduler.Log += (sender, e) => Console.WriteLine(e.LogLevel + ": " + e.Message);
            form.Shown += (sender, e) => scheduler.Start();
            Application.Run(form);
        }
    }
}
