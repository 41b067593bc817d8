using System;

namespace Ixvelia.Tasks
{
    /// <summary>
    /// Контекст выполнения задачи.
    /// </summary>
    public class TaskExecutionContext
    {
        private Task.Controller controller;
        private object result;

        /// <summary>
        /// Результативный объект.
        /// </summary>
        public object Result
        {
            get { return result; }
            set
            {
                result = value;
                // Set on every assignment, null included, so a task that stores null as its result
                // is still told apart from one that never stored a result.
                this.ResultUsed = true;
            }
        }

        /// <summary>
        /// Возвращает true, если был присвоен результативный объект.
        /// </summary>
        public bool ResultUsed { get; private set; }

        /// <summary>
        /// Задача.
        /// </summary>
        public Task Task { get { return controller.Task; } }

        /// <summary>
        /// Окно задачи.
        /// </summary>
        public System.Windows.Forms.Form Form
        {
            get { return controller.TaskScheduler.Form; }
        }

        /// <summary>
        /// Создает новый контекст выполнения.
        /// </summary>
        /// <param name="controller">Контроллер.</param>
        public TaskExecutionContext(Task.Controller controller)
        {
            // Checked here because Task, Form, Invoke and AbortThread all go through the
            // controller with no null check of their own.
            if (controller == null) throw new ArgumentNullException("controller");
            this.controller = controller;
        }

        /// <summary>
        /// Безопасный вызов кода из потока задачи, синхронный или асинхронный.
        /// </summary>
        /// <param name="action">Код.</param>
        /// <param name="notBlocking">Если <b>true</b>, то вернуть управление сразу после отправки сообщения в очередь.</param>
        public void Invoke(Action action, bool notBlocking) 
        {
            // A null action fails here, on the calling thread, before anything reaches the
            // scheduler.
            if (action == null) throw new ArgumentNullException("action");
            controller.TaskScheduler.Invoke(action, notBlocking);
        }

        /// <summary>
        /// Безопасный вызов кода из потока задачи, синхронный.
        /// </summary>
        /// <param name="action">Код.</param>
        public void Invoke(Action action)
        {
            // This overload always blocks, passing notBlocking as false.
            this.Invoke(action, false);
        }

        /// <summary>
        /// Прервать поток.
        /// </summary>
        public void AbortThread()
        {
            this.controller.AbortThread();
        }
    }
}
