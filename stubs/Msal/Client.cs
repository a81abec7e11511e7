// Stand-in for the MSAL client library (Microsoft.Identity.Client) and the sign-in service behind it,
// for local runs and tests: no identity provider, browser or keyring. Only the members CalleVio calls.
// Sign-ins are issued locally as signed "cv1." tokens; accounts persist in the registered cache file.
namespace Microsoft.Identity.Client;

using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public class MsalException : Exception
{
    public MsalException(string errorCode, string errorMessage) : base(errorMessage) => ErrorCode = errorCode;
    public string ErrorCode { get; }
}

public class MsalClientException : MsalException
{
    public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
}

public class MsalUiRequiredException : MsalException
{
    public MsalUiRequiredException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
}

public readonly struct Prompt
{
    private readonly string _value;
    private Prompt(string value) => _value = value;
    public static readonly Prompt NoPrompt = new("no_prompt");
    public static readonly Prompt SelectAccount = new("select_account");
    public static readonly Prompt ForceLogin = new("login");
    public override string ToString() => _value ?? "";
}

public interface IAccount
{
    string Username { get; }
}

public interface ITokenCache { }

public interface IPublicClientApplication
{
    ITokenCache UserTokenCache { get; }
    Task<IEnumerable<IAccount>> GetAccountsAsync();
    AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
    AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
    Task RemoveAsync(IAccount account);
}

public sealed class AuthenticationResult
{
    internal AuthenticationResult(string accessToken, IAccount account, ClaimsPrincipal principal)
    {
        AccessToken = accessToken;
        Account = account;
        ClaimsPrincipal = principal;
    }

    public string AccessToken { get; }
    public IAccount Account { get; }
    public ClaimsPrincipal ClaimsPrincipal { get; }
}

public sealed class PublicClientApplicationBuilder
{
    private readonly string _clientId;
    private PublicClientApplicationBuilder(string clientId) => _clientId = clientId;

    public static PublicClientApplicationBuilder Create(string clientId) =>
        string.IsNullOrWhiteSpace(clientId)
            ? throw new MsalClientException("no_client_id", "No client ID was specified.")
            : new PublicClientApplicationBuilder(clientId);

    public PublicClientApplicationBuilder WithAuthority(string authorityUri, bool validateAuthority = true) =>
        Uri.TryCreate(authorityUri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? this
            : throw new ArgumentException("The authority must be an absolute https URI.", nameof(authorityUri));

    public PublicClientApplicationBuilder WithInstanceDiscovery(bool enableInstanceDiscovery) => this;

    public PublicClientApplicationBuilder WithRedirectUri(string redirectUri) =>
        Uri.TryCreate(redirectUri, UriKind.Absolute, out _)
            ? this
            : throw new ArgumentException("The redirect URI must be absolute.", nameof(redirectUri));

    public IPublicClientApplication Build() => new PublicClientApplication();
}

public sealed class AcquireTokenInteractiveParameterBuilder
{
    private readonly PublicClientApplication _app;
    private string? _loginHint;
    internal AcquireTokenInteractiveParameterBuilder(PublicClientApplication app) => _app = app;

    // The stand-in shows no UI, so the web view choice and the prompt do not change the outcome.
    public AcquireTokenInteractiveParameterBuilder WithUseEmbeddedWebView(bool useEmbeddedWebView) => this;
    public AcquireTokenInteractiveParameterBuilder WithPrompt(Prompt prompt) => this;

    public AcquireTokenInteractiveParameterBuilder WithLoginHint(string loginHint)
    {
        _loginHint = loginHint;
        return this;
    }

    public Task<AuthenticationResult> ExecuteAsync() => Task.Run(() => _app.SignIn(_loginHint));
}

public sealed class AcquireTokenSilentParameterBuilder
{
    private readonly PublicClientApplication _app;
    private readonly IAccount? _account;
    internal AcquireTokenSilentParameterBuilder(PublicClientApplication app, IAccount? account) => (_app, _account) = (app, account);

