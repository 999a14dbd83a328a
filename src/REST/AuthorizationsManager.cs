namespace O365Comm.REST {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net;
  using Microsoft.Win32;
  using Elnerex.IO.Utilities;
  using O365Comm.Utilities;

  /// <summary>
  /// Manages any authorization used for REST calls
  /// </summary>
  public static class AuthorizationsManager {
    #region Constants

    private const String cProviderKeyPrefix = "TokenProvider";
    private const String cUriKeyValue = "UriKey";
    private const String cResourceUriValue = "ResourceUri";
    private const String cTokenCacheValue = "TokenCache";
    private const String cTenantId = "TenantId";
    private const String cAccessToken = "AccessToken";
    private const String cRefreshToken = "RefreshToken";
    private const String cProvider = "Provider";

    /// <summary>
    /// Passed as entropy to the registry encode and decode calls. Changing it leaves previously
    /// stored values unreadable at the next restore.
    /// </summary>
    private const String cEntropy = "ENTROPY_PLACEHOLDER";

    #endregion Constants

    #region Fields

    // A collection of providers where their associated resource uri key is the dictionaries key
    private static Dictionary<String, MSALTokenProvider> sTokenProviders = new Dictionary<String, MSALTokenProvider>();

    // This collection may no longer be required! We shall use Credentials as defined by the HttpClientHandler
    private static Dictionary<String, ICredentials> sCredentials = new Dictionary<String, ICredentials>();

    // This collection may no longer be required! We shall use CookieContainers as defined by the HttpClientHandler
    private static Dictionary<String, CookieContainer> sAuthenticationCookieContainers = new Dictionary<String, CookieContainer>();

    /// <summary>
    /// Empty means registry storage is unavailable; every registry helper then does nothing or
    /// returns no keys.
    /// </summary>
    private static String sRegistryStoragePath = String.Empty;

    private static Boolean sUseMsGraph = false;

    #endregion Fields

    #region Methods

    /// <summary>
    /// Initialize the token provider
    /// </summary>
    /// <param name="registryStoragePath">The string representing the root path for storage.</param>
    public static void Init(String registryStoragePath, Boolean useMsGraph) {
      // Enable or disable use of MS Graph
      sUseMsGraph = useMsGraph;

      Elnerex.IO.Log.ClientLogManager.LogDebug("Experimental MsGraph Access Token usage: " + (useMsGraph ? "On" : "Off"), "REST", "AuthorizationsManager.Init");

      // Save path to MindManager root dependent store
      SetTokenProviderRegistryStoragePath(registryStoragePath, true);

      // Recover token information if available
      DeserializeTokenProviders();
    }

    /// <summary>
    /// Performs cleanup at MindManager shutdown
    /// </summary>
    public static void Done() {
      // Passes false so the providers are only dropped from memory and their registry entries
      // survive for the next Init.
      RemoveAllTokenProviders(false);
    }

    /// <summary>
    /// Check if MsGraph is enabled or not
    /// </summary>
    /// <returns>True if enabled, False otherwise</returns>
    public static Boolean IsUseMsGraph() {
      return sUseMsGraph;
    }

    /// <summary>
    /// Determines whether authorization exists for the specified uniform resource identifier.
    /// </summary>
    /// <param name="uri">The uniform resource identifier.</param>
    /// <returns>True if authorization exists i.e., access token, credentials, False otherwise.</returns>
    public static Boolean HasAuthorization(Uri uri) {
      return HasTokenProvider(uri) || HasCookieContainer(uri) || HasCredentials(uri);
    }

    /// <summary>
    /// Retrieve an already provided authorization mechanism.
    /// </summary>
    /// <param name="uri">The uniform resource identifier.</param>
    /// <returns>Returns authorization object that can be used to authorize a call.</returns>
    public static Authorization GetAuthorization(Uri uri)
    {
      // Every lookup uses the same uri key, so one uri may carry all three mechanisms. Method
      // picks the first present, in the order token, cookie, credentials.
      return new Authorization() {
        BaseUri = uri,
        AccessTokenProvider = GetTokenProvider(uri),
        CookieContainer = GetCookieContainer(uri),
        Credentials = GetCredentials(uri),
        Method = HasTokenProvider(uri) ? EmjAuthorizationMethod.AccessToken :
                 HasCookieContainer(uri) ? EmjAuthorizationMethod.Cookie :
                 HasCredentials(uri) ? EmjAuthorizationMethod.Credentials :
                 EmjAuthorizationMethod.None
      };
    }

    /// <summary>
    /// Remove any providers or trace of authorization for the uri.
    /// </summary>
    /// <param name="uri">The uniform resource identifier.</param>
    public static void RemoveAuthorization(Uri uri, Boolean removeTokenCache = true) {
      RemoveTokenProvider(uri, removeTokenCache);
      RemoveCookieContainer(uri);
      RemoveCredentials(uri);
    }

    internal static Boolean HasTokenProvider(Uri uri) {
      // Each collection has its own lock; callers combining several of them, as GetAuthorization
      // does, can see changes made between the separate calls.
      lock (sTokenProviders) {
        var key = uri.CreateUriKey();
        return sTokenProviders.ContainsKey(key);
      }
    }

    internal static void AddTokenProvider(Uri uri, MSALTokenProvider tokenProvider, Boolean saveTokenCache) {
      AddTokenProvider(uri.CreateUriKey(), tokenProvider, saveTokenCache);
    }

    private static void AddTokenProvider(String key, MSALTokenProvider tokenProvider, Boolean saveTokenCache) {
      lock (sTokenProviders) {
        // Register the event listener to capture any changes. Please note that there are two
        // conditions where token provider changes can occur
        // 1) Client code updates an authorization mechanism
        // 2) When a refresh token is invoked
        tokenProvider.SessionChanged += OnTokensProviderSessionChanged;
        // Replacing a provider under an existing key leaves the old one still subscribed, so its
        // session changes are still written under this key.
        sTokenProviders[key] = tokenProvider;

        if (saveTokenCache) {
          SerializeTokenProvider(Tuple.Create(key, tokenProvider));
        }
      }
    }

    internal static void RemoveTokenProvider(Uri uri, Boolean removeTokenCache) {
      lock (sTokenProviders) {
        var key = uri.CreateUriKey();
        MSALTokenProvider tokenProvider = null;

        if (sTokenProviders.TryGetValue(key, out tokenProvider)) {
          tokenProvider.SessionChanged -= OnTokensProviderSessionChanged;
          sTokenProviders.Remove(key);

          if (removeTokenCache) {
            // The registry entry is found by its stored UriKey value, not by the subkey name.
            RemoveTokenProviderRegistryKey(key);
          }
        }
      }
    }

    internal static void RemoveAllTokenProviders(Boolean removeTokenCache) {
      lock (sTokenProviders) {
        // Cleanly release the tokens providers
        foreach (var kvp in sTokenProviders) {
          kvp.Value.SessionChanged -= OnTokensProviderSessionChanged;

          if (removeTokenCache) {
            // Removing from the registry while iterating is allowed because the dictionary itself
            // is changed only by Clear afterwards.
            RemoveTokenProviderRegistryKey(kvp.Key);
          }
        }

        sTokenProviders.Clear();
      }
    }

    internal static MSALTokenProvider GetTokenProvider(Uri uri) {
      var provider = default(MSALTokenProvider);

      lock (sTokenProviders) {
        var key = uri.CreateUriKey();
        sTokenProviders.TryGetValue(key, out provider);
      }

      return provider;
    }

    internal static Boolean HasCredentials(Uri uri) {
      lock (sCredentials) {
        var key = uri.CreateUriKey();
        return sCredentials.ContainsKey(key);
      }
    }

    internal static void AddCredentials(Uri uri, ICredentials credentials) {
      lock (sCredentials) {
        var key = uri.CreateUriKey();
        sCredentials[key] = credentials;
      }
    }

    internal static void RemoveCredentials(Uri uri)
    {
      lock (sCredentials)
      {
        var key = uri.CreateUriKey();

        if (sCredentials.ContainsKey(key))
        {
          sCredentials.Remove(key);
        }
      }
    }

    internal static ICredentials GetCredentials(Uri uri) {
      // TryGetValue sets the out value to null on a miss, so this default is overwritten and an
      // unknown uri yields null.
      var credentials = CredentialCache.DefaultCredentials;

      lock (sCredentials) {
        var key = uri.CreateUriKey();
        sCredentials.TryGetValue(key, out credentials);
      }

      return credentials;
    }

    internal static Boolean HasCookieContainer(Uri uri) {
      lock (sAuthenticationCookieContainers) {
        var key = uri.CreateUriKey();
        return sAuthenticationCookieContainers.ContainsKey(key);
      }
    }

    internal static void AddCookieContainer(Uri uri, CookieContainer cc) {
      lock (sAuthenticationCookieContainers) {
        var key = uri.CreateUriKey();
        sAuthenticationCookieContainers[key] = cc;
      }
    }

    internal static CookieContainer GetCookieContainer(Uri uri) {
      var cc = default(CookieContainer);

      lock (sAuthenticationCookieContainers) {
        var key = uri.CreateUriKey();
        sAuthenticationCookieContainers.TryGetValue(key, out cc);
      }

      return cc;
    }

    internal static void RemoveCookieContainer(Uri uri) {
      lock (sAuthenticationCookieContainers) {
        var key = uri.CreateUriKey();
        // Removing a missing key is a no-op for Dictionary, so no ContainsKey check is needed.
        sAuthenticationCookieContainers.Remove(key);
      }
    }

    private static void OnTokensProviderSessionChanged(Object sender, EventArgs args) {
      if (sender is MSALTokenProvider) {
        lock (sTokenProviders) {
          // A sender not in the dictionary gives the default pair, whose null key and value are
          // what the check below rejects.
          var kvp = sTokenProviders.FirstOrDefault(x => Object.ReferenceEquals(x.Value, sender));

          // Ignore it we don't recognize who sent it!
          if (!kvp.Equals(default(KeyValuePair<String, MSALTokenProvider>))) {
            // Runs inside the provider lock, so it writes the registry while other dictionary
            // users wait.
            SerializeTokenProvider(Tuple.Create(kvp.Key, kvp.Value));
          }
        }
      }
    }

    // Recover any token providers stored in the registry
    private static void DeserializeTokenProviders() {
      // Ensure a clean state to begin. Otherwise we could get an overlay effect of
      // the state
      RemoveAllTokenProviders(false);

      // Enumerate current providers
      foreach (var key in GetTokenProviderRegistryKeys()) {
        var tokenProviderInfo = DeserializeTokenProvider(GetFullTokenProviderRegistryPath(key));

        // Overlay on top of current
        if (tokenProviderInfo != null) {
          // Passes false because the values just came from the registry; saving them again would
          // only rewrite the same entry.
          AddTokenProvider(tokenProviderInfo.Item1, tokenProviderInfo.Item2, false);
        }
      }
    }

    /// <summary>
    /// Serialize a token provider to registry
    /// </summary>
    /// <param name="tokenProviderInfo">The token provider key ie., ResourceUri (to differentiate from redirect and token uris), and the token provider object</param>
    private static void SerializeTokenProvider(Tuple<String, MSALTokenProvider> tokenProviderInfo) {
      // Reuses the subkey that already holds this UriKey, or creates the next free
      // TokenProvider<n>, so one uri keeps one registry entry.
      var tokenProviderKey = FindTokenProviderRegistryKey(tokenProviderInfo.Item1, true);

      if (!String.IsNullOrEmpty(tokenProviderKey)) {
        var keyPath = GetFullTokenProviderRegistryPath(tokenProviderKey);

        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath)) {
          if (key != null) {
            var uriKey = tokenProviderInfo.Item1;
            var resourceUri = tokenProviderInfo.Item2.ResourceUri.AbsoluteUri;
            var tokenCache = tokenProviderInfo.Item2.TokenCache;
            var accessToken = tokenProviderInfo.Item2.AccessToken.Item1;
            var refreshToken = tokenProviderInfo.Item2.RefreshToken;
            var tenantId = tokenProviderInfo.Item2.TenantId;

            // Only the cache and the two tokens are encoded; the uri key, resource uri and tenant
            // id are written in plain text.
            tokenCache = tokenCache.EncodeSecureMmRegistryValue(cEntropy);
            accessToken = accessToken.EncodeSecureMmRegistryValue(cEntropy);
            refreshToken = refreshToken.EncodeSecureMmRegistryValue(cEntropy);

            key.SetValue(cUriKeyValue, uriKey);
            key.SetValue(cResourceUriValue, resourceUri);
            key.SetValue(cTokenCacheValue, tokenCache);
            key.SetValue(cTenantId, tenantId);
            key.SetValue(cAccessToken, accessToken);
            key.SetValue(cRefreshToken, refreshToken);
            key.SetValue(cProvider, "MSALTokenProvider");
          }
        }
      }
    }

    /// <summary>
    /// Deserializes a token provider from registry
    /// </summary>
    /// <param name="keyPath">The key path for this provider</param>
    /// <returns>A token provider</returns>
    private static Tuple<String, MSALTokenProvider> DeserializeTokenProvider(String keyPath) {
      var tokenProviderInfo = default(Tuple<String, MSALTokenProvider>);

      using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath)) {
        if (key != null) {
          var uriKey = key.GetValue(cUriKeyValue) as String;
          var resourceUri = key.GetValue(cResourceUriValue) as String;
          var tokenCache = key.GetValue(cTokenCacheValue) as String;
          var tenantId = key.GetValue(cTenantId) as String;

          // An entry with no uri key or token cache is skipped. Stored access and refresh tokens
          // are not read back; the provider gets only the resource uri, tenant and decoded cache.
          if (!String.IsNullOrEmpty(uriKey) &&
              !String.IsNullOrEmpty(tokenCache)) {
            tokenCache = tokenCache.DecodeSecureMmRegistryValue(cEntropy);
            tokenProviderInfo = Tuple.Create(uriKey, new MSALTokenProvider(new Uri(resourceUri), tenantId, tokenCache));
          }
        }
      }

      return tokenProviderInfo;
    }

    private static Boolean IsRegistryStorageValid => !String.IsNullOrEmpty(sRegistryStoragePath);

    private static void SetTokenProviderRegistryStoragePath(String registryStoragePath, Boolean ensureExists) {
      // Leading and trailing backslashes are stripped because the full path is later built as root
      // + "\\" + name.
      sRegistryStoragePath = registryStoragePath.Trim('\\');

      if (ensureExists) {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sRegistryStoragePath)) {
          if (key == null) {
            using (var nk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(sRegistryStoragePath)) {
              if (nk == null) {
                // If the key can be neither opened nor created, storage is turned off rather than
                // failing on every later write.
                sRegistryStoragePath = String.Empty;
              }
            }
          }
        }
      }
    }

    private static IEnumerable<String> GetTokenProviderRegistryKeys() {
      var keys = new List<String>();

      if (IsRegistryStorageValid) {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sRegistryStoragePath)) {
          if (key != null) {
            // Only subkeys with the TokenProvider prefix count; other subkeys under the same root
            // are ignored. Registry key names are case-insensitive (Mono's registry lists them in
            // lower case), so the prefix is matched ignoring case.
            keys = key.GetSubKeyNames().Where(name => name.StartsWith(cProviderKeyPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
          }
        }
      }

      return keys;
    }

    private static String FindTokenProviderRegistryKey(String tokenProviderUriKey, Boolean createIfNew) {
      String key = String.Empty;

      if (IsRegistryStorageValid) {
        var keys = GetTokenProviderRegistryKeys();

        foreach (var existingKey in keys) {
          var keyPath = GetFullTokenProviderRegistryPath(existingKey);

          using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath)) {
            var uriKey = regKey.GetValue(cUriKeyValue)?.ToString() ?? String.Empty;

            // The match ignores case, so uri keys that differ only in case share one entry.
            if (uriKey.Equals(tokenProviderUriKey, StringComparison.OrdinalIgnoreCase)) {
              key = existingKey;
              break;
            }
          }
        }

        // If we didn't find a key, it may be that the caller expects us to create one
        if (String.IsNullOrEmpty(key) && createIfNew) {
          var i = 0;
          var newKey = String.Empty;

          do {
            // Takes the lowest free index: with TokenProvider0 and TokenProvider2 present, the
            // loop returns TokenProvider1.
            newKey = $"{cProviderKeyPrefix}{i++ }";
          } while (keys.Any(name => name.Equals(newKey, StringComparison.OrdinalIgnoreCase)));

          // Create the provider...
          var keyPath = GetFullTokenProviderRegistryPath(newKey);
          Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath)?.Dispose();

          key = newKey;
        }
      }

      return key;
    }

    private static String GetFullTokenProviderRegistryPath(String keyName) {
      return sRegistryStoragePath + "\\" + keyName;
    }

    private static void RemoveTokenProviderRegistryKey(String tokenProviderUriKey) {
      var keyName = FindTokenProviderRegistryKey(tokenProviderUriKey, false);

      if (!String.IsNullOrEmpty(keyName)) {
        var keyPath = GetFullTokenProviderRegistryPath(keyName);
        // Deletes the whole subtree, removing every stored value for this provider at once.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath);
      }
    }

    #endregion Methods
  }
}
