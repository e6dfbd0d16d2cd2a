// Stand-in for the outside services the program talks to, on one loopback port:
//   /api/v1/...              the cloud service (CloudApi.cs), bearer tokens issued below
//   /authorize, /oauth/...,  the sign-in service (an Auth0-style tenant): browser sign-in with PKCE,
//   /dbconnections/signup    password sign-in, refresh, revoke and sign-up against the stored users
//   /app/...                 the update server (version.json and the files it names)
//   /content/ROMMedia/...    the ROM media store
// Settings (command line --NAME=value or environment): see README.md.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CloudService;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
string Setting(string key, string fallback) => config[key] is { Length: > 0 } value ? value : fallback;

string home = typeof(Store).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "ProjectFolder")?.Value ?? AppContext.BaseDirectory;
builder.WebHost.UseUrls(Setting("urls", "http://127.0.0.1:" + Setting("CLOUD_PORT", "5080")));

var store = Store.Load(Setting("CLOUD_SEED", Path.Combine(home, "seed.json")), config["CLOUD_DATA"]);
string updatesFolder = Setting("CLOUD_UPDATES", Path.Combine(home, "updates"));
string mediaFolder = Setting("CLOUD_MEDIA", Path.Combine(home, "media"));
const int TokenLifetime = 86400;

var app = builder.Build();

// ---- sign-in service ----

// Authorization codes waiting for their exchange: code -> (e-mail, PKCE challenge, redirect_uri, expiry).
var codes = new Dictionary<string, (string Email, string Challenge, string RedirectUri, DateTime ExpiresUtc)>();

// The browser step. There is no sign-in form: the account is the one CLOUD_LOGIN_EMAIL names (default:
// the first stored user), and CLOUD_LOGIN_REFUSE=true turns every attempt away.
app.MapGet("/authorize", (HttpRequest request) =>
{
    string redirectUri = request.Query["redirect_uri"].ToString();
    string state = request.Query["state"].ToString();
    if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var callback) || !callback.IsLoopback)
        return Results.BadRequest("redirect_uri must be a loopback address.");

    string Back(params (string Key, string Value)[] values) =>
        QueryHelpers.AddQueryString(redirectUri, values.Append((Key: "state", Value: state))
            .Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)));

    lock (store)
    {
        var user = store.FindUser(Setting("CLOUD_LOGIN_EMAIL", store.Users.FirstOrDefault()?.Email ?? ""));
        if (string.Equals(config["CLOUD_LOGIN_REFUSE"], "true", StringComparison.OrdinalIgnoreCase) || user == null)
            return Results.Redirect(Back(("error", "access_denied"), ("error_description", "The sign-in was refused.")));
        if (request.Query["response_type"] != "code")
            return Results.Redirect(Back(("error", "unsupported_response_type"), ("error_description", "Only response_type=code is supported.")));
        if (request.Query["code_challenge_method"] is { Count: > 0 } method && method != "S256")
            return Results.Redirect(Back(("error", "invalid_request"), ("error_description", "Only the S256 code challenge is supported.")));

        string code = Store.NewToken();
        codes[code] = (user.Email, request.Query["code_challenge"].ToString(), redirectUri, DateTime.UtcNow.AddMinutes(5));
        return Results.Redirect(Back(("code", code)));
    }
});

IResult AuthError(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

// No client is checked here: client_id, client_secret, audience and the password-realm grant's
// realm are all ignored, whereas an Auth0 tenant requires a client_id on every token request and
// uses the realm to choose the connection.
app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return AuthError(400, "invalid_request", "A form body is required.");
    var form = await request.ReadFormAsync();
    lock (store)
    {
        User? user;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!codes.Remove(form["code"].ToString(), out var grant) || grant.ExpiresUtc < DateTime.UtcNow)
                    return AuthError(403, "invalid_grant", "Invalid authorization code.");
                if (grant.RedirectUri != form["redirect_uri"])
                    return AuthError(403, "invalid_grant", "redirect_uri does not match the one sent to authorize.");
                string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (grant.Challenge.Length > 0 && challenge != grant.Challenge)
                    return AuthError(403, "invalid_grant", "Failed to verify code verifier.");
                user = store.FindUser(grant.Email);
                break;
            case "password":
            case "http://auth0.com/oauth/grant-type/password-realm":
                user = store.FindUser(form["username"]);
                if (user == null || user.Password != form["password"])
                    return AuthError(403, "invalid_grant", "Wrong email or password.");
                break;
            case "refresh_token":
                if (!store.RefreshTokens.Remove(form["refresh_token"].ToString(), out var email))
                    return AuthError(403, "invalid_grant", "Unknown or invalid refresh token.");
                user = store.FindUser(email);
                break;
            default:
                return AuthError(400, "unsupported_grant_type", "Unsupported grant type.");
        }
        if (user == null) return AuthError(403, "invalid_grant", "The user no longer exists.");

        // The refresh token rotates: the one just used is gone and a new one is handed out.
        string accessToken = Store.NewToken(), refreshToken = Store.NewToken();
        store.AccessTokens[accessToken] = new Session { Email = user.Email, ExpiresUtc = DateTime.UtcNow.AddSeconds(TokenLifetime) };
        store.RefreshTokens[refreshToken] = user.Email;
        foreach (var old in store.AccessTokens.Where(t => t.Value.ExpiresUtc < DateTime.UtcNow).ToList())
            store.AccessTokens.Remove(old.Key);
        store.Save();
        // The reply names the openid scope but carries no id_token, unlike Auth0, which returns an
        // id_token whenever openid is requested.
        return Results.Json(new
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            token_type = "Bearer",
            expires_in = TokenLifetime,
            scope = "openid profile email offline_access",
        });
    }
});

app.MapPost("/oauth/revoke", async (HttpRequest request) =>
{
    // Revocation ignores client_id, which Auth0 requires.
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    lock (store)
    {
        if (store.RefreshTokens.Remove(form["token"].ToString()))
            store.Save();
    }
    return Results.Ok();
});

// A new account starts without a clinic; the program then offers to create one (Admin/clinics).
app.MapPost("/dbconnections/signup", async (HttpRequest request) =>
{
    // Sign-up ignores client_id and connection, both of which Auth0 requires for this endpoint.
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string email = form["email"].ToString().Trim(), password = form["password"].ToString();
    lock (store)
    {
        if (email.Length == 0 || password.Length == 0)
            return Results.Json(new { code = "invalid_signup", description = "Email and password are required." }, statusCode: 400);
        if (store.FindUser(email) != null)
            return Results.Json(new { code = "user_exists", description = "The user already exists." }, statusCode: 400);
        var user = new User { Email = email, Password = password };
        store.Users.Add(user);
        store.Save();
        return Results.Json(new { _id = user.Id.ToString("N"), email, email_verified = false });
    }
});

// ---- update server and media store ----

var contentTypes = new FileExtensionContentTypeProvider();
IResult ServeFile(string folder, string name)
{
    string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
    string path = Path.GetFullPath(Path.Combine(root, name));
    if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
        return Results.NotFound();
    return Results.File(path, contentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream");
}
app.MapGet("/app/{**name}", (string name) => ServeFile(updatesFolder, name));
app.MapGet("/content/ROMMedia/{**name}", (string name) => ServeFile(mediaFolder, name));

// ---- cloud service ----

CloudApi.Map(app.MapGroup("/api/v1"), store);

app.Run();
