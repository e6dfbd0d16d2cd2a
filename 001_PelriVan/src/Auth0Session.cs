using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Flurl;
using Flurl.Http;

namespace PelriVan;

/// <summary>
/// Desktop-app OAuth 2.0 / OpenID Connect sign-in against Auth0, using the
/// Authorization Code + PKCE flow with an embedded loopback callback, or the
/// password-realm grant against a database connection.
/// The access token is held in memory only; the refresh token is kept in SecureStorage.
/// </summary>
public static class Auth0Session
{
    // Auth0 tenant and native client this desktop app signs in against; PELRIVAN_AUTH_URL points the
    // sign-in at another tenant (ending in '/').
    private static readonly string Domain = Environment.GetEnvironmentVariable("PELRIVAN_AUTH_URL") ?? "https://login.auth.example/";
    private const string ClientId = "YOUR_AUTH0_CLIENT_ID";
    private const string Audience = "https://api.cloud.example";
    private const int CallbackPort = 9855;
    private const string RefreshTokenKey = "auth0_refresh_token";
    // Auth0 "database" (username/password) connection used by the
    // password-realm grant.
    private const string DatabaseRealm = "Username-Password-Authentication";

    /// <summary>
    /// Until the first exchange, expiry is DateTime.MinValue, so AccessToken starts out null.
    /// </summary>
    private static string? _accessToken;
    private static DateTime _accessTokenExpiresUtc;

    /// <summary>
    /// Serialises refresh-token rotation. Auth0 rotates the refresh token on every
    /// use, so two concurrent refreshes sharing the stored token would make the
    /// loser fail. A waiter re-checks AccessToken once it holds the lock - if the
    /// other refresh already succeeded, no second call is made.
    /// </summary>
    private static readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>The loopback listener of the most recent interactive sign-in.</summary>
    private static HttpListener? _activeListener;

    // ============================================================
    // Public surface
    // ============================================================

    /// <summary>Bearer token, or null when missing or within a minute of expiry.</summary>
    public static string? AccessToken =>
        _accessTokenExpiresUtc - DateTime.UtcNow > TimeSpan.FromMinutes(1)
        ? _accessToken
        : null;

    /// <summary>
    /// Auth0's error description from the most recent sign-in attempt, or null when
    /// the attempt succeeded.
    /// </summary>
    public static string? LastLoginError { get; private set; }

    /// <summary>
    /// Password-realm grant against the database connection. Leaves
    /// AccessToken null until sign-in succeeds.
    /// </summary>
    public static async Task<bool> LoginWithPasswordAsync(string username, string password)
    {
        // Both rejected and transient failures come back as false. LastLoginError carries the
        // description.
        return await ExchangeTokenAsync(
            new
            {
                grant_type = "http://auth0.com/oauth/grant-type/password-realm",
                realm = DatabaseRealm,
                client_id = ClientId,
                username,
                password,
                scope = "openid profile email offline_access",
                audience = Audience,
            }).ConfigureAwait(false) is ExchangeResult.Success;
    }

