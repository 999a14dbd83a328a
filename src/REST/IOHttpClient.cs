namespace O365Comm.REST
{
  using System.Net.Http;

  /// <summary>
  /// Http client for REST calls, authorized by its message handler
  /// </summary>
  internal class IOHttpClient : IOHttpClientBase
  {
    #region Constructors

    /// <summary>
    /// Each client creates its own handler, so its authorization is fixed for the life of the
    /// client.
    /// </summary>
    internal IOHttpClient(Authorization authorization)
      : base(new IOHttpMessageHandler(authorization))
    {
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~IOHttpClient()
    {
      Dispose(false);
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Read through the handler, so the client always reports the authorization actually used on
    /// requests.
    /// </summary>
    internal Authorization Authorization => Handler.Authorization;

    #endregion Properties
  }
}
