using System.Threading.Tasks;
using EmbedIO;
using GarraDex.Logging;

/// <summary>
/// Refuses a route with 403 and the licence-denied error while the runtime is unlicensed.
/// </summary>
public static class LicenseGuard
{
    public static async Task<bool> EnsureRouteAllowed(IHttpContext context, string method, string path)
    {
        if (PlayerLicenseManager.GetStatus().licensed)
        {
            return true;
        }

        var denied = PlayerLicenseManager.BuildLicenseDeniedResult();
        LogManager.Log(LogLevel.Warn, $"HTTP {method} {path} denied by license policy code={denied.errorCode}");
        context.Response.StatusCode = 403;
        await JsonResponseHelper.SendAsync(context, ApiResponseFactory.Error(denied.error, new { errorCode = denied.errorCode }));
        return false;
    }
}
