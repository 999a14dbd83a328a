/*
 * An HttpClient that keeps a typed reference to its sending message handler, so derived clients
 * reach its authorization.
 */
namespace O365Comm.REST
{
  using System.Net.Http;

  internal class IOHttpClientBase : HttpClient
  {
    #region Constructors

    internal IOHttpClientBase(IOHttpMessageHandler handler)
      : base(handler)
    {
      Handler = handler;
    }

    #endregion Constructors

    #region Properties

    internal IOHttpMessageHandler Handler { get; private set; }

    #endregion Properties
  }
}
