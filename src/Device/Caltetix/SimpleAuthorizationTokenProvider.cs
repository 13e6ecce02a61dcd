// SimpleAuthorizationTokenProvider.cs

namespace Device.Caltetix
{
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using ConnectSDK.Common;
    using UC.Common;
    using UC.Common.Preferences;
    using UC.Common.OAuth;
    using UC.Common.Core;
    using UC.Common.Extensions;
    using Strings;

    /// <summary>
    /// Implements the minimal requirements for authorization handling in the SDK.
    /// Applications can use this class as a sample implementation and replace it with
    /// their own provider.
    /// </summary>
    public class SimpleAuthorizationTokenProvider : IAuthorizationTokenProvider
    {
        /// <summary>
        /// This stays null or empty when the constructor is called without an ID. Authorize then
        /// uses the client ID from branding.
        /// </summary>
        private readonly string customClientId;

        private AccessToken accessToken;


        // tag for custom cookies in preferences
        const string PREF_COOKIES_TAG = "Login.Cookies";

        /// <summary>
        /// A helper method to build pref tags for OAuth clients.
        /// </summary>
        /// <param name="clientId">Application identifier of oAuth client.</param>
        public static string GetPrefTag(string clientId)
        {
            // Tokens and cookies are stored under this tag per client ID, so different client IDs
            // never share saved state.
            return StringTable.GetString11() + clientId;
        }

        // Constructor
        public SimpleAuthorizationTokenProvider(string clientId = null)
        {
            customClientId = clientId;
            
            // The same fallback is used in Authorize, so the token is loaded and saved under one
            // tag.
            var id = clientId.IsNullOrEmpty() ? OAuthParams.FromBranding().ClientId : clientId;

            // The saved token may be null, expired or near expiry. CheckToken decides whether to
            // sign in again.
            Token = OAuthFlow.LoadTokenFromPreferences(GetPrefTag(id));
        }

		/// <summary>
		/// Gets the custom client ID.
		/// </summary>
		public string CustomClientId
		{
			get { return customClientId; }
		}

        /// <summary>
        /// Performs OAuth login/renewal.
        /// </summary>
        /// <param name="refresh">If set to <c>true</c>, the refresh token in the provider's current AccessToken is used to get a new AccessToken.</param>
        public async Task Authorize(bool refresh = false)
        {
            OAuthParams oauthParams = OAuthParams.FromBranding();

            // Use specified client ID, if any
            if (!CustomClientId.IsNullOrEmpty()) {
                oauthParams.ClientId = CustomClientId;
            }

            // add custom parameter
            oauthParams.CustomParams = new Dictionary<string, string> { {StringTable.GetString20(), StringTable.GetString21()} };

            // A fresh PKCE verifier is used for every attempt, including refreshes.
            oauthParams.RandomizePkceVerifier();

            // use current cookies for authorization
            string prefTag = GetPrefTag(oauthParams.ClientId);
            if (refresh) {
                // The cookies saved by the last successful sign-in for this client are read here.
                // If none were saved, the header value can be null.
                string cookies = Preferences.Default.GetString(StringTable.GetString22(), prefTag);
                oauthParams.Headers = new Dictionary<string,string>{{StringTable.GetString23(), cookies}};
                oauthParams.CustomParams[StringTable.GetString24()] = StringTable.GetString25();
            }

            // A refresh asks for a GET response so the flow can complete from the cookies. Without
            // refresh, the full interactive flow runs.
            var result = await OAuthProvider.Default.PerformOAuth(null, null, oauthParams, refresh ? OAuthResponseMethod.Get : OAuthResponseMethod.None);
            if (result == null)
            {
                // A null result is turned into an exception. CheckToken relies on this to fall
                // back from refresh to full sign-in.
                throw new Exception(StringTable.GetString26());
            }

            // Important: set the access token for the provider
            Token = AccessToken.FromOAuthResult(result);

            // The token is saved before the cookies. If saving the cookies fails, the new token is
            // still kept.
            OAuthFlow.SaveAcessTokenToPreferences(Token, prefTag);

            // Cookies are only replaced when a form result exists, so a flow without one keeps the
            // previously saved cookies.
            if(result.FormResult != null)
                Preferences.Default.SetString (StringTable.GetString22(), result.FormResult.Cookies, prefTag);
        }
    
        /// <summary>
        /// The current access token.
        /// </summary>
        public AccessToken Token
        {
            get
            {
                return accessToken;
            }

            private set
            {
                accessToken = value;
            }
        }

        /// <summary>
        /// Verifies that an access token is present and is valid and refreshes the token if needed.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckToken()
        {
            // Check if we have a valid access token
            if(Token == null || Token.Value == null || Token.IsExpired) {
                // We have no valid token, try to get one
                await Authorize();
                // True means a new token was obtained. Exceptions from Authorize propagate to the
                // caller.
                return true;
            }

            // Check if the access token needs to be refreshed now
            if (Token.ExpiresInSeconds < 300)
            {
                // Tokens within 300 seconds of expiry are renewed early, so callers do not receive
                // a token that expires while in use.
                try
                {
                    // Any failure of the cookie-based refresh falls back to a full sign-in. Only a
                    // failure of that second attempt reaches the caller.
                    await Authorize(refresh:true);
                }
                catch
                {
                    // try regular authorization
                    await Authorize(refresh:false);
                }

                return true;
            }

            // False means the current token was kept unchanged.
            return false;
        }

        /// <summary>
        /// Gets the current access token.
        /// </summary>
        /// <returns>The token.</returns>
        public async Task<string> GetToken(string scope)
        {
            // Access tokens that are about to expire will automatically be refreshed
            await CheckToken();
            // The scope argument is not used. The same token is returned for every scope.
            return Token.Value;
        }
    }
}
