namespace O365Comm.REST {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using O365Comm.Utilities;

  /// <summary>
  /// The access token of one SharePoint resource, kept in a token cache and renewed at the
  /// token endpoint with the refresh token (OAuth2 refresh_token grant).
  /// </summary>
  /// <remarks>
  /// The token cache is the string AuthorizationsManager keeps (encoded) in the registry: a JSON
  /// object with the fields
  /// <c>client_id</c>, <c>redirect_uri</c>, <c>token_uri</c> (the token endpoint the tokens came
  /// from), <c>access_token</c>, <c>expires_on</c> (when the access token expires: ISO 8601 UTC,
  /// "yyyy-MM-ddTHH:mm:ssZ"), <c>refresh_token</c> and <c>graph_access_token</c>. Each may be
  /// absent; other fields are kept as they are.
  /// </remarks>
  public class MSALTokenProvider : IAuthenticationTokenProvider {
    #region Constants

    internal const String cClientIdField = "client_id";
    internal const String cRedirectUriField = "redirect_uri";
    internal const String cTokenUriField = "token_uri";
    internal const String cAccessTokenField = "access_token";
    internal const String cExpiresOnField = "expires_on";
    internal const String cRefreshTokenField = "refresh_token";
    internal const String cGraphAccessTokenField = "graph_access_token";

    /// <summary>
    /// The format of expires_on in the cache.
    /// </summary>
    internal const String cExpiresOnFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Lifetime assumed when a token reply gives none (RFC 6749 leaves expires_in optional).
    /// </summary>
    private const Int32 cDefaultLifetimeSeconds = 3600;

    #endregion Constants

    #region Fields

    /// <summary>
    /// Guards the token state and the cache object.
    /// </summary>
    private readonly Object m_sync = new Object();

    /// <summary>
    /// One refresh at a time: a refresh token may be good for one use only.
    /// </summary>
    private readonly SemaphoreSlim m_refreshGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The cache as read, updated in place, so fields this class does not know survive.
    /// </summary>
    private readonly JObject m_cache;

    private String m_tokenCache;
    private Tuple<String, DateTimeOffset> m_accessToken;
    private String m_refreshToken;
    private String m_graphAccessToken;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// A provider for a resource, from its token cache.
    /// </summary>
    /// <param name="resourceUri">The SharePoint resource (site) the access token is for.</param>
    /// <param name="tenantId">The tenant the tokens belong to.</param>
    /// <param name="tokenCache">The serialized token cache; null, empty or unreadable gives a
    /// provider without tokens (logged).</param>
    public MSALTokenProvider(Uri resourceUri, String tenantId, String tokenCache) {
      ResourceUri = resourceUri ?? throw new ArgumentNullException(nameof(resourceUri));
      TenantId = tenantId ?? String.Empty;

      m_cache = ParseCache(resourceUri, tokenCache);
      m_tokenCache = String.IsNullOrEmpty(tokenCache) ? m_cache.ToString(Formatting.None) : tokenCache;

      ClientId = ReadString(m_cache, cClientIdField);
      RedirectUri = ReadString(m_cache, cRedirectUriField);
      TokenUri = ReadString(m_cache, cTokenUriField);
      m_accessToken = Tuple.Create(ReadString(m_cache, cAccessTokenField), ReadExpiresOn(m_cache));
      m_refreshToken = ReadString(m_cache, cRefreshTokenField);
      m_graphAccessToken = ReadString(m_cache, cGraphAccessTokenField);
    }

    #endregion Constructors

    #region Events

    /// <summary>
    /// Raised after the tokens changed (a refresh), so the owner can store TokenCache again.
    /// </summary>
    public event EventHandler SessionChanged;

    #endregion Events

    #region Properties

    public Uri ResourceUri { get; }

    public String TenantId { get; }

    /// <summary>
    /// The current token cache, serialized (see the class remarks).
    /// </summary>
    public String TokenCache {
      get {
        lock (m_sync) {
          return m_tokenCache;
        }
      }
    }

    /// <summary>
    /// The access token and when it expires. Without a token: an empty string and
    /// DateTimeOffset.MinValue.
    /// </summary>
    public Tuple<String, DateTimeOffset> AccessToken {
      get {
        lock (m_sync) {
          return m_accessToken;
        }
      }
    }

