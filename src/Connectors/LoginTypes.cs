namespace O365Comm.Connectors
{
    /// <summary>
    /// How a connector signs in to its site.
    /// </summary>
    public enum LoginTypes
    {
        Windows,
        Forms,
        Office365
    }

    /// <summary>
    /// Raised by a connector when an operation it ran has completed.
    /// </summary>
    public delegate void O365CommSharePointCallback(BaseConnector sender);
}
