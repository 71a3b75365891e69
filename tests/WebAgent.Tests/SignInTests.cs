/*
 * Drives sign-in against the test server on authentication managers taken fresh from the kernel
 * and checks what lands in the credential store. Each test saves the stored refresh token first
 * and writes it back in finally. It then checks that the running agent is still signed in with
 * that token and still connected. A token is matched to a manager's RefreshTokenHash by its
 * SHA-512 hex.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ninject;
using WebAgent.Managers;
using WebAgent.Settings;
using Xunit;

namespace WebAgent.Tests
{
    /// <summary>
    /// The refresh token's round trip through the credential store and the authentication
    /// manager, on managers of their own (as a restart makes them), never the running agent's.
    /// </summary>
    [Collection("agent")]
    public class SignInTests
    {
        private readonly AgentFixture _agent;

        public SignInTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public async Task ASignInsRefreshTokenIsFoundAfterARestartUntilLogout()
        {
            var original = StoredToken();
            try
            {
                // A code from the server's sign-in page is traded for tokens, and the new refresh
                // token replaces the stored one.
                await _agent.Kernel.Get<AuthenticationManager>().Authorize(SignInCode());
                var token = StoredToken();
                Assert.NotEqual(original, token);

                // A manager made after the sign-in loads the stored token, as it would after a
                // restart.
                var restarted = _agent.Kernel.Get<AuthenticationManager>();
                Assert.True(restarted.IsAuthenticated);
                Assert.Equal(Sha512Hex(token), restarted.RefreshTokenHash);
                // Refreshing with the stored refresh token yields an access token.
                await restarted.RefreshTaskAsync();
                Assert.NotNull(restarted.AccessToken);

                restarted.Logout();
                // Logout leaves an empty string in the store, so a manager made afterwards is not
                // signed in.
                Assert.Equal(string.Empty, StoredToken());
                Assert.False(_agent.Kernel.Get<AuthenticationManager>().IsAuthenticated);
            }
            finally
            {
                _agent.StoreRefreshToken(original);
            }
            // The original token is back, so the running agent must be unaffected by the test.
            AssertTheAgentIsStillSignedIn();
        }

        [Fact]
        public async Task ARefreshTheServerRefusesLogsOut()
        {
            var original = StoredToken();
            try
            {
                // The server knows no such token, so the refresh is refused.
                _agent.StoreRefreshToken("unknown-" + Guid.NewGuid());
                var manager = _agent.Kernel.Get<AuthenticationManager>();
                await manager.RefreshTaskAsync();
                Assert.False(manager.IsAuthenticated);
                // A refused refresh logs the manager out and empties the store, as Logout does.
                Assert.Equal(string.Empty, StoredToken());
            }
            finally
            {
                _agent.StoreRefreshToken(original);
            }
            AssertTheAgentIsStillSignedIn();
        }

        private string StoredToken()
        {
            // The credential is disposed as soon as its password has been copied out.
            using (var credential = _agent.Kernel.Get<ICredentialProvider>().Load())
            {
                return SecureStringHelper.CreateString(credential.Password);
            }
        }

        /// <summary>
        /// The code that the server's sign-in page hands over in its redirect.
        /// </summary>
        private string SignInCode()
        {
            // Redirects are not followed, so the response keeps the Location header that carries
            // the code.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var response = http.GetAsync(new Uri(_agent.Server.BaseAddress, "/api/auth?response_type=code")).Result;
                // The code is the value after "code=" up to the next "&" in the query; with no
                // match this gives an empty string.
                return Regex.Match(response.Headers.Location.Query, "code=([^&]+)").Groups[1].Value;
            }
        }

        private static string Sha512Hex(string text)
        {
            using (var sha512 = SHA512.Create())
            {
                // Two lowercase hex digits per byte, so a hash is 128 characters long.
                return string.Concat(sha512.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private void AssertTheAgentIsStillSignedIn()
        {
            Assert.True(_agent.Kernel.Get<IAuthenticationManager>().IsAuthenticated);
            // The running agent's token must be the hash of the refresh token now in the store.
            Assert.Equal(Sha512Hex(StoredToken()), _agent.Token);
            Assert.True(_agent.Server.IsAgentConnected);
        }
    }
}