    /// <summary>
    /// The Microsoft Graph access token from the cache, or an empty string. It is not refreshed.
    /// </summary>
    public String GraphAccessToken {
      get {
        lock (m_sync) {
          return m_graphAccessToken;
        }
      }
    }

    public String RefreshToken {
      get {
        lock (m_sync) {
          return m_refreshToken;
        }
      }
    }

    public String ClientId { get; }

    public String RedirectUri { get; }

    /// <summary>
    /// The token endpoint the tokens came from, or an empty string (then no refresh is possible).
    /// </summary>
    public String TokenUri { get; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Whether there is an access token that is still valid marginMinutes from now.
    /// </summary>
    public Boolean IsAccessTokenValid(Int32 marginMinutes) {
      var accessToken = AccessToken;
      return !String.IsNullOrEmpty(accessToken.Item1) &&
             accessToken.Item2 > DateTimeOffset.UtcNow.AddMinutes(marginMinutes);
    }

    /// <summary>
    /// The access token: the cached one while it is valid for margin more minutes, else a
    /// refreshed one. When the refresh fails the cached token is returned as it is (the server
    /// then refuses it).
    /// </summary>
    public async Task<String> GetAccessTokenAsync(CancellationToken cancellationToken, Int32 margin) {
      if (IsAccessTokenValid(margin)) {
        return AccessToken.Item1;
      }

      await m_refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);

      try {
        // Another request may have refreshed it while this one waited.
        if (!IsAccessTokenValid(margin)) {
          await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
        }
      } finally {
        m_refreshGate.Release();
      }

      return AccessToken.Item1;
    }

    /// <summary>
    /// Gets a new access token at the token endpoint with the refresh token.
    /// </summary>
    /// <returns>True when new tokens were got and stored; false for any failure (logged).</returns>
    /// <exception cref="OperationCanceledException">cancellationToken was cancelled.</exception>
    public async Task<Boolean> RefreshAccessTokenAsync(CancellationToken cancellationToken) {
      await m_refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);

      try {
        return await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
      } finally {
        m_refreshGate.Release();
      }
    }

    /// <summary>
    /// The refresh itself; the caller holds m_refreshGate.
    /// </summary>
    private async Task<Boolean> RefreshCoreAsync(CancellationToken cancellationToken) {
      Uri tokenUri;
      if (String.IsNullOrEmpty(TokenUri) ||
          !Uri.TryCreate(TokenUri, UriKind.Absolute, out tokenUri) ||
          (tokenUri.Scheme != Uri.UriSchemeHttps && tokenUri.Scheme != Uri.UriSchemeHttp)) {
        Logger.LogError(ResourceUri, "Access token refresh: the token cache names no token endpoint.");
        return false;
      }

      var refreshToken = RefreshToken;
      if (String.IsNullOrEmpty(refreshToken)) {
        Logger.LogError(ResourceUri, "Access token refresh: there is no refresh token.");
        return false;
      }

      var parameters = new List<KeyValuePair<String, String>>() {
        new KeyValuePair<String, String>("grant_type", "refresh_token"),
        new KeyValuePair<String, String>("refresh_token", refreshToken)
      };
      if (!String.IsNullOrEmpty(ClientId)) {
        parameters.Add(new KeyValuePair<String, String>("client_id", ClientId));
      }
      parameters.Add(new KeyValuePair<String, String>("scope", ResourceUri.GetLeftPart(UriPartial.Authority) + "/.default offline_access"));
      if (!String.IsNullOrEmpty(RedirectUri)) {
        parameters.Add(new KeyValuePair<String, String>("redirect_uri", RedirectUri));
      }

      JObject reply;
      try {
        using (var request = new HttpRequestMessage(HttpMethod.Post, tokenUri)) {
          request.Headers.TryAddWithoutValidation("Accept", "application/json");
          request.Content = new FormUrlEncodedContent(parameters);

          using (var response = await IO.GetNonAuthorizedHttpClient().SendAsync(request, cancellationToken).ConfigureAwait(false)) {
            var body = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : String.Empty;
            reply = ParseJson(body);

            if (!response.IsSuccessStatusCode) {
              var error = ReadString(reply, "error");
              var description = ReadString(reply, "error_description");
              Logger.LogError(tokenUri, $"Access token refresh refused: HTTP {(Int32)response.StatusCode} {response.ReasonPhrase} {error} {description}".TrimEnd());
              return false;
            }
          }
        }
      } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        throw;
      } catch (Exception e) {
        // Network failures and the client's own timeout.
        Logger.LogException(tokenUri, e);
        return false;
      }

