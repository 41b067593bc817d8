namespace Ixvelia.Tasks
{
    /// <summary>
    /// Делегат, вызываемый с контекстом выполнения задачи.
    /// </summary>
    /// <param name="executionContext">Контекст выполнения задачи.</param>
    public delegate void TaskCallback(TaskExecutionContext executionContext);
}
