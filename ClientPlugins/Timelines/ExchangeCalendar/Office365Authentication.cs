/*
 * Gets Microsoft Graph tokens through MSAL, interactively or silently, and hands each result and
 * the current serialized token cache to the shared Office365Credentials. The private cache field
 * links the steps: RefreshTokenSilentlyAsync loads it from the credentials, the before-access hook
 * deserializes it into MSAL's cache, and the after-access hook replaces it whenever MSAL reports a
 * change. When silent acquisition needs user interaction, it falls back to the interactive flow.
 * Other errors are logged and rethrown.
 */
using Microsoft.Identity.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials globalCredentials;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        this.globalCredentials = globalCredentials;
    }

    private const string CacheFilePath = @"MsalV3";
    private byte[]? cache;

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        const bool share = true;
        var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, share)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();
        // Only the after-access hook is set, so the stored bytes are not loaded into this new
        // application's cache, and cache gets the state serialized after sign-in.
        app.UserTokenCache.SetAfterAccess(OnAfterAccessAsync);

        var authenticationResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken).ConfigureAwait(false);
        // If MSAL reported no change, cache still holds the value it had before this call.
        globalCredentials.SetGlobalCredentials(authenticationResult, cache, "");
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        // This must happen before any MSAL call so the before-access hook has the stored bytes to
        // load.
        cache = globalCredentials.SerializedTokenCache;
        try
        {
            if (shouldAuthenticate)
                await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            else
            {
                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                // Registered before GetAccountsAsync so the lookup sees stored accounts. With no
                // cache, accounts is empty, FirstOrDefault gives null, and AcquireTokenSilent then
                // throws MsalUiRequiredException, which is caught below.
                app.UserTokenCache.SetBeforeAccess(OnBeforeAccessAsync);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
                app.UserTokenCache.SetAfterAccess(OnAfterAccessAsync);
                var authenticationResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync().ConfigureAwait(continueOnCapturedContext: false);
                globalCredentials.SetGlobalCredentials(authenticationResult, cache, "");
            }

        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            throw;
        }
    }

    private void OnBeforeAccessAsync(TokenCacheNotificationArgs args)
    {
        if (cache is { })
        {
            try
            {
                // The MSAL v3 format is tried first, clearing existing entries. On failure, ADAL
                // v3 is tried. If both fail, the errors are only logged.
                args.TokenCache.DeserializeMsalV3(cache, true);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                try
                {
                    args.TokenCache.DeserializeAdalV3(cache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    private void OnAfterAccessAsync(TokenCacheNotificationArgs args)
    {
        if (args.HasStateChanged)
        {
            // Only changes overwrite cache, so an access that leaves the cache unchanged keeps the
            // previous bytes.
            cache = args.TokenCache.SerializeMsalV3();
        }
    }
}