      var accessToken = ReadString(reply, cAccessTokenField);
      if (String.IsNullOrEmpty(accessToken)) {
        Logger.LogError(tokenUri, "Access token refresh: the reply holds no access token.");
        return false;
      }

      var expiresOn = DateTimeOffset.UtcNow.AddSeconds(ReadLifetimeSeconds(reply));
      // Truncated to whole seconds, as the cache keeps it.
      expiresOn = new DateTimeOffset(expiresOn.Ticks - expiresOn.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
      var newRefreshToken = ReadString(reply, cRefreshTokenField);

      lock (m_sync) {
        m_accessToken = Tuple.Create(accessToken, expiresOn);
        // A reply without a refresh token leaves the current one in use.
        if (!String.IsNullOrEmpty(newRefreshToken)) {
          m_refreshToken = newRefreshToken;
        }

        m_cache[cAccessTokenField] = accessToken;
        m_cache[cExpiresOnField] = expiresOn.UtcDateTime.ToString(cExpiresOnFormat, CultureInfo.InvariantCulture);
        m_cache[cRefreshTokenField] = m_refreshToken;
        m_tokenCache = m_cache.ToString(Formatting.None);
      }

      OnSessionChanged();
      return true;
    }

    private void OnSessionChanged() {
      try {
        SessionChanged?.Invoke(this, EventArgs.Empty);
      } catch (Exception e) {
        // The new tokens are in place; a listener's failure (storing them) does not undo that.
        Logger.LogException(ResourceUri, e);
      }
    }

    private static JObject ParseCache(Uri resourceUri, String tokenCache) {
      if (!String.IsNullOrEmpty(tokenCache)) {
        var cache = ParseJson(tokenCache);

        if (cache != null) {
          return cache;
        }

        Logger.LogError(resourceUri, "The token cache is not readable; starting without tokens.");
      }

      return new JObject();
    }

    /// <returns>The JSON object, or null when text is not one. Dates stay strings.</returns>
    private static JObject ParseJson(String text) {
      if (String.IsNullOrEmpty(text)) {
        return null;
      }

      try {
        using (var reader = new JsonTextReader(new StringReader(text))) {
          reader.DateParseHandling = DateParseHandling.None;
          return JToken.ReadFrom(reader) as JObject;
        }
      } catch (JsonException) {
        return null;
      }
    }

    /// <returns>The field as a string, or an empty string when absent or null.</returns>
    private static String ReadString(JObject json, String name) {
      var token = json?[name];

      if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) {
        return String.Empty;
      }

      return token.Type == JTokenType.String ? (String)token : token.ToString(Formatting.None);
    }

    /// <summary>
    /// expires_on: ISO 8601 (a time without offset is UTC); Unix seconds are read too. Absent or
    /// unreadable gives DateTimeOffset.MinValue: the token counts as expired.
    /// </summary>
    private static DateTimeOffset ReadExpiresOn(JObject json) {
      var text = ReadString(json, cExpiresOnField);
      DateTimeOffset expiresOn;
      Int64 seconds;

      if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiresOn)) {
        return expiresOn;
      }

      if (Int64.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) {
        try {
          return DateTimeOffset.FromUnixTimeSeconds(seconds);
        } catch (ArgumentOutOfRangeException) {
        }
      }

      return DateTimeOffset.MinValue;
    }

    /// <summary>
    /// The token reply's expires_in (seconds, a number or a string).
    /// </summary>
    private static Int32 ReadLifetimeSeconds(JObject reply) {
      Int32 seconds;

      if (Int32.TryParse(ReadString(reply, "expires_in"), NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) {
        return seconds;
      }

      return cDefaultLifetimeSeconds;
    }

    #endregion Methods
  }
}
