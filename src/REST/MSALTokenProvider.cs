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
  /// absent. A refresh writes access_token, expires_on and refresh_token into it.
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

    #endregion Constants

    #region Fields

    /// <summary>
    /// The token cache as read; a refresh writes the new tokens into it.
    /// </summary>
    private readonly JObject m_cache;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// A provider for a resource, from its token cache.
    /// </summary>
    /// <param name="resourceUri">The SharePoint resource (site) the access token is for.</param>
    /// <param name="tenantId">The tenant the tokens belong to.</param>
    /// <param name="tokenCache">The serialized token cache; null, empty or unreadable gives a
    /// provider without tokens.</param>
    public MSALTokenProvider(Uri resourceUri, String tenantId, String tokenCache) {
      ResourceUri = resourceUri;
      TenantId = tenantId ?? String.Empty;

      m_cache = ParseJson(tokenCache) ?? new JObject();
      TokenCache = m_cache.ToString(Formatting.None);

      ClientId = ReadString(m_cache, cClientIdField);
      RedirectUri = ReadString(m_cache, cRedirectUriField);
      TokenUri = ReadString(m_cache, cTokenUriField);
      AccessToken = Tuple.Create(ReadString(m_cache, cAccessTokenField), ReadExpiresOn(m_cache));
      RefreshToken = ReadString(m_cache, cRefreshTokenField);
      GraphAccessToken = ReadString(m_cache, cGraphAccessTokenField);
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
    public String TokenCache { get; private set; }

    /// <summary>
    /// The access token and when it expires. Without a token: an empty string and
    /// DateTimeOffset.MinValue.
    /// </summary>
    public Tuple<String, DateTimeOffset> AccessToken { get; private set; }

    /// <summary>
    /// The Microsoft Graph access token from the cache, or an empty string. It is not refreshed.
    /// </summary>
    public String GraphAccessToken { get; }

    public String RefreshToken { get; private set; }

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
      if (!IsAccessTokenValid(margin)) {
        await RefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
      }

      return AccessToken.Item1;
    }

    /// <summary>
    /// Gets a new access token at the token endpoint with the refresh token.
    /// </summary>
    /// <returns>True when new tokens were got and stored; false for any failure (logged).</returns>
    /// <exception cref="OperationCanceledException">cancellationToken was cancelled.</exception>
    public async Task<Boolean> RefreshAccessTokenAsync(CancellationToken cancellationToken) {
      if (String.IsNullOrEmpty(TokenUri) || String.IsNullOrEmpty(RefreshToken)) {
        Logger.LogError(ResourceUri, "Access token refresh: the token cache has no token endpoint or no refresh token.");
        return false;
      }

      var parameters = new List<KeyValuePair<String, String>>() {
        new KeyValuePair<String, String>("grant_type", "refresh_token"),
        new KeyValuePair<String, String>("refresh_token", RefreshToken)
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
        using (var request = new HttpRequestMessage(HttpMethod.Post, TokenUri)) {
          request.Headers.TryAddWithoutValidation("Accept", "application/json");
          request.Content = new FormUrlEncodedContent(parameters);

          using (var response = await IO.GetNonAuthorizedHttpClient().SendAsync(request, cancellationToken).ConfigureAwait(false)) {
            reply = ParseJson(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

            if (!response.IsSuccessStatusCode) {
              var error = ReadString(reply, "error");
              var description = ReadString(reply, "error_description");
              Logger.LogError(ResourceUri, $"Access token refresh refused by {TokenUri}: HTTP {(Int32)response.StatusCode} {response.ReasonPhrase} {error} {description}".TrimEnd());
              return false;
            }
          }
        }
      } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        throw;
      } catch (Exception e) {
        // Network failures, the client's own timeout and a token_uri that is not a url.
        Logger.LogException(ResourceUri, e);
        return false;
      }

      var accessToken = ReadString(reply, cAccessTokenField);
      if (String.IsNullOrEmpty(accessToken)) {
        Logger.LogError(ResourceUri, "Access token refresh: the reply holds no access token.");
        return false;
      }

      var expiresOn = DateTimeOffset.UtcNow.AddSeconds(reply.Value<Int32>("expires_in"));
      // A reply without a refresh token leaves the current one in use (RFC 6749 5.1).
      var newRefreshToken = ReadString(reply, cRefreshTokenField);
      if (!String.IsNullOrEmpty(newRefreshToken)) {
        RefreshToken = newRefreshToken;
      }

      AccessToken = Tuple.Create(accessToken, expiresOn);
      m_cache[cAccessTokenField] = accessToken;
      m_cache[cExpiresOnField] = expiresOn.UtcDateTime.ToString(cExpiresOnFormat, CultureInfo.InvariantCulture);
      m_cache[cRefreshTokenField] = RefreshToken;
      TokenCache = m_cache.ToString(Formatting.None);

      SessionChanged?.Invoke(this, EventArgs.Empty);
      return true;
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

      if (token == null || token.Type == JTokenType.Null) {
        return String.Empty;
      }

      return token.Type == JTokenType.String ? (String)token : token.ToString(Formatting.None);
    }

    /// <summary>
    /// expires_on (ISO 8601; a time without offset is UTC). Absent or unreadable gives
    /// DateTimeOffset.MinValue: the token counts as expired.
    /// </summary>
    private static DateTimeOffset ReadExpiresOn(JObject json) {
      DateTimeOffset expiresOn;
      return DateTimeOffset.TryParse(ReadString(json, cExpiresOnField), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiresOn)
        ? expiresOn : DateTimeOffset.MinValue;
    }

    #endregion Methods
  }
}
