// Stand-in for the host program's OAuth sign-in service (UC.Common.OAuth). Not a sign-in service: the
// interactive flow issues a token with an expiry and a session cookie at once; the cookie flow answers only
// to a cookie that it issued. The tokens that it issued are what the ConnectSDK stand-in accepts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UC.Common.OAuth
{
    public enum OAuthResponseMethod { None, Get }

    public class OAuthParams
    {
        public string ClientId { get; set; }

        public string PkceVerifier { get; private set; }

        public Dictionary<string, string> CustomParams { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public static OAuthParams FromBranding() => new OAuthParams { ClientId = "uc-client" };

        public void RandomizePkceVerifier() => PkceVerifier = Guid.NewGuid().ToString("N");
    }

    public class FormResult
    {
        public string Cookies { get; set; }
    }

    public class OAuthResult
    {
        public string AccessToken { get; set; }

        public DateTime ExpiresAt { get; set; }

        public FormResult FormResult { get; set; }
    }

    public class AccessToken
    {
        public string Value { get; set; }

        public DateTime ExpiresAt { get; set; }

        public double ExpiresInSeconds => (ExpiresAt - DateTime.UtcNow).TotalSeconds;

        public bool IsExpired => ExpiresInSeconds <= 0;

        public static AccessToken FromOAuthResult(OAuthResult result) => new AccessToken { Value = result.AccessToken, ExpiresAt = result.ExpiresAt };
    }

    /// <summary>
    /// Keeps the tokens per preference tag, in memory.
    /// </summary>
    public static class OAuthFlow
    {
        private static readonly ConcurrentDictionary<string, AccessToken> Tokens = new ConcurrentDictionary<string, AccessToken>();

        public static AccessToken LoadTokenFromPreferences(string tag) => Tokens.TryGetValue(tag, out var token) ? token : null;

        public static void SaveAcessTokenToPreferences(AccessToken token, string tag) => Tokens[tag] = token;
    }

    public class OAuthProvider
    {
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, bool> _cookies = new ConcurrentDictionary<string, bool>();

        public static OAuthProvider Default { get; } = new OAuthProvider();

        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

        public Task<OAuthResult> PerformOAuth(object owner, object browser, OAuthParams oauthParams, OAuthResponseMethod method)
        {
            FormResult form = null;
            if (method == OAuthResponseMethod.Get)
            {
                if (oauthParams.Headers?.Values.Any(v => v != null && _cookies.ContainsKey(v)) != true) return Task.FromResult<OAuthResult>(null);
            }
            else
            {
                form = new FormResult { Cookies = "session=" + Guid.NewGuid().ToString("N") };
                _cookies[form.Cookies] = true;
            }

            var result = new OAuthResult { AccessToken = Guid.NewGuid().ToString("N"), ExpiresAt = DateTime.UtcNow + TokenLifetime, FormResult = form };
            _tokens[result.AccessToken] = result.ExpiresAt;
            return Task.FromResult(result);
        }

        /// <summary>
        /// Whether this service issued the token and it has not expired.
        /// </summary>
        public bool IsValid(string token) => token != null && _tokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTime.UtcNow;
    }
}
