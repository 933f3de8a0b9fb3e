using System;
using System.Net;
using GarraDex.Api.Runtime;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class DisplayTests
{
    // Left half red, right half blue.
    private static byte[] Picture(int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var pixels = new Color32[w * h];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i % w < w / 2 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 255, 255);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex.EncodeToPNG();
    }

    private static Texture2D Decode(byte[] bytes)
    {
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Assert.True(tex.LoadImage(bytes));
        return tex;
    }

    private static string Mode() => JObject.FromObject(Harness.Execute("display.getInfo").data).Value<string>("mode");

    [Fact]
    public void GetInfoReportsTheDisplayAndTheModeEachCommandSets()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        var info = Harness.Execute("display.getInfo");
        Assert.True(info.ok);
        var displays = (JArray)JObject.FromObject(info.data)["displays"];
        Assert.Single(displays);
        Assert.Equal(1920, displays[0].Value<int>("width"));
        Assert.Equal(1080, displays[0].Value<int>("height"));

        Assert.True(api.DisplayShowTestCard().ok);
        Assert.Equal("testCard", Mode());
        Assert.True(api.DisplayShowImageBytes(Picture(8, 8)).ok);
        Assert.Equal("image", Mode());
        Assert.True(api.DisplayClear().ok);
        Assert.Equal("clear", Mode());
        Assert.True(api.DisplayShowContent().ok);
        Assert.Equal("content", Mode());
    }

    [Fact]
    public void AddingContentSwitchesToTheContentCamera()
    {
        Harness.Start();
        var cleared = GarraDexApi.Instance.DisplayClear();
        Assert.True(cleared.ok, cleared.error);
        var mgr = UnityEngine.Object.FindFirstObjectByType<ContentSceneManager>();
        var tex = Decode(Picture(16, 16));
        mgr.AddMask("display_test_mask", tex);
        try
        {
            Assert.NotNull(mgr.AddContentImage("display_test_image", "display_test_mask", tex));
            Assert.Equal("content", Mode());
        }
        finally
        {
            mgr.RemoveMask("display_test_mask");
            Harness.Frames(1);
        }
    }

    [Fact]
    public void PreviewFrameIsTheShownPictureScaledDown()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        try
        {
            Assert.True(api.DisplayShowImageBytes(Picture(640, 480)).ok);
            var (status, body, contentType) = Harness.Get("api/v1/preview/frame?maxWidth=320&quality=50");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("image/jpeg", contentType);
            Assert.Equal(0xFF, body[0]);
            Assert.Equal(0xD8, body[1]);
            var frame = Decode(body);
            Assert.Equal(320, frame.width);
            Assert.Equal(240, frame.height);
            var pixels = frame.GetPixels32();
            var left = pixels[120 * 320 + 40];
            var right = pixels[120 * 320 + 280];
            Assert.True(left.r > 200 && left.b < 60);
            Assert.True(right.b > 200 && right.r < 60);

            // Defaults: 960 wide; a frame already narrower keeps its size.
            Assert.True(api.DisplayShowImageBytes(Picture(1280, 720)).ok);
            frame = Decode(Harness.Get("api/v1/preview/frame").body);
            Assert.Equal((960, 540), (frame.width, frame.height));
            Assert.True(api.DisplayShowTestCard().ok);
            frame = Decode(Harness.Get("api/v1/preview/frame").body);
            Assert.Equal((64, 36), (frame.width, frame.height));

            // Content mode captures the content camera at the display's size.
            Assert.True(api.DisplayShowContent().ok);
            frame = Decode(Harness.Get("api/v1/preview/frame?maxWidth=480").body);
            Assert.Equal((480, 270), (frame.width, frame.height));
        }
        finally
        {
            api.DisplayShowContent();
        }
    }

    [Fact]
    public void DisplayErrorPaths()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        try
        {
            // Through the dispatcher the mutating display commands stop at the licence check.
            var denied = Harness.Execute("display.showImage", new { bytes = Convert.ToBase64String(Picture(8, 8)) });
            Assert.Equal("LICENSE_REQUIRED", denied.errorCode);

            Assert.True(api.DisplayShowImageBytes(Picture(8, 8)).ok);
            Assert.Equal("Missing image bytes.", api.DisplayShowImageBytes(null).error);
            Assert.Equal("Image bytes could not be decoded.", api.DisplayShowImageBytes(new byte[] { 1, 2, 3, 4 }).error);
            Assert.Equal("image", Mode());

            Assert.True(api.DisplayClear().ok);
            var (status, body, contentType) = Harness.Get("api/v1/preview/frame");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("application/json", contentType);
            var error = JObject.Parse(System.Text.Encoding.UTF8.GetString(body));
            Assert.False(error.Value<bool>("ok"));
            Assert.Equal("No preview frame in display mode 'clear'.", error.Value<string>("message"));
        }
        finally
        {
            api.DisplayShowContent();
        }
    }
}
