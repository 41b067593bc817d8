namespace Ixvelia.Tasks
{
    /// <summary>
    /// Обработчик событий задачи.
    /// </summary>
    /// <param name="sender">Ссылка на отправителя.</param>
    /// <param name="e">EventArgs.</param>
    public delegate void TaskPropertyChangedEventHandler(object sender, TaskPropertyChangedEventArgs e);
}
