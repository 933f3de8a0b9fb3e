/*
 * Tests the asset store and content library end to end: uploading through a payload handler,
 * listing through commands, serving files over HTTP, parsing multipart bodies, deleting user items
 * and reloading the saved indexes in a second player process. TestData holds the shared helpers:
 * textures and PNGs, unwrapping a CommandResult, calling a dispatcher handler by reflection, and
 * building and parsing multipart bodies. Mutating commands sent through Harness.Execute or the
 * HTTP upload route are refused with LICENSE_REQUIRED or 403. The tests therefore reach the
 * mutating code through Handle, ContentLibrary or GarraDexApi instead, and the library tests
 * delete the user items they save.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using EmbedIO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>Helpers shared by the asset/library and scan tests.</summary>
internal static class TestData
{
    /// <summary>
    /// Every pixel gets the same colour before the texture is encoded as PNG bytes.
    /// </summary>
    public static byte[] Png(int w, int h, Color32 color) => Image(w, h, (x, y) => color).EncodeToPNG();

    /// <summary>
    /// The pixel callback is called once per pixel and its result is stored row by row at y * w +
    /// x, so for w = 4 the pixel (1, 2) lands at index 9; Unity's SetPixels32 reads rows bottom to
    /// top, so y = 0 is the bottom row.
    /// </summary>
    public static Texture2D Image(int w, int h, Func<int, int, Color32> pixel)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                pixels[y * w + x] = pixel(x, y);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// The assertion carries result.error as its message, so a failed command shows its error text;
    /// the data object becomes a JToken so tests can read fields by name whatever DTO type it is,
    /// and null data stays null.
    /// </summary>
    public static JToken Data(CommandResult result)
    {
        Assert.True(result.ok, result.error);
        return result.data == null ? null : JToken.FromObject(result.data);
    }

    /// <summary>Runs one of the dispatcher's payload handlers, i.e. the code behind the licence check.</summary>
    public static CommandResult Handle(string handler, object data)
    {
        // The harness and the API are brought up first because the handler is passed
        // GarraDexApi.Instance as its first argument.
        Harness.Start();
        GarraDexApi.Instance.EnsureInitialized();
        // The handler is looked up by name among non-public static methods; a misspelt name yields
        // null and the Invoke below then throws.
        var method = typeof(GarraDexCommandDispatcher).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static);
        // The anonymous payload object is turned into a JObject, so its property names become the
        // JSON field names the handler reads.
        return (CommandResult)method.Invoke(null, new object[] { GarraDexApi.Instance, data == null ? null : JObject.FromObject(data) });
    }

    /// <summary>
    /// Each part is written as a boundary line, a Content-Disposition header with an optional name
    /// and a filename, a Content-Type header, a blank line, the raw bytes and a CRLF; the body ends
    /// with the boundary followed by two dashes.
    /// </summary>
    public static (string contentType, byte[] body) Multipart(params (string field, string file, string type, byte[] data)[] parts)
    {
        const string boundary = "----garradex-test-boundary";
        var ms = new MemoryStream();
        void Write(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
        foreach (var part in parts)
        {
            // A null field leaves out the name parameter entirely, which MultipartBodiesParse uses
            // to check that fieldName comes back null.
            Write($"--{boundary}\r\nContent-Disposition: form-data" + (part.field != null ? $"; name=\"{part.field}\"" : "") + $"; filename=\"{part.file}\"\r\nContent-Type: {part.type}\r\n\r\n");
            // The payload bytes go in unescaped, so the parser must find part ends by the boundary
            // alone and not by any bytes inside the data.
            ms.Write(part.data, 0, part.data.Length);
            Write("\r\n");
        }
        Write($"--{boundary}--\r\n");
        // The boundary travels only in the content type; MultipartBodiesParse drops it from the
        // header to get the "Missing multipart boundary." error.
        return ($"multipart/form-data; boundary={boundary}", ms.ToArray());
    }

    /// <summary>
    /// Parsing goes through FakeContext, so MultipartFormHelper is exercised without a running
    /// server.
    /// </summary>
    public static bool Parse(string contentType, byte[] body, out List<MultipartFormHelper.MultipartFile> files, out string error)
        => MultipartFormHelper.TryParse(new FakeContext(contentType, body), out files, out error);

    public static HttpStatusCode PostMultipart(string path, string contentType, byte[] body)
    {
        using var http = Harness.Http();
        var content = new ByteArrayContent(body);
        // TryAddWithoutValidation sets the content type exactly as built, boundary included.
        content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        return Harness.Pump(http.PostAsync(path, content)).StatusCode;
    }

    /// <summary>A request as the HTTP server hands it to a route, enough for MultipartFormHelper.</summary>
    private sealed class FakeContext : IHttpContext, IHttpRequest
    {
        private readonly string _contentType;
        private readonly byte[] _body;
        public FakeContext(string contentType, byte[] body) { _contentType = contentType; _body = body; }
        public string Id => "test";
        public IHttpRequest Request => this;
        public IHttpResponse Response => null;
        public string RequestedPath => "/";
        public IPEndPoint RemoteEndPoint => null;
        public CancellationToken CancellationToken => CancellationToken.None;
        public string HttpMethod => "POST";
        public Uri Url => new Uri("http://127.0.0.1/");
        public string RawUrl => "/";
        public NameValueCollection QueryString => new NameValueCollection();
        /// <summary>
        /// Headers is always empty, so the content type reaches the parser only through
        /// ContentType.
        /// </summary>
        public NameValueCollection Headers => new NameValueCollection();
        /// <summary>
        /// An empty body reports no entity body, which is the case MultipartBodiesParse expects to
        /// fail with "Request body is empty.".
        /// </summary>
        public bool HasEntityBody => _body.Length > 0;
        /// <summary>
        /// A new stream is made on each access, so every read of InputStream starts at the first
        /// byte.
        /// </summary>
        public Stream InputStream => new MemoryStream(_body);
        public string ContentType => _contentType;
        public long ContentLength64 => _body.Length;
        public Encoding ContentEncoding => Encoding.UTF8;
        public bool IsWebSocketRequest => false;
    }
}

public class AssetsLibraryTests
{
    /// <summary>
    /// Every access starts the harness and makes sure the API is initialised before handing out the
    /// singleton.
    /// </summary>
    private static GarraDexApi Api
    {
        get { Harness.Start(); GarraDexApi.Instance.EnsureInitialized(); return GarraDexApi.Instance; }
    }

    [Fact]
    public void AssetUploadIsListedServedAndReturned()
    {
        // The command path refuses the upload, so the real upload below goes straight to the
        // handler through TestData.Handle.
        var denied = Harness.Execute("asset.upload", new { bytes = "AAEC", filename = "a.bin" });
        Assert.Equal("LICENSE_REQUIRED", denied.errorCode);

        // A GUID in the content gives different bytes, and so a different hash, on every run.
        var bytes = Encoding.UTF8.GetBytes("hello asset " + Guid.NewGuid());
        var uploaded = TestData.Data(TestData.Handle("HandleAssetUpload", new { bytes = Convert.ToBase64String(bytes), filename = "note.txt", mime = "text/plain" }));
        string id = uploaded.Value<string>("id");
        Assert.Equal("note.txt", uploaded.Value<string>("name"));
        Assert.Equal("text/plain", uploaded.Value<string>("mime"));
        Assert.Equal(bytes.Length, uploaded.Value<long>("sizeBytes"));
        // The reported hash is the lowercase hex SHA-256 of the uploaded bytes.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(), uploaded.Value<string>("hash"));

        var list = TestData.Data(Harness.Execute("asset.list"));
        Assert.Contains(list, a => a.Value<string>("id") == id);

        // asset.getFile returns the stored bytes as base64 in bytesBase64.
        var file = TestData.Data(Harness.Execute("asset.getFile", new { id }));
        Assert.Equal(bytes, Convert.FromBase64String(file.Value<string>("bytesBase64")));

        // The HTTP route serves the raw bytes with the mime type given at upload as its content
        // type.
        var served = Harness.Get($"api/v1/asset/{id}/file");
        Assert.Equal(HttpStatusCode.OK, served.status);
        Assert.Equal("text/plain", served.contentType);
        Assert.Equal(bytes, served.body);
    }

    [Fact]
    public void AssetErrorsAreReported()
    {
        // A missing bytes field and a payload that is not valid base64 produce different error
        // messages.
        Assert.Equal("Missing bytes (base64).", TestData.Handle("HandleAssetUpload", new { filename = "x.bin" }).error);
        Assert.Equal("Invalid base64 payload.", TestData.Handle("HandleAssetUpload", new { bytes = "not base64!" }).error);
        // The same lookup fails three ways: no id, an unknown id through the command, and an
        // unknown id over HTTP as 404.
        Assert.Equal("Missing asset id.", Harness.Execute("asset.getFile").error);
        Assert.Equal("Asset 'nope' not found.", Harness.Execute("asset.getFile", new { id = "nope" }).error);
        Assert.Equal(HttpStatusCode.NotFound, Harness.Get("api/v1/asset/nope/file").status);
    }

    [Fact]
    public void MultipartBodiesParse()
    {
        var png = TestData.Png(2, 2, new Color32(1, 2, 3, 255));
        var one = TestData.Multipart(("file", "a.png", "image/png", png));
        Assert.True(TestData.Parse(one.contentType, one.body, out var files, out _));
        var single = Assert.Single(files);
        Assert.Equal("file", single.fieldName);
        Assert.Equal("a.png", single.fileName);
        Assert.Equal("image/png", single.contentType);
        Assert.Equal(png, single.data);

        // The second part has no name parameter, so its fieldName must be null while its bytes
        // still arrive intact.
        var two = TestData.Multipart(("scan", "s.png", "image/png", png), (null, "d.bin", "application/octet-stream", new byte[] { 13, 10, 45, 45 }));
        Assert.True(TestData.Parse(two.contentType, two.body, out files, out _));
        Assert.Equal(2, files.Count);
        Assert.Null(files[1].fieldName);
        Assert.Equal(new byte[] { 13, 10, 45, 45 }, files[1].data);

        // Three failures are checked in turn: a non-multipart content type, a multipart type
        // without a boundary, and an empty body.
        Assert.False(TestData.Parse("application/json", Encoding.UTF8.GetBytes("{}"), out _, out var error));
        Assert.Equal("Request is not multipart/form-data.", error);
        Assert.False(TestData.Parse("multipart/form-data", one.body, out _, out error));
        Assert.Equal("Missing multipart boundary.", error);
        Assert.False(TestData.Parse(one.contentType, Array.Empty<byte>(), out _, out error));
        Assert.Equal("Request body is empty.", error);
    }

    [Fact]
    public void SavedLibraryItemsAreListedAndServed()
    {
        var upload = TestData.Multipart(("file", "a.png", "image/png", TestData.Png(4, 4, new Color32(9, 9, 9, 255))));
        // The HTTP upload route is refused with 403, so the items below are saved through
        // ContentLibrary directly.
        Assert.Equal(HttpStatusCode.Forbidden, TestData.PostMultipart("api/v1/library/media/upload", upload.contentType, upload.body));

        Api.EnsureInitialized();
        var library = ContentLibrary.Instance;
        // The 600x300 image is wider than it is tall; its thumbnail is expected at 256x128, the
        // longer side brought to 256 and the 2:1 ratio kept.
        var png = TestData.Png(600, 300, new Color32(200, 10, 10, 255));
        var jpeg = TestData.Image(8, 8, (x, y) => new Color32(10, 200, 10, 255)).EncodeToJPG();
        var pngItem = library.SaveUserMedia(png, "red.png", "image/png");
        // The JPEG is saved with a generic mime type, yet the listing reports image/jpeg.
        var jpegItem = library.SaveUserMedia(jpeg, "green.jpg", "application/octet-stream");
        var videoItem = library.SaveUserMedia(new byte[] { 0, 0, 0, 24, 102, 116, 121, 112 }, "clip.mp4", "video/mp4");
        string effectName = "glow" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // Both saves use the same file name for different platforms; the id returned by the second
        // save resolves both platform files.
        library.SaveUserEffect(new byte[] { 1 }, effectName + ".bundle", "macos");
        var effect = library.SaveUserEffect(new byte[] { 2, 2 }, effectName + ".bundle", "windows");
        var font = library.SaveUserFont(new byte[] { 0, 1, 0, 0 }, "Sans" + effectName + ".ttf", "macos");

        var media = TestData.Data(Harness.Execute("library.media.list"));
        // The listing also holds a preloaded placeholder, which LibraryDeleteRemovesOnlyUserItems
        // shows cannot be deleted.
        var placeholder = media.Single(m => m.Value<string>("id") == "preloaded-placeholder");
        Assert.Equal("preloaded", placeholder.Value<string>("source"));
        var red = media.Single(m => m.Value<string>("id") == pngItem.id);
        Assert.Equal(("user", "image", "image/png", (long)png.Length), (red.Value<string>("source"), red.Value<string>("mediaType"), red.Value<string>("mime"), red.Value<long>("sizeBytes")));
        Assert.Equal("image/jpeg", media.Single(m => m.Value<string>("id") == jpegItem.id).Value<string>("mime"));
        var video = media.Single(m => m.Value<string>("id") == videoItem.id);
        Assert.Equal("video", video.Value<string>("mediaType"));
        // Video items carry no thumbnail URL, unlike images.
        Assert.Null(video.Value<string>("thumbnailUrl"));

        // The thumbnail URL is rooted, so its leading slash is trimmed to match the relative paths
        // passed to Harness.Get elsewhere.
        var thumb = Harness.Get(red.Value<string>("thumbnailUrl").TrimStart('/'));
        Assert.Equal(HttpStatusCode.OK, thumb.status);
        // LoadImage replaces the 2x2 size with the decoded image size, so width and height reflect
        // the served thumbnail.
        var thumbTex = new Texture2D(2, 2);
        Assert.True(thumbTex.LoadImage(thumb.body));
        Assert.Equal((256, 128), (thumbTex.width, thumbTex.height));
        var file = Harness.Get("api/v1/library/media/file?id=" + jpegItem.id);
        Assert.Equal((HttpStatusCode.OK, "image/jpeg"), (file.status, file.contentType));
        Assert.Equal(jpeg, file.body);

        var effects = TestData.Data(Harness.Execute("library.effects.list"));
        var listedEffect = effects.Single(e => e.Value<string>("id") == effect.id);
        Assert.Equal(("user", "assetBundle", "custom"), (listedEffect.Value<string>("source"), listedEffect.Value<string>("kind"), listedEffect.Value<string>("category")));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(library.GetEffectPath(effect.id, "macos")));
        Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(library.GetEffectPath(effect.id, "windows")));
        // A platform that was never saved for the effect yields a null path.
        Assert.Null(library.GetEffectPath(effect.id, "linux"));

        var fonts = TestData.Data(Harness.Execute("library.fonts.list"));
        // The font kind comes out as ttf for a file saved with the .ttf extension.
        Assert.Equal("ttf", fonts.Single(f => f.Value<string>("id") == font.id).Value<string>("kind"));

        // A refused upload leaves the listing as it was.
        Assert.Throws<ArgumentException>(() => library.SaveUserEffect(Array.Empty<byte>(), "refused" + effectName + ".bundle", "macos"));
        // A platform name of only whitespace is refused.
        Assert.Throws<ArgumentException>(() => library.SaveUserFont(new byte[] { 1 }, "refused" + effectName + ".ttf", " "));
        Assert.DoesNotContain(TestData.Data(Harness.Execute("library.effects.list")), e => e.Value<string>("id").Contains("refused"));
        Assert.DoesNotContain(TestData.Data(Harness.Execute("library.fonts.list")), f => f.Value<string>("id").Contains("refused"));

        // The thumbnail route answers 400 when the id is missing or the kind is font, and 404 for
        // an unknown media id; the media file route answers 400 without an id and 404 for an
        // unknown one.
        Assert.Equal(HttpStatusCode.BadRequest, Harness.Get("api/v1/library/thumbnail?kind=media").status);
        Assert.Equal(HttpStatusCode.BadRequest, Harness.Get("api/v1/library/thumbnail?kind=font&id=" + font.id).status);
        Assert.Equal(HttpStatusCode.NotFound, Harness.Get("api/v1/library/thumbnail?kind=media&id=nope").status);
        Assert.Equal(HttpStatusCode.BadRequest, Harness.Get("api/v1/library/media/file").status);
        Assert.Equal(HttpStatusCode.NotFound, Harness.Get("api/v1/library/media/file?id=nope").status);

        // Other tests (the demo scene) pick images from the user library.
        foreach (var item in new[] { pngItem, jpegItem, videoItem }) library.DeleteUserMedia(item.id);
        library.DeleteUserEffect(effect.id);
        library.DeleteUserFont(font.id);
    }

    [Fact]
    public void LibraryDeleteRemovesOnlyUserItems()
    {
        Api.EnsureInitialized();
        var library = ContentLibrary.Instance;
        var media = library.SaveUserMedia(TestData.Png(4, 4, new Color32(1, 1, 1, 255)), "gone.png", "image/png");
        // The file paths are read before deleting, so the test can check afterwards that the media
        // file, its thumbnail and the effect file are gone.
        string mediaPath = library.GetMediaPath(media.id), thumbPath = library.GetMediaThumbnailPath(media.id);
        var effect = library.SaveUserEffect(new byte[] { 3 }, "gone" + Guid.NewGuid().ToString("N") + ".bundle", "macos");
        string effectPath = library.GetEffectPath(effect.id, "macos");
        var font = library.SaveUserFont(new byte[] { 4 }, "Gone" + Guid.NewGuid().ToString("N") + ".otf", "macos");

        // Deleting through the command is refused, so the API methods are called directly.
        Assert.Equal("LICENSE_REQUIRED", Harness.Execute("library.media.delete", new { id = media.id }).errorCode);
        Assert.True(Api.LibraryMediaDelete(media.id).ok);
        Assert.True(Api.LibraryEffectsDelete(effect.id).ok);
        Assert.True(Api.LibraryFontsDelete(font.id).ok);
        Assert.False(File.Exists(mediaPath) || File.Exists(thumbPath) || File.Exists(effectPath));
        Assert.DoesNotContain(TestData.Data(Harness.Execute("library.media.list")), m => m.Value<string>("id") == media.id);
        Assert.DoesNotContain(TestData.Data(Harness.Execute("library.effects.list")), e => e.Value<string>("id") == effect.id);
        Assert.DoesNotContain(TestData.Data(Harness.Execute("library.fonts.list")), f => f.Value<string>("id") == font.id);

        // Preloaded media is refused with its own message, and its file stays on disk.
        Assert.Equal("Media 'preloaded-placeholder' is preloaded and can't be deleted.", Api.LibraryMediaDelete("preloaded-placeholder").error);
        Assert.True(File.Exists(library.GetMediaPath("preloaded-placeholder")));
        // A second delete of the same id reports it as not found.
        Assert.Equal($"Media '{media.id}' not found.", Api.LibraryMediaDelete(media.id).error);
        Assert.Equal("Effect 'nope' not found.", Api.LibraryEffectsDelete("nope").error);
        Assert.Equal("Missing font id.", Api.LibraryFontsDelete(null).error);
    }

    [Fact]
    public void IndexesSurviveAPlayerRestart()
    {
        // The asset and media saved here must still be listed by a fresh process that reads the
        // same data directory.
        var asset = TestData.Data(Api.AssetUpload(new byte[] { 5, 6, 7 }, "kept.bin", "application/octet-stream"));
        var media = ContentLibrary.Instance.SaveUserMedia(TestData.Png(2, 2, new Color32(3, 3, 3, 255)), "kept.png", "image/png");

        // The player runs as a separate process on a free port, with the shared data directory
        // passed in its environment.
        int port = Harness.FreePort();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "player.dll"))
        {
            WorkingDirectory = Harness.RepoRoot,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["GARRADEX_DATA_DIR"] = Harness.DataDir;
        start.Environment["GARRADEX_HTTP_PORT"] = port.ToString();
        using var player = Process.Start(start);
        // Redirected output and error are drained by empty handlers so the child process cannot
        // block on a full pipe.
        player.OutputDataReceived += (_, _) => { };
        player.ErrorDataReceived += (_, _) => { };
        player.BeginOutputReadLine();
        player.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            // Each command is a JSON POST to the command route, waited on synchronously through
            // Result.
            JObject Command(string command)
            {
                var body = new StringContent("{\"command\":\"" + command + "\"}", Encoding.UTF8, "application/json");
                return JObject.Parse(http.PostAsync("api/v1/command", body).Result.Content.ReadAsStringAsync().Result);
            }

            JObject assets = null;
            // The loop polls every 200 ms until asset.list answers; connection failures surface
            // from Result as AggregateException and are swallowed only before the 30 second
            // deadline, after which the exception fails the test.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); assets == null; Thread.Sleep(200))
            {
                try { assets = Command("asset.list"); }
                catch (AggregateException) when (DateTime.UtcNow < deadline) { }
            }

            // Both items saved before the player started are listed by it, so the asset and media
            // indexes were reloaded from disk.
            Assert.Contains(assets["data"], a => a.Value<string>("id") == asset.Value<string>("id"));
            Assert.Contains(Command("library.media.list")["data"], m => m.Value<string>("id") == media.id);
        }
        finally
        {
            // The child process is stopped and the saved media deleted even when an assertion
            // above fails.
            player.Kill();
            player.WaitForExit();
            ContentLibrary.Instance.DeleteUserMedia(media.id);
        }
    }
}