    public Task<AuthenticationResult> ExecuteAsync() => Task.Run(() => _app.Silent(_account));
}

internal sealed class Account(string username) : IAccount
{
    public string Username { get; } = username;
    public override string ToString() => Username;
}

internal sealed class PublicClientApplication : IPublicClientApplication
{
    private readonly TokenCache _cache = new();
    public ITokenCache UserTokenCache => _cache;

    public Task<IEnumerable<IAccount>> GetAccountsAsync() =>
        Task.Run(() => _cache.Use(list => (list.Select(a => (IAccount)new Account(a.Username)).ToList().AsEnumerable(), false)));

    public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account) => new(this, account);

    public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes) => new(this);

    public Task RemoveAsync(IAccount account) =>
        Task.Run(() => _cache.Use(list => (0, list.RemoveAll(a => Same(a, account?.Username)) > 0)));

    internal AuthenticationResult SignIn(string? loginHint)
    {
        if (Env("CALLEVIO_SIGNIN_CANCEL") == "1")
            throw new MsalClientException("authentication_canceled", "User canceled authentication.");
        var user = string.IsNullOrWhiteSpace(Environment.UserName) ? "user" : Environment.UserName;
        var email = string.IsNullOrWhiteSpace(loginHint) ? Env("CALLEVIO_SIGNIN_USER") ?? user + "@localhost" : loginHint!.Trim();
        var entry = new CachedAccount { Username = email, Name = Env("CALLEVIO_SIGNIN_NAME") ?? NameFromEmail(email) };
        var now = Now();
        entry.RefreshToken = B64Url(RandomBytes(32));
        entry.RefreshExpiresOn = now + Seconds("CALLEVIO_REFRESH_LIFETIME_SECONDS", 90L * 24 * 3600);
        IssueAccessToken(entry, now);
        return _cache.Use(list =>
        {
            list.RemoveAll(a => Same(a, email));
            list.Insert(0, entry); // the latest sign-in is listed first
            return (Result(entry), true);
        });
    }

    internal AuthenticationResult Silent(IAccount? account) => _cache.Use(list =>
    {
        var entry = list.Find(a => Same(a, account?.Username))
            ?? throw new MsalUiRequiredException("user_null", "No account in the token cache matches the account passed to AcquireTokenSilent.");
        var now = Now();
        if (entry.AccessToken is not null && now < entry.AccessExpiresOn)
            return (Result(entry), false);
        if (entry.RefreshToken is null || now >= entry.RefreshExpiresOn)
            throw new MsalUiRequiredException("invalid_grant", "The refresh token has expired or is missing; the user must sign in again.");
        IssueAccessToken(entry, now); // renewal with the refresh token
        return (Result(entry), true);
    });

    private static bool Same(CachedAccount a, string? username) =>
        string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase);

    private static AuthenticationResult Result(CachedAccount e)
    {
        var identity = new ClaimsIdentity(
            [new Claim("name", e.Name), new Claim("preferred_username", e.Username)], "callevio", "preferred_username", null);
        return new AuthenticationResult(e.AccessToken!, new Account(e.Username), new ClaimsPrincipal(identity));
    }

    private static void IssueAccessToken(CachedAccount e, long now)
    {
        e.AccessExpiresOn = now + Seconds("CALLEVIO_TOKEN_LIFETIME_SECONDS", 3600);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new TokenPayload { Sub = e.Username, Name = e.Name, Exp = e.AccessExpiresOn });
        var signed = "cv1." + B64Url(payload);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Env("CALLEVIO_SIGNIN_KEY") ?? "callevio-sign-in-stand-in"));
        e.AccessToken = signed + "." + B64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(signed)));
    }

    // "jane.doe@x" -> "Jane Doe"
    private static string NameFromEmail(string email)
    {
        var at = email.IndexOf('@');
        var parts = (at < 0 ? email : email[..at]).Split(['.', '_', '-', '+', ' '], StringSplitOptions.RemoveEmptyEntries);
        var name = string.Join(" ", parts.Select(p => char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant()));
        return name.Length == 0 ? email : name;
    }

    private static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    private static long Seconds(string name, long fallback) =>
        long.TryParse(Env(name), out var s) && s > 0 ? s : fallback;

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed class TokenPayload
    {
        [JsonPropertyName("sub")] public string Sub { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("exp")] public long Exp { get; set; }
    }
}