    /// <summary>
    /// Creates a database-connection account, then signs in with the same password
    /// grant. Leaves AccessToken null on any failure.
    /// </summary>
    public static async Task<bool> SignUpWithPasswordAsync(string email, string password)
    {
        try
        {
            await $"{Domain}dbconnections/signup"
                .PostUrlEncodedAsync(new
                {
                    client_id = ClientId,
                    email,
                    password,
                    connection = DatabaseRealm,
                }).ConfigureAwait(false);
            // Cleared after a successful signup. The password sign-in below then sets it again on
            // its own outcome.
            LastLoginError = null;
        }
        catch (FlurlHttpException ex)
        {
            // A signup failure returns false without attempting the sign-in.
            LastLoginError = await TryGetErrorDescriptionAsync(ex).ConfigureAwait(false);
            return false;
        }

        // The new account signs in with its email as the username, against the same database
        // realm.
        return await LoginWithPasswordAsync(email, password).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the authorize URL with a fresh PKCE verifier and state. The caller
    /// finishes the handoff with CompleteAuthorizationCodeAsync after the redirect arrives.
    /// </summary>
    public static AuthorizeRequest BuildAuthorizeRequest(bool forceLogin = false)
    {
        var codeVerifier = GenerateCodeVerifier();
        var codeChallenge = ComputeCodeChallenge(codeVerifier);
        // "N" gives 32 hex digits with no hyphens, and it is compared exactly against the state
        // that comes back.
        var state = Guid.NewGuid().ToString("N");
        // The same string is used as the listener prefix and sent again at the code exchange,
        // where it has to match what was sent to authorize. The trailing slash is needed because
        // HttpListener prefixes must end in '/'.
        var redirectUri = $"http://127.0.0.1:{CallbackPort}/callback/";

        var url = $"{Domain}authorize"
            .SetQueryParams(
                new
                {
                    response_type = "code",
                    client_id = ClientId,
                    redirect_uri = redirectUri,
                    scope = "openid profile email offline_access",
                    audience = Audience,
                    code_challenge = codeChallenge,
                    code_challenge_method = "S256",
                    prompt = forceLogin ? "login" : null,
                    state,
                },
                NullValueHandling.Remove);

        return new AuthorizeRequest(url, codeVerifier, state, redirectUri);
    }

    /// <summary>
    /// Code-verifier exchange; afterwards AccessToken is set and the refresh token
    /// is in SecureStorage for RefreshAsync to rotate silently.
    /// </summary>
    public static async Task<bool> CompleteAuthorizationCodeAsync(string code, string codeVerifier, string redirectUri)
    {
        // redirectUri must be the same value used in the authorize URL, and codeVerifier the one
        // whose challenge was sent there.
        return await ExchangeTokenAsync(
            new
            {
                grant_type = "authorization_code",
                client_id = ClientId,
                code,
                code_verifier = codeVerifier,
                redirect_uri = redirectUri,
            }).ConfigureAwait(false) is ExchangeResult.Success;
    }

    /// <summary>
    /// Carries the verifier and state from BuildAuthorizeRequest to the code exchange. Neither is
    /// stored anywhere else.
    /// </summary>
    public readonly record struct AuthorizeRequest(string Url, string CodeVerifier, string State, string RedirectUri);

    /// <summary>
    /// The browser flow: builds the authorize request, opens the system
    /// browser and waits for the loopback callback.
    /// </summary>
    public static async Task<bool> LoginInteractiveAsync(bool forceLogin = false)
    {
        var request = BuildAuthorizeRequest(forceLogin);

        using var listener = new HttpListener();
        listener.Prefixes.Add(request.RedirectUri);
        // An earlier sign-in whose callback never came still holds the port; close it first.
        Interlocked.Exchange(ref _activeListener, listener)?.Close();
        listener.Start();

        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(request.Url)).ConfigureAwait(false);
        // Only the first request that reaches the prefix is handled; the listener is stopped right
        // after.
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        {
            // The listener was closed by a later sign-in attempt.
            return false;
        }
        var query = context.Request.QueryString;
        var receivedState = query["state"];
        var code = query["code"];
        var error = query["error"];

        var page = BuildCallbackPage(
            error == null ? null : WebUtility.HtmlEncode(query["error_description"] ?? error));
        var responseBytes = Encoding.UTF8.GetBytes(page);
        context.Response.ContentType = "text/html";
        context.Response.ContentLength64 = responseBytes.Length;
        await context.Response.OutputStream.WriteAsync(responseBytes).ConfigureAwait(false);
        // The stream is closed before Stop so the browser receives the whole page.
        context.Response.OutputStream.Close();
        listener.Stop();

        // A missing code or a state that differs from the one sent also fails, and in that case
        // LastLoginError becomes null.
        if (error != null || code is null || receivedState != request.State)
        {
            LastLoginError = error != null ? WebUtility.UrlDecode(query["error_description"] ?? error) : null;
            return false;
        }
        return await CompleteAuthorizationCodeAsync(code, request.CodeVerifier, request.RedirectUri).ConfigureAwait(false);
    }

