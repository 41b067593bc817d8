namespace Ixvelia.Tasks
{
    /// <summary>
    /// Обработчик событий запуска задачи.
    /// </summary>
    /// <param name="sender">Ссылка на отправителя.</param>
    /// <param name="e">EventArgs.</param>
    public delegate void TaskStartingEventHandler(object sender, TaskStartingEventArgs e);
}
