/*
 * Adds permissive CORS headers to a response: any origin, the GET, POST and OPTIONS methods, and
 * two request headers.
 */
using EmbedIO;

public static class CorsHelper
{
    public static void Apply(IHttpContext context)
    {
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-GarraDex-Client-Id";
    }
}
