namespace CalleVio.Win;

using System.Linq;
using Microsoft.Identity.Client;

/// <summary>
/// Token acquisition for the Windows client, backed by a per-user MSAL cache file.
/// </summary>
internal sealed class AuthService
{
    private IPublicClientApplication? _pca;

    private const string LegacyClientId = "00000000-0000-0000-0000-000000000000";
    private const string LegacyAuthority = "https://login.microsoftonline.com/00000000-0000-0000-0000-000000000000";
    private const string LegacyCacheFile = "msal_cache.dat";

    private static readonly string[] Scopes = { "api://00000000-0000-0000-0000-000000000000/access_as_user" };

    /// <summary>Raw session changes, reported to subscribers.</summary>
    public Action<string, string>? OnAuthEvent { get; set; }

    /// <summary>
    /// The signed-in account's display name, captured from the ID token on the most
    /// recent sign-in. Falls back to the username when the token has no 'name' claim.
    /// </summary>
    public string? LastDisplayName { get; private set; }

    private async Task<IPublicClientApplication> GetPcaAsync()
    {
        // Built once and reused so every call shares one cache registration.
        if (_pca is not null)
            return _pca;

        var pca = PublicClientApplicationBuilder
            .Create("00000000-0000-0000-0000-000000000000")
            .WithAuthority("https://login.callevio.example/00000000-0000-0000-0000-000000000000", validateAuthority: true)
            .WithInstanceDiscovery(false)
            .WithRedirectUri("http://localhost")
            .Build();

        // Per-user token cache file.
        var storage = new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder(
                "msal_cache_callevioid.dat", Config.DataFolder)
            .Build();
        var cacheHelper = await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(storage);
        // Without this registration, tokens would live only in memory and be lost on exit.
        cacheHelper.RegisterCache(pca.UserTokenCache);

        _pca = pca;
        return pca;
    }

    public async Task<string?> GetSignedInNameAsync()
    {
        var accounts = await (await GetPcaAsync()).GetAccountsAsync();
        return accounts.FirstOrDefault()?.Username;
    }

    /// <summary>
    /// Silently checks whether the cached sign-in is still usable (no UI). Returns
    /// true when the session is alive, false when there is no cached account, and
    /// null when the silent refresh failed.
    /// </summary>
    public async Task<bool?> ProbeSessionAsync()
    {
        var pca = await GetPcaAsync();
        // Only the first cached account is ever used.
        var account = (await pca.GetAccountsAsync()).FirstOrDefault();
        // false (no account) is kept distinct from null (refresh failed or inconclusive) so
        // callers can tell "never signed in" from "session broken".
        if (account is null)
            return false;
        try
        {
            var result = await pca.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            CaptureDisplayName(result);
            return true;
        }
        catch (MsalUiRequiredException ex)
        {
            FileLog.Write($"session needs interaction: {ex.ErrorCode}");
            OnAuthEvent?.Invoke("needs_interaction", ex.ErrorCode ?? "");
            return null;
        }
        catch (MsalException ex)
        {
            // Non-interactive failures are logged but raise no OnAuthEvent.
            FileLog.Write($"session check inconclusive: {ex.ErrorCode}");
            return null;
        }
    }

    public async Task<string> GetTokenAsync()
    {
        var pca = await GetPcaAsync();
        var account = (await pca.GetAccountsAsync()).FirstOrDefault();

        // Silent path: cached refresh token is still good — no UI at all.
        if (account is not null)
        {
            try
            {
                var silent = await pca.AcquireTokenSilent(Scopes, account).ExecuteAsync();
                CaptureDisplayName(silent);
                return silent.AccessToken;
            }
            catch (MsalUiRequiredException ex)
            {
                // Refresh token is revoked / expired / password changed — we will
                // pop the system browser next; record why the session ended.
                FileLog.Write($"session needs interaction: {ex.ErrorCode}");
                OnAuthEvent?.Invoke("needs_interaction", ex.ErrorCode ?? "");
            }
        }

        // Interactive path: system browser with the http://localhost redirect URI.
        //
        // Once the user has signed in once, use their cached username as a login_hint
        // (or the legacy cache's — existing installs) so the browser goes straight to
        // that account. Only the very first sign-in keeps the picker, to offer "use a
        // different account".
        var interactive = pca
            .AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false);

        // Hint sources are tried in order: cached account, hint file, legacy cache. The legacy
        // cache is read only when both earlier sources are null, and reading it deletes that file.
        // A hint file that trims to empty yields "" rather than null, so the chain stops there and
        // the picker is shown.
        var hintCandidate = account?.Username ?? ReadSignInHint() ?? await ReadLegacyCacheUsernameAsync();
        // Usernames whose local part is a bare GUID are treated like no hint at all and fall
        // through to the account picker.
        if (!string.IsNullOrEmpty(hintCandidate) && !IsOpaqueGuidUsername(hintCandidate))
        {
            // NoPrompt is paired only with a hint, so the browser can complete without asking
            // which account to use.
            interactive = interactive
                .WithLoginHint(hintCandidate)
                .WithPrompt(Prompt.NoPrompt);
        }
        else
        {
            interactive = interactive.WithPrompt(Prompt.SelectAccount);
        }