    /// <summary>
    /// The page the user's browser lands on after the redirect, showing success
    /// or the (already HTML-encoded) error.
    /// </summary>
    private static string BuildCallbackPage(string? error)
    {
        bool success = error == null;
        string accent = success ? "#0078D4" : "#FF6B6B";
        string mark = success ? "&#10003;" : "!";
        string title = success ? "Sign-in complete" : "Sign-in failed";
        string detail = success
            ? "You're signed in. Return to Ralmetra Cloud<i>Next</i> to continue."
            : error!;
        string hint = success ? "It's safe to close this window." : "You can close this window and try signing in again.";

        // Verbatim interpolated string. CSS braces are doubled to {{ }} and attribute quotes to
        // "". In the style block, "1F" appended to accent forms an eight-digit hex colour, the
        // same hue with an alpha byte.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>Ralmetra CloudNext</title>
<style>
  * {{ box-sizing: border-box; }}
  body {{
    margin: 0; min-height: 100vh; display: flex;
    align-items: center; justify-content: center;
    background: #1E1E1E; color: #FFFFFF; padding: 24px;
    font-family: ""Segoe UI"", -apple-system, BlinkMacSystemFont, Roboto, Helvetica, Arial, sans-serif;
  }}
  .card {{
    background: #252525; border: 1px solid #3A3A3A; border-radius: 8px;
    padding: 40px 44px; max-width: 460px; width: 100%; text-align: center;
  }}
  .brand {{ font-size: 26px; font-weight: 700; letter-spacing: -0.2px; margin-bottom: 28px; }}
  .brand i {{ font-style: italic; }}
  .mark {{
    width: 56px; height: 56px; margin: 0 auto 20px; border-radius: 50%;
    display: flex; align-items: center; justify-content: center;
    background: {accent}1F; color: {accent};
    font-size: 30px; font-weight: 700; line-height: 1;
  }}
  h1 {{ font-size: 20px; font-weight: 600; margin: 0 0 10px; }}
  p {{ font-size: 14px; line-height: 1.55; color: #C8C8C8; margin: 0; }}
  .note {{ margin-top: 18px; font-size: 13px; color: #8A8A8A; }}
  .rule {{ height: 3px; width: 44px; background: {accent}; border-radius: 2px; margin: 26px auto 0; }}
</style>
</head>
<body>
  <div class=""card"">
    <div class=""brand"">Ralmetra Cloud<i>Next</i></div>
    <div class=""mark"">{mark}</div>
    <h1>{title}</h1>
    <p>{detail}</p>
    <p class=""note"">{hint}</p>
    <div class=""rule""></div>
  </div>
</body>
</html>";
    }

    /// <summary>
    /// Ensures a valid access token: exchanges the stored refresh token (rotating it
    /// and storing the replacement) when needed. A rejected grant is dropped;
    /// a transient failure keeps the stored token.
    /// </summary>
    public static async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Fast path taken without the lock while the in-memory token still has more than a minute
        // left.
        if (AccessToken != null)
        {
            return true;
        }

        // A caller that found no token waits here. Holding the lock over read, exchange and store
        // means only one rotation of the stored refresh token runs at a time.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another refresh finished while this call waited on the lock.
            if (AccessToken != null)
            {
                return true;
            }

            var refreshToken = await GetRefreshTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(refreshToken))
            {
                return false; // signed out
            }

            var result = await ExchangeTokenAsync(
                new
                {
                    grant_type = "refresh_token",
                    client_id = ClientId,
                    refresh_token = refreshToken,
                }, cancellationToken).ConfigureAwait(false);

            // Only a definitive rejection deletes the grant. On a transient error the stored token
            // stays for the next call to retry.
            if (result == ExchangeResult.AuthRejected)
            {
                // The grant itself is dead (revoked, Auth0 user removed) - drop it
                // rather than retry it forever. Transient faults keep it.
                RemoveRefreshToken();
            }

            return result == ExchangeResult.Success;
        }
        finally
        {
            // Released in finally so a throw from storage or a cancelled exchange cannot leave
            // every later refresh blocked.
            _refreshLock.Release();
        }
    }

    public static async Task LogoutAsync()
    {
        try
        {
            var refreshToken = await GetRefreshTokenAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(refreshToken))
            {
                await $"{Domain}oauth/revoke"
                    .WithTimeout(TimeSpan.FromSeconds(10))
                    .PostUrlEncodedAsync(new
                    {
                        client_id = ClientId,
                        token = refreshToken,
                    }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Clears regardless - a failed revoke must not block the on-device sign-out;
            // the token then expires server-side.
            Global.ErrorLog($"[Auth0Session] refresh token revocation failed: {ex.Message}", true);
        }
        finally
        {
            // These run after the revoke attempt whether it succeeded or threw. MinValue makes
            // AccessToken read null at once.
            _accessToken = null;
            _accessTokenExpiresUtc = DateTime.MinValue;
            RemoveRefreshToken();
        }
    }

    // ============================================================
    // Refresh-token storage + token endpoint
    // ============================================================

    /// <summary>
    /// Reading a refresh token SecureStorage cannot decrypt throws. Treated as
    /// signed out, and the unreadable value cleared, so the user is left at the
    /// normal sign-in screen.
    /// </summary>
    private static async Task<string?> GetRefreshTokenAsync()
    {
        string? token;
        try
        {
            // SecureStorage can throw on read when a value cannot be decrypted, which is why this
            // call is wrapped.
            token = await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(RefreshTokenKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Global.ErrorLog($"[Auth0Session] stored refresh token could not be decrypted; clearing it, sign-in required: {ex}", true);
            // A failing Remove is swallowed so the caller still gets null, meaning signed out,
            // rather than an exception.
            try { Microsoft.Maui.Storage.SecureStorage.Default.Remove(RefreshTokenKey); } catch { }
            return null;
        }
        // An empty stored value is reported the same as no value.
        return string.IsNullOrEmpty(token) ? null : token;
    }

    private static Task SetRefreshTokenAsync(string value) =>
        Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(RefreshTokenKey, value);

    /// <summary>Clears the stored refresh token.</summary>
    private static void RemoveRefreshToken() =>
        Microsoft.Maui.Storage.SecureStorage.Default.Remove(RefreshTokenKey);

    /// <summary>
    /// Posts a token request and stores the resulting access token in memory (and a
    /// rotated refresh token in SecureStorage when one is issued).
    /// </summary>
    private static async Task<ExchangeResult> ExchangeTokenAsync(
        object requestBody,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await $"{Domain}oauth/token"
                .WithTimeout(TimeSpan.FromSeconds(10))
                .PostUrlEncodedAsync(requestBody, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ReceiveJson<TokenResponse>()
                .ConfigureAwait(false);

            _accessToken = response.AccessToken;
            // Expiry is measured from when the response arrived, not from when the token was
            // issued. With expires_in 86400 it lands 24 hours from now. AccessToken turns null one
            // minute before that, so a token with expires_in of 60 or less reads as null straight
            // away.
            _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(response.ExpiresIn);

            // The stored refresh token is overwritten only when the response carries one. A
            // response without one keeps the previous value.
            if (!string.IsNullOrEmpty(response.RefreshToken))
            {
                await SetRefreshTokenAsync(response.RefreshToken).ConfigureAwait(false);
            }
            LastLoginError = null;
            return ExchangeResult.Success;
        }
        catch (FlurlHttpException ex)
        {
            // A 4xx other than 429 from the IdP is a definitive rejection of the grant.
            // Network and server-side failures (no status, 429 or 5xx) leave the grant
            // unknown - the token may still be valid, so it is kept and retried later.
            var description = await TryGetErrorDescriptionAsync(ex).ConfigureAwait(false);
            LastLoginError = description;
            int? status = ex.StatusCode;
            // Only 400–499 other than 429 counts as a rejection. So 400, 401 and 403 give
            // AuthRejected, while 429, any 5xx, or a null status (no response at all, timeout,
            // cancellation) give TransientError. Only AuthRejected makes RefreshAsync delete the
            // stored refresh token.
            return status is >= 400 and < 500 and not 429
                ? ExchangeResult.AuthRejected
                : ExchangeResult.TransientError;
        }
    }

    /// <summary>
    /// Reads the error description from Auth0's error body, falling back to the
    /// exception message when the body cannot be read.
    /// </summary>
    private static async Task<string?> TryGetErrorDescriptionAsync(FlurlHttpException ex)
    {
        try
        {
            var body = await ex.GetResponseJsonAsync<ErrorResponse>().ConfigureAwait(false);
            // Tried in this order because the token endpoint replies with error/error_description,
            // while the signup endpoint may use code/description. Null when the body parses but
            // none of the four fields is set.
            return body?.ErrorDescription ?? body?.Description ?? body?.Error ?? body?.Code;
        }
        catch
        {
            // Any failure to read or parse the body falls back to the exception text, so this
            // never throws.
            return ex.Message;
        }
    }

    /// <summary>
    /// ExpiresIn is a non-nullable int, so a missing expires_in deserialises as 0. The token then
    /// counts as already expired.
    /// </summary>
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private sealed record ErrorResponse(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? ErrorDescription,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("description")] string? Description);

    private enum ExchangeResult
    {
        /// <summary>
        /// Success means the in-memory token was replaced. The two failure values only differ in
        /// whether RefreshAsync keeps the stored refresh token.
        /// </summary>
        Success,
        AuthRejected,
        TransientError,
    }

    // ============================================================
    // PKCE helpers (RFC 7636)
    // ============================================================

    private static string GenerateCodeVerifier() =>
        Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    private static string ComputeCodeChallenge(string codeVerifier) =>
        Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
