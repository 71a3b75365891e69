// Stands in for the file service's sign-in: the codes, refresh tokens and access tokens it issued.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WebAgent.Server
{
    internal class TokenStore
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        public TokenStore(int lifetime)
        {
            Lifetime = lifetime;
        }

        /// <summary>
        /// Seconds an access token stays valid.
        /// </summary>
        public int Lifetime { get; private set; }

        public string IssueCode()
        {
            var code = NewToken(16);
            lock (_lock)
            {
                _codes.Add(code);
            }
            return code;
        }

        /// <summary>
        /// A code is good for one sign-in only.
        /// </summary>
        public bool RedeemCode(string code)
        {
            lock (_lock)
            {
                return code != null && _codes.Remove(code);
            }
        }

        public string IssueRefreshToken()
        {
            var token = NewToken(32);
            lock (_lock)
            {
                _refreshTokens.Add(token);
            }
            return token;
        }

        public bool IsRefreshToken(string token)
        {
            lock (_lock)
            {
                return token != null && _refreshTokens.Contains(token);
            }
        }

        public string IssueAccessToken()
        {
            var token = NewToken(32);
            lock (_lock)
            {
                _accessTokens[token] = DateTime.UtcNow.AddSeconds(Lifetime);
            }
            return token;
        }

        public bool IsAccessToken(string token)
        {
            lock (_lock)
            {
                DateTime expiry;
                return token != null && _accessTokens.TryGetValue(token, out expiry) && expiry > DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Revokes an access or refresh token; true when it was one.
        /// </summary>
        public bool Revoke(string token)
        {
            lock (_lock)
            {
                return token != null && (_accessTokens.Remove(token) | _refreshTokens.Remove(token));
            }
        }

        public void RevokeAccessTokens()
        {
            lock (_lock)
            {
                _accessTokens.Clear();
            }
        }

        public void RevokeRefreshTokens()
        {
            lock (_lock)
            {
                _refreshTokens.Clear();
            }
        }

        private string NewToken(int length)
        {
            var bytes = new byte[length];
            lock (_lock)
            {
                _random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
