/*
 * Serves one preview frame as raw image bytes, captured on the Unity thread by PreviewCaptureFrame
 * with the width limit and quality taken from the query string.
 */
using System;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using GarraDex.Api.Models;

public class PreviewRoutes : WebApiController
{
    [Route(HttpVerbs.Get, "/v1/preview/frame")]
    public async Task GetFrame()
    {
        // The defaults 960 and 65 apply when a parameter is missing or not an integer. Any parsed
        // integer is passed on unchanged.
        int maxWidth = 960;
        int quality = 65;

        if (int.TryParse(HttpContext.Request.QueryString["maxWidth"], out var parsedWidth))
        {
            maxWidth = parsedWidth;
        }

        if (int.TryParse(HttpContext.Request.QueryString["quality"], out var parsedQuality))
        {
            quality = parsedQuality;
        }

        var result = await UnityThreadRunner.RunAsync(() =>
            GarraDexApi.Instance.PreviewCaptureFrame(maxWidth, quality)
        );

        // When there are no bytes, the reply is 404 with the capture's error text or a generic
        // message.
        if (result.bytes == null || result.bytes.Length == 0)
        {
            HttpContext.Response.StatusCode = 404;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(result.error ?? "Preview frame unavailable.")
            );
            return;
        }

        HttpContext.Response.ContentType = string.IsNullOrWhiteSpace(result.mime) ? "image/jpeg" : result.mime;
        HttpContext.Response.StatusCode = 200;
        // The no-cache headers make each request fetch a fresh frame rather than a stored copy.
        HttpContext.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate";
        HttpContext.Response.Headers["Pragma"] = "no-cache";
        CorsHelper.Apply(HttpContext);

        await HttpContext.Response.OutputStream.WriteAsync(result.bytes, 0, result.bytes.Length);
    }
}
