namespace O365Comm.Utilities
{
    /// <summary>
    /// Activity monitoring handed in by the library's caller; connectors report their current
    /// activity or last error through Message.
    /// </summary>
    public interface IActivityReporter
    {
        string Message { get; set; }
    }
}
