namespace Ixvelia.Tasks
{
    /// <summary>
    /// Уровень отладочной информации.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Debug.
        /// </summary>
        Debug,

        /// <summary>
        /// Info.
        /// </summary>
        Info,

        /// <summary>
        /// Warning.
        /// </summary>
        Warn,

        /// <summary>
        /// Error.
        /// </summary>
        Error
    }
}
