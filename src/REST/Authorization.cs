namespace O365Comm.REST {
  using System;
  using System.Net;
  using System.Threading;
  using System.Threading.Tasks;
  using O365Comm.Utilities;

  /// <summary>
  /// Encapsulate the content of an authorization: The authentication method used, along with
  /// the necessary information used to authorize a request.
  /// </summary>
  public class Authorization : IEquatable<Authorization> {
    #region Properties

    /// <summary>
    /// Selects which of the other properties apply. The token-derived properties below return an
    /// empty string unless this is AccessToken and the provider is an MSALTokenProvider.
    /// </summary>
    public EmjAuthorizationMethod Method {
      get;
      set;
    }

    /// <summary>
    /// The base Uri representing any defined authorization.
    /// </summary>
    public Uri BaseUri {
      get;

      // Set only from inside this assembly, so the key used by Equals is fixed once the manager
      // has built the object.
      internal set;
    }

    /// <summary>
    /// The token cache used during token retrieval from Azure.
    /// </summary>
    public String TokenCache {
      get {
        var tokenCache = String.Empty;

        // Any other provider type yields an empty string here rather than null, so callers can
        // test with String.IsNullOrEmpty.
        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          tokenCache = (AccessTokenProvider as MSALTokenProvider).TokenCache;
        }

        return tokenCache;
      }
    }

    /// <summary>
    /// The Azure access token used during authorization.
    /// </summary>
    public String AccessToken {
      get {
        var accessToken = String.Empty;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          accessToken = (AccessTokenProvider as MSALTokenProvider).AccessToken.Item1;
        }

        return accessToken;
      }
    }

    /// <summary>
    /// The Azure MsGraph Token
    /// </summary>
    public String GraphAccessToken {
      get {
        var graphAccessToken = String.Empty;

        // Also gated on the manager-wide MsGraph switch; with it off this is empty even when the
        // provider holds a Graph token.
        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider && AuthorizationsManager.IsUseMsGraph()) {
          graphAccessToken = (AccessTokenProvider as MSALTokenProvider).GraphAccessToken;
        }

        return graphAccessToken;
      }
    }

    /// <summary>
    /// Whether the existing access token is still valid (not expired)
    /// </summary>
    internal Boolean IsAccessTokenValid {
      get {
        var valid = false;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          // The 5 is passed as a margin to the provider, so a token close to expiry counts as
          // invalid here. The message handler passes the same 5 when it fetches a token.
          valid = (AccessTokenProvider as MSALTokenProvider).IsAccessTokenValid(5);
        }

        return valid;
      }
    }

    /// <summary>
    /// The Azure refresh token used during authorization
    /// </summary>
    public String RefreshToken {
      get {
        var refreshToken = String.Empty;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          refreshToken = (AccessTokenProvider as MSALTokenProvider).RefreshToken;
        }

        return refreshToken;
      }
    }

    /// <summary>
    /// The Azure client id used during authorization
    /// </summary>
    public String ClientId {
      get {
        var clientId = String.Empty;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          clientId = (AccessTokenProvider as MSALTokenProvider).ClientId;
        }

        return clientId;
      }
    }

    /// <summary>
    /// The redirect uri used during authorization
    /// </summary>
    public String RedirectUri {
      get {
        var redirectUri = String.Empty;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          redirectUri = (AccessTokenProvider as MSALTokenProvider).RedirectUri;
        }

        return redirectUri;
      }
    }

    /// <summary>
    /// The token uri used during authorization
    /// </summary>
    public String TokenUri {
      get {
        var tokenUri = String.Empty;

        if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
          tokenUri = (AccessTokenProvider as MSALTokenProvider).TokenUri;
        }

        return tokenUri;
      }
    }

    /// <summary>
    /// Provides a mechanism to retrieve a token for communication with an uri.
    /// </summary>
    public IAuthenticationTokenProvider AccessTokenProvider {
      get;

      set;
    }

    /// <summary>
    /// Authorization of type Cookie.
    /// </summary>
    public CookieContainer CookieContainer {
      get;

      set;
    }

    /// <summary>
    /// Authorization of type Credentials
    /// </summary>
    public ICredentials Credentials {
      get;

      set;
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Request the refreshing of an access token
    /// </summary>
    /// <param name="cancellationToken">Allow the operation to be cancelled by caller</param>
    /// <returns>True if operation succeeded, False otherwise</returns>
    public async Task<Boolean> RefreshAccessTokenAsync(CancellationToken cancellationToken) {
      var success = false;

      // Cookie and Credentials authorizations have nothing to refresh and report false, as does a
      // failed refresh.
      if (Method == EmjAuthorizationMethod.AccessToken && AccessTokenProvider is MSALTokenProvider) {
        success = await (AccessTokenProvider as MSALTokenProvider).RefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
      }

      return success;
    }

    #endregion Methods

    #region IEquatable

    /// <summary>
    /// Checks for referential equality
    /// - Compare base uri's
    /// - Reference assignments for AccessTokenProvider, CookieContainer, Credentials
    /// </summary>
    public override Boolean Equals(object obj) {
      // Any object that is not an Authorization compares unequal through the null check below.
      return Equals(obj as Authorization);
    }

    /// <summary>
    /// Checks for referential equality
    /// - Compare base uri's
    /// - Reference assignments for AccessTokenProvider, CookieContainer, Credentials
    /// </summary>
    public Boolean Equals(Authorization other) {
      // BaseUri must be non-null on this instance, or EqualsUriKey is called on null. The three
      // authorization parts compare by reference, so two objects built separately for the same uri
      // match only when they share the same provider, container and credentials.
      return other != null &&
                    BaseUri.EqualsUriKey(other.BaseUri) &&
                    Object.ReferenceEquals(other.AccessTokenProvider, AccessTokenProvider) &&
                    Object.ReferenceEquals(other.CookieContainer, CookieContainer) &&
                    Object.ReferenceEquals(other.Credentials, Credentials);
    }

    #endregion IEquatable
  }
}
