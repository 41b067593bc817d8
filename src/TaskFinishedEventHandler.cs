namespace Ixvelia.Tasks
{
    /// <summary>
    /// Обработчик событий отмены и выполнения задачи.
    /// </summary>
    /// <param name="sender">Ссылка на отправителя.</param>
    /// <param name="e">EventArgs.</param>
    public delegate void TaskFinishedEventHandler(object sender, TaskFinishedEventArgs e);
}
