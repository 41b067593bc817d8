namespace Ixvelia.Tasks
{
    /// <summary>
    /// Обработчик события TaskEventHandler.
    /// </summary>
    /// <param name="sender">Объект-отправитель.</param>
    /// <param name="e">Аргументы события.</param>
    public delegate void TaskEventHandler(object sender, TaskEventArgs e);
}
