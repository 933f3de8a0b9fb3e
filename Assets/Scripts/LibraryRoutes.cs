/*
 * Exposes the user content library over HTTP: uploads of media, effects and fonts, and downloads
 * of thumbnails and media files. The three upload routes follow the same sequence: license check,
 * body check, multipart parse, main-thread library initialization, save of the first uploaded
 * part, then a DTO reply. Media and effect DTOs get a thumbnail URL built by BuildThumbnailUrl
 * when the library knows a thumbnail path, and that URL's query names the kind and id that
 * DownloadLibraryThumbnail reads back. The download routes resolve paths through ContentLibrary,
 * check that the file exists on disk, and stream it with a content type derived from stored
 * metadata or the file extension.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using GarraDex.Logging;
using GarraDex.Api.Models;
using Newtonsoft.Json;

/// <summary>
/// Host API routes for the GarraDex HTTP interface.
/// Routes are thin wrappers around shared host operations.
/// </summary>
public class LibraryRoutes : WebApiController
{
    /// <summary>
    /// Initializes ContentLibrary with Unity's persistent data path through UnityThreadRunner, so
    /// the call runs on the Unity main thread. The constant true only gives RunAsync a result to
    /// return. Every route awaits this before touching ContentLibrary.Instance.
    /// </summary>
    private static async Task EnsureContentLibraryOnMainThread()
    {
        await UnityThreadRunner.RunAsync(() =>
        {
            ContentLibrary.Initialize(UnityEngine.Application.persistentDataPath);
            return true;
        });
    }

    [Route(HttpVerbs.Post, "/v1/library/media/upload")]
    public async Task UploadMedia()
    {
        // The license check sits outside the try block. When LicenseGuard reports the route as not
        // allowed, the method returns at once without writing a reply of its own.
        if (!await LicenseGuard.EnsureRouteAllowed(HttpContext, "POST", "/v1/library/media/upload"))
        {
            return;
        }

        LogManager.Log(LogLevel.Info, "HTTP library.media.upload");

        try
        {
            if (!HttpContext.Request.HasEntityBody)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file uploaded."));
                return;
            }

            // A parse failure passes the helper's own error message to the client with 400.
            if (!MultipartFormHelper.TryParse(HttpContext, out var uploads, out var error))
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error(error));
                return;
            }

            // A form that parsed but held no parts is treated the same as a missing file.
            if (uploads == null || uploads.Count == 0)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file data found."));
                return;
            }

            await EnsureContentLibraryOnMainThread();

            // Only the first uploaded part is saved, and any further parts are ignored.
            var upload = uploads[0];
            LogManager.Log(LogLevel.Debug,
                $"library.media.upload filename={upload.fileName} size={upload.data?.Length ?? 0} contentType={upload.contentType}");

            // Save the file to user content
            var item = ContentLibrary.Instance.SaveUserMedia(
                upload.data,
                upload.fileName,
                upload.contentType);

                // A thumbnail URL is set only when the library reports a non-blank thumbnail path
                // for the new item. Its kind is "media", one of the two kinds
                // DownloadLibraryThumbnail accepts.
                var dto = new LibraryMediaItemDto
                {
                    id = item.id,
                    name = item.name,
                    source = item.source,
                    thumbnailUrl = !string.IsNullOrWhiteSpace(ContentLibrary.Instance.GetMediaThumbnailPath(item.id))
                        ? BuildThumbnailUrl("media", item.id)
                        : null,
                    mediaType = item.mediaType,
                    mime = item.mime,
                    sizeBytes = item.sizeBytes
                };

            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Success("Media uploaded.", dto));
        }
        catch (Exception ex)
        {
            // Any exception after the license check, from parsing, initialization or saving,
            // becomes a 500 carrying only the exception message.
            LogManager.Log(LogLevel.Error, $"library.media.upload failed: {ex.Message}");
            HttpContext.Response.StatusCode = 500;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(ex.Message));
        }
    }

    [Route(HttpVerbs.Post, "/v1/library/effects/upload")]
    public async Task UploadEffect()
    {
        // Follows the same steps as UploadMedia, with a target platform added and the file saved
        // as an effect.
        if (!await LicenseGuard.EnsureRouteAllowed(HttpContext, "POST", "/v1/library/effects/upload"))
        {
            return;
        }

        LogManager.Log(LogLevel.Info, "HTTP library.effects.upload");

        try
        {
            if (!HttpContext.Request.HasEntityBody)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file uploaded."));
                return;
            }

            if (!MultipartFormHelper.TryParse(HttpContext, out var uploads, out var error))
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error(error));
                return;
            }

            if (uploads == null || uploads.Count == 0)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file data found."));
                return;
            }

            // Determine platform from query param or default
            string platform = HttpContext.Request.QueryString["platform"] ?? DetectPlatform();
            await EnsureContentLibraryOnMainThread();

            var upload = uploads[0];
            LogManager.Log(LogLevel.Debug,
                $"library.effects.upload filename={upload.fileName} size={upload.data?.Length ?? 0} contentType={upload.contentType} platform={platform}");

            // Save the file to user content
            var item = ContentLibrary.Instance.SaveUserEffect(
                upload.data,
                upload.fileName,
                platform);

                // The thumbnail URL uses kind "effect", and again only when a thumbnail path
                // exists.
                var dto = new LibraryEffectItemDto
                {
                    id = item.id,
                    name = item.name,
                    source = item.source,
                    thumbnailUrl = !string.IsNullOrWhiteSpace(ContentLibrary.Instance.GetEffectThumbnailPath(item.id))
                        ? BuildThumbnailUrl("effect", item.id)
                        : null,
                    kind = item.kind,
                    category = item.category
                };

            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Success("Effect uploaded.", dto));
        }
        catch (Exception ex)
        {
            LogManager.Log(LogLevel.Error, $"library.effects.upload failed: {ex.Message}");
            HttpContext.Response.StatusCode = 500;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(ex.Message));
        }
    }

    [Route(HttpVerbs.Post, "/v1/library/fonts/upload")]
    public async Task UploadFont()
    {
        // Follows the same steps as UploadEffect, including the platform fallback, but saves the
        // file as a font.
        if (!await LicenseGuard.EnsureRouteAllowed(HttpContext, "POST", "/v1/library/fonts/upload"))
        {
            return;
        }

        LogManager.Log(LogLevel.Info, "HTTP library.fonts.upload");

        try
        {
            if (!HttpContext.Request.HasEntityBody)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file uploaded."));
                return;
            }

            if (!MultipartFormHelper.TryParse(HttpContext, out var uploads, out var error))
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error(error));
                return;
            }

            if (uploads == null || uploads.Count == 0)
            {
                HttpContext.Response.StatusCode = 400;
                await JsonResponseHelper.SendAsync(
                    HttpContext,
                    ApiResponseFactory.Error("No file data found."));
                return;
            }

            string platform = HttpContext.Request.QueryString["platform"] ?? DetectPlatform();
            await EnsureContentLibraryOnMainThread();

            var upload = uploads[0];
            LogManager.Log(LogLevel.Debug,
                $"library.fonts.upload filename={upload.fileName} size={upload.data?.Length ?? 0} contentType={upload.contentType} platform={platform}");

            var item = ContentLibrary.Instance.SaveUserFont(
                upload.data,
                upload.fileName,
                platform);

            // Fonts always get a null thumbnailUrl, and DownloadLibraryThumbnail has no font kind
            // to serve one.
            var dto = new LibraryFontItemDto
            {
                id = item.id,
                name = item.name,
                source = item.source,
                thumbnailUrl = null,
                kind = item.kind
            };

            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Success("Font uploaded.", dto));
        }
        catch (Exception ex)
        {
            LogManager.Log(LogLevel.Error, $"library.fonts.upload failed: {ex.Message}");
            HttpContext.Response.StatusCode = 500;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(ex.Message));
        }
    }

    #region Helpers

    /// <summary>
    /// Returns the fixed value "macos", which is the fallback platform for effect and font uploads.
    /// </summary>
    internal static string DetectPlatform()
    {
        return "macos";
    }

    /// <summary>
    /// Builds the thumbnail URL handed to clients, escaping both values. For example, ("media", "a
    /// b") gives "/api/v1/library/thumbnail?kind=media&amp;id=a%20b".
    /// </summary>
    internal static string BuildThumbnailUrl(string kind, string id)
    {
        return "/api/v1/library/thumbnail?kind=" + Uri.EscapeDataString(kind) + "&id=" + Uri.EscapeDataString(id);
    }

    /// <summary>
    /// Accepts kind "media" or "effect" (case ignored). A missing kind or id gives 400, any other
    /// kind gives 400, and a blank path or a file absent from disk gives 404.
    /// </summary>
    [Route(HttpVerbs.Get, "/v1/library/thumbnail")]
    public async Task DownloadLibraryThumbnail()
    {
        string kind = HttpContext.Request.QueryString["kind"];
        string id = HttpContext.Request.QueryString["id"];

        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(id))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(HttpContext, ApiResponseFactory.Error("Missing kind or id."));
            return;
        }

        await EnsureContentLibraryOnMainThread();

        string filePath;
        if (string.Equals(kind, "media", StringComparison.OrdinalIgnoreCase))
        {
            filePath = ContentLibrary.Instance.GetMediaThumbnailPath(id);
        }
        else if (string.Equals(kind, "effect", StringComparison.OrdinalIgnoreCase))
        {
            filePath = ContentLibrary.Instance.GetEffectThumbnailPath(id);
        }
        else
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(HttpContext, ApiResponseFactory.Error("Unsupported thumbnail kind."));
            return;
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            HttpContext.Response.StatusCode = 404;
            await JsonResponseHelper.SendAsync(HttpContext, ApiResponseFactory.Error("Thumbnail not found."));
            return;
        }

        string ext = Path.GetExtension(filePath)?.ToLowerInvariant();
        // The type follows the extension: .jpg and .jpeg as JPEG, .gif as GIF, and anything else,
        // including no extension, as PNG.
        string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" :
                      ext == ".gif" ? "image/gif" :
                      "image/png";

        // Content type, status, disposition and CORS headers are all set before the file is
        // copied, since headers can no longer change once the body is being written.
        HttpContext.Response.ContentType = mime;
        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.Headers["Content-Disposition"] =
            "inline; filename=\"" + Path.GetFileName(filePath) + "\"";
        CorsHelper.Apply(HttpContext);

        using (var fs = File.OpenRead(filePath))
        {
            await fs.CopyToAsync(HttpContext.Response.OutputStream);
        }
    }

    /// <summary>
    /// Both the library entry and the file on disk must exist for the id, otherwise the reply is
    /// 404.
    /// </summary>
    [Route(HttpVerbs.Get, "/v1/library/media/file")]
    public async Task DownloadLibraryMediaFile()
    {
        string id = HttpContext.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(HttpContext, ApiResponseFactory.Error("Missing media id."));
            return;
        }

        await EnsureContentLibraryOnMainThread();

        var item = ContentLibrary.Instance.GetMedia(id);
        var filePath = ContentLibrary.Instance.GetMediaPath(id);

        if (item == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            HttpContext.Response.StatusCode = 404;
            await JsonResponseHelper.SendAsync(HttpContext, ApiResponseFactory.Error("Media file not found."));
            return;
        }

        // The MIME type stored with the item wins, and GuessMime is used only when it is blank.
        string mime = !string.IsNullOrWhiteSpace(item.mime) ? item.mime : GuessMime(filePath);
        HttpContext.Response.ContentType = mime;
        HttpContext.Response.StatusCode = 200;
        HttpContext.Response.Headers["Content-Disposition"] =
            "inline; filename=\"" + Path.GetFileName(filePath) + "\"";
        CorsHelper.Apply(HttpContext);

        using (var fs = File.OpenRead(filePath))
        {
            await fs.CopyToAsync(HttpContext.Response.OutputStream);
        }
    }

    /// <summary>
    /// Lowercases the extension before matching, so "clip.MOV" gives "video/quicktime". Unknown
    /// extensions and files without one give "application/octet-stream".
    /// </summary>
    private static string GuessMime(string path)
    {
        string ext = Path.GetExtension(path)?.ToLowerInvariant();
        return ext switch
        {
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            _ => "application/octet-stream"
        };
    }

    #endregion
}
