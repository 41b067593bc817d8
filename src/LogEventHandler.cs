namespace Ixvelia.Tasks
{
    /// <summary>
    /// Обработчик событий логгирования.
    /// </summary>
    /// <param name="sender">Ссылка на отправителя.</param>
    /// <param name="e">EventArgs.</param>
    public delegate void LogEventHandler(object sender, LogEventArgs e);
}