        AuthenticationResult result;
        try
        {
            result = await interactive.ExecuteAsync();
        }
        catch (MsalException ex) when (
            ex.Message.Contains("AADSTS50133", StringComparison.OrdinalIgnoreCase))
        {
            // Stale browser password session invalidated seconds ago — force a fresh
            // credential prompt instead of reusing the cached account.
            FileLog.Write("sign-in retry after stale password session");
            // This retry carries no login hint. If it throws, the exception propagates without an
            // OnAuthEvent, because sibling catch clauses do not cover code inside a catch block.
            result = await pca
                .AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false)
                .WithPrompt(Prompt.ForceLogin)
                .ExecuteAsync();
        }
        catch (MsalException ex)
        {
            // Only these two codes count as a user cancel; every other MSAL failure is reported as
            // sign_in_fail.
            var cancelled = ex.ErrorCode is "authentication_canceled" or "user_canceled";
            OnAuthEvent?.Invoke(cancelled ? "sign_in_cancelled" : "sign_in_fail", ex.ErrorCode ?? "");
            // A bare throw keeps the original stack trace for callers.
            throw;
        }

        CaptureDisplayName(result);
        // RememberSignInHint skips null, empty and GUID usernames.
        RememberSignInHint(result.Account?.Username);
        OnAuthEvent?.Invoke("sign_in_ok", "");
        return result.AccessToken;
    }

    private static string SignInHintPath => Path.Combine(Config.DataFolder, "signin_hint.txt");

    /// <summary>
    /// Reads the username from the legacy MSAL cache so the first sign-in after the
    /// switch keeps its login_hint instead of falling back to the account picker.
    /// The legacy file is deleted once read.
    /// </summary>
    private static async Task<string?> ReadLegacyCacheUsernameAsync()
    {
        var path = Path.Combine(Config.DataFolder, LegacyCacheFile);
        if (!File.Exists(path))
            return null;

        string? username = null;
        try
        {
            var legacy = PublicClientApplicationBuilder
                .Create(LegacyClientId)
                .WithAuthority(LegacyAuthority, validateAuthority: true)
                .Build();
            var storage = new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder(
                    LegacyCacheFile, Config.DataFolder)
                .Build();
            var cacheHelper = await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(storage);
            cacheHelper.RegisterCache(legacy.UserTokenCache);

            username = (await legacy.GetAccountsAsync()).FirstOrDefault()?.Username;
            // Detach the legacy cache before deleting its file so the helper no longer writes to
            // it.
            cacheHelper.UnregisterCache(legacy.UserTokenCache);
        }
        catch (Exception)
        {
            // Legacy cache unreadable — treat as no hint, still delete the file.
        }

        // The file is deleted even when reading failed, so migration is attempted at most once.
        // Only IOException is swallowed here.
        try { File.Delete(path); }
        catch (IOException) { }

        // Persisting the hint means later sign-ins get it from the hint file, since the legacy
        // file is gone.
        if (username is not null)
            RememberSignInHint(username);
        return username;
    }

    /// <summary>
    /// True when this machine has never signed in to CalleVio — no MSAL account, no
    /// username hint file, no legacy cache — so the sign-in UI should collect an
    /// email to use as login_hint before opening the browser.
    /// </summary>
    public async Task<bool> NeedsEmailForFirstSignInAsync()
    {
        var accounts = await (await GetPcaAsync()).GetAccountsAsync();
        if (accounts.Any())
            return false;

        var hint = ReadSignInHint();
        // A hint that is a bare GUID counts as no hint.
        if (!string.IsNullOrEmpty(hint) && !IsOpaqueGuidUsername(hint))
            return false;

        // A remaining legacy file may still supply a hint, so no email is requested.
        return !File.Exists(Path.Combine(Config.DataFolder, LegacyCacheFile));
    }

    /// <summary>
    /// Persists an email as the login hint, used by the pre-sign-in prompt so the
    /// first browser open goes straight to that account instead of the picker.
    /// </summary>
    public static void SetSignInHint(string email) => RememberSignInHint(email);

    private static string? ReadSignInHint()
    {
        try
        {
            return File.Exists(SignInHintPath) ? File.ReadAllText(SignInHintPath).Trim() : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// True when the username's local part is a bare GUID, which is not a useful
    /// login_hint, so it is never persisted or sent as a hint.
    /// </summary>
    private static bool IsOpaqueGuidUsername(string username)
    {
        var at = username.IndexOf('@');
        var local = at < 0 ? username : username[..at];
        return local.Length == 36 && Guid.TryParseExact(local, "D", out _);
    }

    private static void RememberSignInHint(string? username)
    {
        if (string.IsNullOrEmpty(username) || IsOpaqueGuidUsername(username))
            return;
        try { File.WriteAllText(SignInHintPath, username); }
        catch (IOException) { }
    }

    public async Task SignOutAsync()
    {
        var pca = await GetPcaAsync();
        // Every cached account is removed, not only the first.
        foreach (var account in await pca.GetAccountsAsync())
            await pca.RemoveAsync(account);
        LastDisplayName = null;
        // With the hint file gone, the next interactive sign-in shows the picker unless another
        // hint source exists.
        try { File.Delete(SignInHintPath); }
        catch (IOException) { }
    }

    private void CaptureDisplayName(AuthenticationResult result)
    {
        var fullName = result.ClaimsPrincipal?.FindFirst("name")?.Value;
        LastDisplayName = fullName ?? result.Account?.Username;
    }
}
