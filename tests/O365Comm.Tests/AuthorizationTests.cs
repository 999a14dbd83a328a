/*
 * Tests that AuthorizationsManager stores token providers in the current user's registry and
 * restores them after a Done/Init cycle. Each test builds an MSALTokenProvider from a JSON cache
 * that points at the fixture's token endpoint and registers it for the fixture's site. It then
 * checks what was written to the registry, what GetAuthorization returns after Restart, and how
 * Member and IO requests are signed with the token. xUnit creates a new instance for every test,
 * so the constructor's Init and the Dispose cleanup wrap each test on its own registry key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using O365Comm.Connectors;
using O365Comm.REST;
using Xunit;

namespace O365Comm.Tests
{
    /// <summary>
    /// Sign-in state: token providers kept in the registry under a storage path of this test's own,
    /// the bearer token on each request, and the refresh at the sign-in stand-in.
    /// </summary>
    public class AuthorizationTests : IClassFixture<SiteFixture>, IDisposable
    {
        private readonly SiteFixture mFixture;
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) gives every test instance its own key,
        /// so no test reads providers stored by another; Dispose deletes the key.
        /// </summary>
        private readonly string mRegistryPath = "Software\\O365CommTests\\" + Guid.NewGuid().ToString("N");

        public AuthorizationTests(SiteFixture fixture)
        {
            mFixture = fixture;
            // Restart calls Init again with this same path, which is how the tests reload what was
            // stored.
            AuthorizationsManager.Init(mRegistryPath, false);
        }

        public void Dispose()
        {
            // The site's provider is removed while the manager is still initialised, and only then
            // shut down. DeleteSubKeyTree with false does not throw if no provider ever created
            // the key.
            AuthorizationsManager.RemoveAuthorization(mFixture.SiteUri);
            AuthorizationsManager.Done();
            Registry.CurrentUser.DeleteSubKeyTree(mRegistryPath, false);
        }

        private MSALTokenProvider NewProvider(string accessToken, string expiresOn, string refreshToken)
        {
            // client_id and token_uri let a refresh reach the fixture's token endpoint. An
            // expires_on in the past forces a refresh, and one in 2099 keeps the token valid.
            // refreshToken may be null and is then written as a JSON null.
            var cache = new JObject(
                new JProperty("client_id", "o365comm-tests"),
                new JProperty("token_uri", mFixture.Server.TokenEndpointUri.AbsoluteUri),
                new JProperty("access_token", accessToken),
                new JProperty("expires_on", expiresOn),
                new JProperty("refresh_token", refreshToken));
            return new MSALTokenProvider(mFixture.SiteUri, mFixture.Server.TenantId, cache.ToString());
        }

        private string StoredValue(string name)
        {
            using (var root = Registry.CurrentUser.OpenSubKey(mRegistryPath))
            {
                // Single requires exactly one subkey whose name starts with "TokenProvider"
                // (case-insensitive), so call this only after storing one provider. If nothing was
                // stored, OpenSubKey returns null and the next call throws.
                string keyName = root.GetSubKeyNames().Single(n => n.StartsWith("TokenProvider", StringComparison.OrdinalIgnoreCase));
                using (var key = root.OpenSubKey(keyName))
                {
                    // Returns null when the value is missing or is not a string.
                    return key.GetValue(name) as string;
                }
            }
        }

        /// <summary>
        /// Acts like a process restart. After Done the manager must no longer know the site, which
        /// proves that any authorization seen after Init was read back from the registry and not
        /// kept in memory.
        /// </summary>
        private void Restart()
        {
            AuthorizationsManager.Done();
            Assert.False(AuthorizationsManager.HasAuthorization(mFixture.SiteUri));
            AuthorizationsManager.Init(mRegistryPath, false);
        }

        [Fact]
        public async Task StoredTokenProviderIsRestoredAndSignsRequests()
        {
            var site = mFixture.OpenSite();
            var provider = NewProvider("bob-valid-access-token", "2099-12-31T23:59:59Z", "bob-refresh-token-1");
            // Added for the site's address with capitals in its path: it signs the lower-case address too.
            AuthorizationsManager.AddTokenProvider(new Uri(mFixture.SiteUri.AbsoluteUri.Replace("/demo/", "/Demo/")), provider, true);

            // The stored cache must be present but must not hold the access token in plain text,
            // and neither may the separate AccessToken value.
            string stored = StoredValue("TokenCache");
            Assert.False(string.IsNullOrEmpty(stored));
            Assert.DoesNotContain("bob-valid-access-token", stored);
            Assert.DoesNotContain("bob-valid-access-token", StoredValue("AccessToken"));

            Restart();
            Assert.True(AuthorizationsManager.HasAuthorization(mFixture.SiteUri));
            var authorization = AuthorizationsManager.GetAuthorization(mFixture.SiteUri);
            Assert.Equal(EmjAuthorizationMethod.AccessToken, authorization.Method);
            Assert.Equal("bob-valid-access-token", authorization.AccessToken);
            Assert.Equal(provider.TokenCache, authorization.TokenCache);

            // The restored token signs the request, and the server answers as user 8 rather than
            // user 7, who is the default when no provider is set (see
            // UnknownBearerTokenIsRefused).
            var user = await Member.GetCurrentUserAsync(site, CancellationToken.None);
            Assert.NotNull(user);
            Assert.Equal("8", user.ID);
            Assert.Equal("bob@demo.test", user.Email);
        }

        [Fact]
        public async Task ExpiredAccessTokenIsRefreshedAndTheNewCacheStored()
        {
            var site = mFixture.OpenSite();
            // Because the token expired in 2020, GetCurrentUserAsync must refresh it first. The
            // test expects both the access token and the refresh token to be replaced.
            var provider = NewProvider("ann-expired-access-token", "2020-01-01T00:00:00Z", "ann-refresh-token-1");
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, provider, true);

            var user = await Member.GetCurrentUserAsync(site, CancellationToken.None);
            Assert.NotNull(user);
            Assert.Equal("7", user.ID);
            Assert.NotEqual("ann-expired-access-token", provider.AccessToken.Item1);
            Assert.NotEqual("ann-refresh-token-1", provider.RefreshToken);
            Assert.True(provider.IsAccessTokenValid(5));

            // After the restart the refreshed values come back, not the originals, so the refresh
            // must also have rewritten the stored cache.
            Restart();
            var restored = AuthorizationsManager.GetAuthorization(mFixture.SiteUri);
            Assert.Equal(provider.RefreshToken, restored.RefreshToken);
            Assert.Equal(provider.AccessToken.Item1, restored.AccessToken);
            Assert.True(restored.IsAccessTokenValid);
            Assert.Equal(mFixture.Server.TokenEndpointUri.AbsoluteUri, restored.TokenUri);
        }

        [Fact]
        public void EachSiteKeepsItsOwnStoredProvider()
        {
            // The relative "sub/" gives a second address under the site, which is stored under its
            // own entry. Its cache has no refresh_token or token_uri.
            var otherSiteUri = new Uri(mFixture.SiteUri, "sub/");
            var other = new MSALTokenProvider(otherSiteUri, mFixture.Server.TenantId, "{\"access_token\":\"ann-valid-access-token\",\"expires_on\":\"2099-12-31T23:59:59Z\"}");
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, NewProvider("bob-valid-access-token", "2099-12-31T23:59:59Z", "bob-refresh-token-1"), true);
            AuthorizationsManager.AddTokenProvider(otherSiteUri, other, true);

            Restart();
            Assert.Equal("bob-valid-access-token", AuthorizationsManager.GetAuthorization(mFixture.SiteUri).AccessToken);
            Assert.Equal("ann-valid-access-token", AuthorizationsManager.GetAuthorization(otherSiteUri).AccessToken);
            // Dispose removes only the main site's provider, so this test removes the second one
            // itself.
            AuthorizationsManager.RemoveAuthorization(otherSiteUri);
        }

        [Fact]
        public void RemoveAuthorizationDeletesTheStoredProvider()
        {
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, NewProvider("bob-valid-access-token", "2099-12-31T23:59:59Z", "bob-refresh-token-1"), true);
            Assert.True(AuthorizationsManager.HasAuthorization(mFixture.SiteUri));

            AuthorizationsManager.RemoveAuthorization(mFixture.SiteUri);
            Assert.False(AuthorizationsManager.HasAuthorization(mFixture.SiteUri));
            // Once removed, GetAuthorization still returns an object, with Method None, rather
            // than null.
            Assert.Equal(EmjAuthorizationMethod.None, AuthorizationsManager.GetAuthorization(mFixture.SiteUri).Method);

            Restart();
            Assert.False(AuthorizationsManager.HasAuthorization(mFixture.SiteUri));
        }

        [Fact]
        public async Task RefusedRefreshLeavesTheCacheUnchanged()
        {
            // The token endpoint does not recognise this refresh token. The refresh must therefore
            // return false and leave the provider, and the cache stored for it, unchanged.
            var provider = NewProvider("ann-expired-access-token", "2020-01-01T00:00:00Z", "no-such-refresh-token");
            string cache = provider.TokenCache;
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, provider, true);

            var authorization = AuthorizationsManager.GetAuthorization(mFixture.SiteUri);
            Assert.False(await authorization.RefreshAccessTokenAsync(CancellationToken.None));
            Assert.Equal(cache, provider.TokenCache);
            Assert.Equal("no-such-refresh-token", provider.RefreshToken);
            Assert.Equal("ann-expired-access-token", provider.AccessToken.Item1);

            Restart();
            Assert.Equal(cache, AuthorizationsManager.GetAuthorization(mFixture.SiteUri).TokenCache);
        }

        [Fact]
        public async Task UnknownBearerTokenIsRefused()
        {
            var site = mFixture.OpenSite();
            // The token never expires, so no refresh is attempted, and there is no refresh token
            // to fall back on.
            AuthorizationsManager.AddTokenProvider(mFixture.SiteUri, NewProvider("not-a-token-the-server-issued", "2099-12-31T23:59:59Z", null), false);

            var authorization = AuthorizationsManager.GetAuthorization(mFixture.SiteUri);
            // IO.GetAsync surfaces the refusal as an SPException whose message mentions "token",
            // while Member.GetCurrentUserAsync returns null instead of throwing.
            var refusal = await Assert.ThrowsAsync<SPException>(() => IO.GetAsync(authorization, new Uri(mFixture.SiteUri, "_api/web/CurrentUser"), CancellationToken.None));
            Assert.Contains("token", refusal.Message);
            Assert.Null(await Member.GetCurrentUserAsync(site, CancellationToken.None));

            // Without the provider the same call runs as the site's default user.
            AuthorizationsManager.RemoveAuthorization(mFixture.SiteUri);
            Assert.Equal("7", (await Member.GetCurrentUserAsync(site, CancellationToken.None)).ID);
        }
    }
}
