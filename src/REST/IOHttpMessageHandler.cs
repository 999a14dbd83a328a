/*
 * Attaches an authorization to outgoing requests: construction copies a cookie container or
 * credentials into the handler settings, and each send under the access-token method fetches a
 * token and sets a Bearer header before passing the request on.
 */
namespace O365Comm.REST {
  using System;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Message handler used for REST calls. A derived http message handler.
  /// </summary>
  internal class IOHttpMessageHandler : HttpClientHandler {
    #region Fields

    private Authorization m_authorization = new Authorization();

    #endregion Fields

    #region Constructors

    internal IOHttpMessageHandler(Authorization authorization)
      {
      Authorization = authorization;
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~IOHttpMessageHandler() {
      Dispose(false);
    }

    #endregion Constructors

    #region Properties

    internal Authorization Authorization {
      get {
        return m_authorization;
      }

      private set {
        SetAuthorization(value);
      }
    }

    #endregion Properties

    #region Methods

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
      if (Authorization.Method == EmjAuthorizationMethod.AccessToken && Authorization.AccessTokenProvider != null) {
        // The token is fetched on every send, so each request awaits the provider first; a null
        // provider leaves the request without this header.
        var accessToken = await Authorization.AccessTokenProvider.GetAccessTokenAsync(cancellationToken, 5).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
      }

      return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private void SetAuthorization(Authorization authorization) {
      m_authorization = authorization;

      // AccessToken needs no setup here because SendAsync adds its header; None still applies
      // credentials when any are supplied.
      switch (m_authorization.Method) {
        case EmjAuthorizationMethod.Cookie:
          if (m_authorization.CookieContainer != null) {
            CookieContainer = m_authorization.CookieContainer;
          }
          break;

        case EmjAuthorizationMethod.None:
        case EmjAuthorizationMethod.Credentials:
          if (m_authorization.Credentials != null) {
            // Lets the handler send credentials up front on later requests instead of waiting for
            // a challenge.
            PreAuthenticate = true;
            Credentials = m_authorization.Credentials;
          }
          break;
      }
    }

    #endregion Methods
  }
}
