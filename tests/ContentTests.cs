/*
 * Exercises content items placed under masks in the scene: images, videos, text and effects
 * created through GarraDexApi. Each one is checked against both the Unity components
 * ContentSceneManager holds and the DTOs ContentGet returns. Helpers build the fixtures:
 * CreateMask saves a 64x48 raster with a white square as an asset and makes a mask from it, Image
 * and Video save user media and place it, and Effect saves a small effect bundle and attaches it.
 * Media saved through SaveMedia is recorded in _media and deleted in Dispose, which xUnit calls
 * after each test on its own class instance. Ids carry random suffixes, so every run creates fresh
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraDex.Api.Models;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

public class ContentTests : IDisposable
{
    // User media saved here is deleted again, so other tests see the library they expect.
    private readonly List<string> _media = new List<string>();
    /// <summary>
    /// Dispose deletes only the media recorded by SaveMedia in this test's instance.
    /// </summary>
    public void Dispose() => _media.ForEach(id => ContentLibrary.Instance.DeleteUserMedia(id));

    private LibraryMediaItem SaveMedia(byte[] bytes, string name, string mime)
    {
        var item = ContentLibrary.Instance.SaveUserMedia(bytes, name, mime);
        _media.Add(item.id);
        return item;
    }

    /// <summary>
    /// Unlike the API property in AssetsLibraryTests, this one does not call EnsureInitialized.
    /// </summary>
    private static GarraDexApi Api { get { Harness.Start(); return GarraDexApi.Instance; } }
    private static ContentSceneManager Scene => ProjectApplier.GetOrCreateSceneManager();
    /// <summary>
    /// The id is the prefix, a dash and the first 8 hex digits of a new GUID, such as
    /// mask-3f2a9c01.
    /// </summary>
    private static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

    private static string CreateMask(GarraDexApi api)
    {
        string id = NewId("mask");
        // The white square covers x 16 to 39 and y 12 to 35, a 24x24 block inside the 64x48
        // raster, with black everywhere else.
        var png = TestData.Image(64, 48, (x, y) => x >= 16 && x < 40 && y >= 12 && y < 36
            ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255)).EncodeToPNG();
        var info = AssetStore.Instance.SaveAsset(png, "mask.png", "image/png");
        // The mask refers to the raster only by the saved asset's id.
        Assert.True(api.MaskCreate(new MaskCreateRequest { id = id, rasterMask = new AssetRefDto { id = info.id } }).ok);
        return id;
    }

    private static T Component<T>(string id) where T : ContentBase
    {
        // The lookup must succeed and the content must be exactly of type T, not a subclass.
        Assert.True(Scene.TryGetContent(id, out ContentBase c));
        return Assert.IsType<T>(c);
    }

    private string Image(GarraDexApi api, string maskId, string sampling = null)
    {
        var item = SaveMedia(TestData.Png(4, 2, new Color32(200, 10, 10, 255)), "red.png", "image/png");
        string id = NewId("img");
        var r = api.ContentCreateMedia(new ContentCreateMediaRequest { id = id, maskId = maskId, sourceId = item.id, sampling = sampling });
        Assert.True(r.ok, r.error);
        return id;
    }

    private string Video(GarraDexApi api, string maskId)
    {
        var item = SaveMedia(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70 }, "clip.mp4", "video/mp4");
        string id = NewId("vid");
        Assert.True(api.ContentCreateMedia(new ContentCreateMediaRequest { id = id, maskId = maskId, sourceId = item.id }).ok);
        return id;
    }

    /// <summary>
    /// The effect is saved for the macos platform only.
    /// </summary>
    private static string SaveEffect(string name) => ContentLibrary.Instance.SaveUserEffect(new byte[] { 1, 2 }, name + ".bundle", "macos").id;

    private static string Effect(GarraDexApi api, string maskId, Dictionary<string, object> parameters = null)
    {
        string id = NewId("fx");
        var r = api.ContentCreateEffect(new ContentCreateEffectRequest { id = id, maskId = maskId, effectId = SaveEffect(NewId("glow")), parameters = parameters });
        Assert.True(r.ok, r.error);
        return id;
    }

    [Fact]
    public void CreateMedia_ImageTakesLibraryTextureAndVideoItsFileUrl()
    {
        var api = Api;
        string mask = CreateMask(api);
        // The sampling value "nearest" is expected to give point filtering on the texture.
        string img = Image(api, mask, "nearest");
        var image = Component<ContentImage>(img);
        Assert.Equal(4, image.image.width);
        Assert.Equal(FilterMode.Point, image.image.filterMode);
        // The texture on the image component is the same object the material uses as _BaseMap.
        Assert.Same(image.image, image.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseMap"));
        var dto = Assert.IsType<MediaItemDto>(api.ContentGet(img).data);
        Assert.Equal("media", dto.kind);
        Assert.Equal("image", dto.mediaType);

        string vid = Video(api, mask);
        var player = Component<ContentVideo>(vid).GetComponent<VideoPlayer>();
        Assert.StartsWith("file://", player.url);
        Assert.EndsWith(".mp4", player.url);
        // The video, created after the image, comes first in the mask's content list.
        Assert.Equal(new[] { vid, img }, ((List<ContentItemDto>)api.ContentList(mask).data).Select(c => c.id));
    }

    [Fact]
    public void MediaCommands_DriveTheVideoPlayerAndSwapSources()
    {
        var api = Api;
        string mask = CreateMask(api);
        string vid = Video(api, mask);
        var player = Component<ContentVideo>(vid).GetComponent<VideoPlayer>();

        // Each call is checked on the VideoPlayer itself; time is compared to three decimal
        // places.
        Assert.True(api.MediaPause(vid).ok);
        Assert.False(player.isPlaying);
        Assert.True(api.MediaPlay(vid).ok);
        Assert.True(player.isPlaying);
        Assert.True(api.MediaSetSpeed(vid, 1.5f).ok);
        Assert.True(api.MediaSetTime(vid, 3f).ok);
        Assert.True(api.MediaSetLoop(vid, false).ok);
        Assert.Equal(1.5f, player.playbackSpeed);
        Assert.Equal(3.0, player.time, 3);
        Assert.False(player.isLooping);
        // The DTO reports the same playing, speed and loop state as the player.
        var dto = (MediaItemDto)api.ContentGet(vid).data;
        Assert.True(dto.playing);
        Assert.Equal(1.5f, dto.speed);
        Assert.False(dto.loop);

        var other = SaveMedia(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70 }, "other.mp4", "video/mp4");
        Assert.True(api.MediaSetSource(new MediaSetSourceRequest { id = vid, sourceId = other.id }).ok);
        // Swapping the source points the player URL at the new item, whose id appears in it.
        Assert.Contains(other.id, player.url);

        string img = Image(api, mask);
        var image = Component<ContentImage>(img);
        var blue = SaveMedia(TestData.Png(8, 8, new Color32(0, 0, 255, 255)), "blue.png", "image/png");
        Assert.True(api.MediaSetSource(new MediaSetSourceRequest { id = img, sourceId = blue.id }).ok);
        // The image swap reloads the texture, so the width becomes 8.
        Assert.Equal(8, image.image.width);
        Assert.True(api.MediaSetSampling(new MediaSetSamplingRequest { id = img, sampling = "nearest" }).ok);
        Assert.Equal(FilterMode.Point, image.image.filterMode);

        // Video-only commands fail on an image item, including setting a video as its source.
        Assert.Equal($"Content '{img}' is not video content.", api.MediaPlay(img).error);
        Assert.False(api.MediaSetLoop(img, true).ok);
        Assert.False(api.MediaSetSource(new MediaSetSourceRequest { id = img, sourceId = other.id }).ok);
    }

    [Fact]
    public void TextCommands_CreateSetTextAndChangeOnlySentStyleFields()
    {
        var api = Api;
        string mask = CreateMask(api);
        string id = NewId("txt");
        // The fill hex string becomes the colour (0, 1, 0, 1) and "left" becomes
        // TextAlignmentOptions.Left.
        var r = api.ContentCreateText(new ContentCreateTextRequest { id = id, maskId = mask, text = "Hi", fontSizePx = 40, fill = "#00FF00", alignText = "left" });
        Assert.True(r.ok, r.error);
        var text = Component<ContentText>(id);
        Assert.Equal("Hi", text.state.text);
        Assert.Equal(40, text.state.fontSize);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), text.state.color);
        Assert.Equal(TextAlignmentOptions.Left, text.state.alignment);

        Assert.True(api.TextSetText(id, "Hello").ok);
        // Only fontSizePx is sent, so colour and alignment keep their earlier values.
        Assert.True(api.TextSetStyle(new TextStyleRequest { id = id, fontSizePx = 20 }).ok);
        Assert.True(api.TextRedraw(id).ok);
        Assert.Equal("Hello", text.state.text);
        Assert.Equal(20, text.state.fontSize);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), text.state.color);
        Assert.Equal(TextAlignmentOptions.Left, text.state.alignment);
        var dto = (TextItemDto)api.ContentGet(id).data;
        Assert.Equal(("Hello", 20f, "#00FF00", "left"), (dto.text, dto.fontSizePx, dto.fill, dto.alignText));
        // A fill that is not a colour is refused.
        Assert.False(api.TextSetStyle(new TextStyleRequest { id = id, fill = "notacolour" }).ok);
    }

    [Fact]
    public void EffectCommands_LoadBundleMaterialAndSetParams()
    {
        var api = Api;
        string mask = CreateMask(api);
        // Parameter values are converted for the material: the long 2 becomes 2f, true becomes 1f
        // and "#FF0000" becomes red.
        string id = Effect(api, mask, new Dictionary<string, object> { ["_Speed"] = 2L, ["_On"] = true, ["_Tint"] = "#FF0000" });
        var effect = Component<ContentEffect>(id);
        var mat = effect.GetComponent<MeshRenderer>().sharedMaterial;
        // The material name starts with the glow- prefix that NewId gave the saved effect.
        Assert.StartsWith("glow-", mat.name);
        Assert.Equal("custom", effect.effectCategory);
        Assert.Equal((2f, 1f, Color.red), (mat.GetFloat("_Speed"), mat.GetFloat("_On"), mat.GetColor("_Tint")));

        Assert.True(api.EffectSetParam(new EffectSetParamRequest { id = id, key = "_Speed", value = new JValue(0.5) }).ok);
        // The string "0.25" is parsed as a float parameter.
        Assert.True(api.EffectSetParams(new EffectSetParamsRequest { id = id, parameters = new Dictionary<string, object> { ["_Amount"] = "0.25" } }).ok);
        Assert.Equal((0.5f, 0.25f), (mat.GetFloat("_Speed"), mat.GetFloat("_Amount")));
        // Setting a parameter on the component changes the material but not the stored parameters,
        // which list only the four keys sent through the API.
        effect.SetParam("_Steps", new JValue(3));
        Assert.Equal(3f, mat.GetFloat("_Steps"));
        var stored = (Dictionary<string, object>)api.EffectGetParams(id).data;
        Assert.Equal(new[] { "_Amount", "_On", "_Speed", "_Tint" }, stored.Keys.OrderBy(k => k));
        Assert.Equal(0.5, stored["_Speed"]);
        var described = JObject.FromObject(api.EffectDescribeParams(id).data)["properties"];
        // Described colours are reported as eight-digit hex with alpha, so red reads #FF0000FF.
        Assert.Contains(described, p => (string)p["name"] == "_Tint" && (string)p["type"] == "color" && (string)p["value"] == "#FF0000FF");

        string next = SaveEffect(NewId("wave"));
        // Swapping the effect updates effectId, the material and the DTO's effect reference.
        Assert.True(api.EffectSet(new EffectSetRequest { id = id, effectId = next }).ok);
        Assert.Equal(next, effect.effectId);
        Assert.StartsWith("wave-", effect.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal(next, ((EffectItemDto)api.ContentGet(id).data).effectRef.id);
        // Setting another effect resets a category changed to scan back to custom.
        effect.SetEffectCategory("scan");
        effect.SetEffect(SaveEffect(NewId("ripple")), Scene.SceneData);
        Assert.Equal("custom", effect.effectCategory);
    }

    [Fact]
    public void CommonSetters_ChangeComponentAndState()
    {
        var api = Api;
        string mask = CreateMask(api);
        string id = Image(api, mask);
        var c = Component<ContentImage>(id);
        var mat = c.GetComponent<MeshRenderer>().sharedMaterial;

        Assert.True(api.ContentSetVisible(id, false).ok);
        Assert.True(api.ContentSetOpacity(id, 0.4f).ok);
        Assert.True(api.ContentSetBlendMode(id, "Multiply").ok);
        Assert.True(api.ContentSetHsl(id, new HslDto { hueDeg = 90 }).ok);
        // The second HSL call sends only sat, and the hue of 90 set before is kept.
        Assert.True(api.ContentSetHsl(id, new HslDto { sat = 0.5f }).ok);
        // The mask's box is the whole 64x48 raster (the distance field reaches past the square).
        Assert.True(api.ContentSetTransform(id, new TransformDto { x = 0, y = 0, widthPx = 32, heightPx = 24, rotationDeg = 90, flipX = true, opacity = 0.4f }).ok);

        // Hiding the item disables its MeshRenderer.
        Assert.False(c.GetComponent<MeshRenderer>().enabled);
        // The blend mode is stored on the material as the numeric value of the BlendMode enum.
        Assert.Equal((0.4f, (float)BlendMode.Multiply, 90f, 0.5f), (mat.GetFloat("_Opacity"), mat.GetFloat("_BlendMode"), mat.GetFloat("_Hue"), mat.GetFloat("_Sat")));
        Assert.Equal(new Vector3(-0.25f, -0.25f, 0f), c.transform.localPosition);
        Assert.Equal(new Vector3(-0.5f, 0.5f, 1f), c.transform.localScale);
        Assert.Equal(Quaternion.Euler(0f, 0f, 90f), c.transform.localRotation);
        var dto = (MediaItemDto)api.ContentGet(id).data;
        // The blend mode set as "Multiply" is reported as "multiply".
        Assert.Equal((false, 0.4f, "multiply", 90f, 0.5f, 32f), (dto.visible, dto.transform.opacity, dto.blendMode, dto.hsl.hueDeg.Value, dto.hsl.sat.Value, dto.transform.widthPx.Value));

        Assert.True(api.ContentRemove(id).ok);
        Assert.False(Scene.TryGetContent(id, out _));
        Assert.False(api.ContentGet(id).ok);
    }

    [Fact]
    public void Ordering_MoveAndReorderKeepStateAndSiblingsInStep()
    {
        var api = Api;
        // Masks a and b start with x and y under a and z under b.
        string a = CreateMask(api), b = CreateMask(api);
        string x = Image(api, a), y = Image(api, a), z = Image(api, b);
        List<string> StateIds(string mask) => ((List<ContentItemDto>)api.ContentList(mask).data).Select(c => c.id).ToList();
        List<string> SceneIds(string mask)
        {
            Scene.TryGetMask(mask, out Mask m);
            // The order in the scene is read from the mask transform's children, to compare with
            // the order the API reports.
            return Enumerable.Range(0, m.transform.childCount).Select(i => m.transform.GetChild(i).GetComponent<ContentBase>().id).ToList();
        }

        // A sibling index of 5 is past the end of mask b's one item, so x is placed last, after z.
        Assert.True(api.ContentMoveToMask(new ContentMoveRequest { id = x, maskId = b, siblingIndex = 5 }).ok);
        Assert.Equal(new[] { z, x }, StateIds(b));
        Assert.Equal(StateIds(b), SceneIds(b));
        // Moving the item also points its MaskRef at mask b.
        Assert.Same(Component<ContentImage>(x).MaskRef, Scene.TryGetMask(b, out Mask mb) ? mb : null);
        // Reordering to index 0 puts x before z, and mask a keeps only y.
        Assert.True(api.ContentReorder(new ContentReorderRequest { id = x, siblingIndex = 0 }).ok);
        Assert.Equal(new[] { x, z }, StateIds(b));
        Assert.Equal(StateIds(b), SceneIds(b));
        Assert.Equal(new[] { y }, StateIds(a));
    }

    [Fact]
    public void Errors_UnknownIdsNamesAndParamTypesFail()
    {
        var api = Api;
        string mask = CreateMask(api);
        string img = Image(api, mask);
        string fx = Effect(api, mask);

        Assert.Equal("Mask 'nope' not found.", api.ContentCreateText(new ContentCreateTextRequest { maskId = "nope", text = "x" }).error);
        Assert.Equal("Media 'nope' not found.", api.ContentCreateMedia(new ContentCreateMediaRequest { maskId = mask, sourceId = "nope" }).error);
        Assert.Equal("Effect 'nope' not found.", api.ContentCreateEffect(new ContentCreateEffectRequest { maskId = mask, effectId = "nope" }).error);
        Assert.Equal("Content 'nope' not found.", api.ContentSetVisible("nope", true).error);
        Assert.Equal("Mask 'nope' not found.", api.ContentMoveToMask(new ContentMoveRequest { id = img, maskId = "nope" }).error);
        // An id already used by an image is refused even when creating an effect.
        Assert.Equal($"Content '{img}' already exists.", api.ContentCreateEffect(new ContentCreateEffectRequest { id = img, maskId = mask, effectId = ((EffectItemDto)api.ContentGet(fx).data).effectRef.id }).error);
        // Effect parameters cannot be set on an image item.
        Assert.False(api.EffectSetParam(new EffectSetParamRequest { id = img, key = "_A", value = 1 }).ok);

        Assert.Equal(new[] { "normal", "add", "multiply", "screen", "overlay" }, (List<string>)api.ContentListBlendModes().data);
        Assert.StartsWith("Unknown blend mode 'Glow'", api.ContentSetBlendMode(img, "Glow").error);
        // A numeric string is refused, so only blend mode names are accepted.
        Assert.False(api.ContentSetBlendMode(img, "3").ok);
        // After the refused calls the image still has no blend mode set.
        Assert.Null(((MediaItemDto)api.ContentGet(img).data).blendMode);

        // A non-colour string, an array, a null and an object are all refused as parameter values.
        foreach (object bad in new object[] { "soft", new JArray(1, 2), JValue.CreateNull(), new JObject() })
            Assert.False(api.EffectSetParam(new EffectSetParamRequest { id = fx, key = "_A", value = bad }).ok);
        // A colour name such as "red" is accepted and sets the material colour.
        Assert.True(api.EffectSetParam(new EffectSetParamRequest { id = fx, key = "_A", value = "red" }).ok);
        Assert.Equal(Color.red, Component<ContentEffect>(fx).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_A"));
    }

    [Fact]
    public void SceneCommands_TimeGlobalsAndBatch()
    {
        var api = Api;
        Assert.True(api.SceneSetTime(12.5f).ok);
        Assert.Equal(12.5f, Scene.SceneData.currentTime);
        // A double becomes a global float and a hex string becomes a global colour; an object
        // value is refused.
        Assert.True(api.SceneSetGlobalParam(new SceneGlobalParamRequest { key = "_GlobalGain", value = 0.75 }).ok);
        Assert.True(api.SceneSetGlobalParam(new SceneGlobalParamRequest { key = "_GlobalTint", value = "#0000FF" }).ok);
        Assert.Equal(0.75f, Shader.GetGlobalFloat("_GlobalGain"));
        Assert.Equal(new Color(0f, 0f, 1f, 1f), Shader.GetGlobalColor("_GlobalTint"));
        Assert.False(api.SceneSetGlobalParam(new SceneGlobalParamRequest { key = "_X", value = new JObject() }).ok);

        string mask = CreateMask(api);
        string img = Image(api, mask);
        var ok = api.SceneBatch(new List<CommandEnvelope>
        {
            new CommandEnvelope { command = "content.get", data = new JObject { ["id"] = img } },
            new CommandEnvelope { command = "content.listBlendModes", data = new JObject() }
        });
        Assert.True(ok.ok, ok.error);
        // The batch reports one result per envelope, in order, under results.
        var results = JObject.FromObject(ok.data)["results"];
        Assert.Equal(img, (string)results[0]["data"]["id"]);
        // The second result is the five blend mode names.
        Assert.Equal(5, results[1]["data"].Count());

        // Mutating envelopes pass the dispatcher's licence check, which refuses them here.
        var failed = api.SceneBatch(new List<CommandEnvelope>
        {
            new CommandEnvelope { command = "content.get", data = new JObject { ["id"] = img } },
            new CommandEnvelope { command = "content.get", data = new JObject { ["id"] = "nope" } },
            new CommandEnvelope { command = "content.setVisible", data = new JObject { ["id"] = img, ["visible"] = false } }
        });
        // One failing envelope makes the whole batch fail with BATCH_FAILED, yet all three
        // envelopes are still run and reported.
        Assert.False(failed.ok);
        Assert.Equal("BATCH_FAILED", failed.errorCode);
        var each = JObject.FromObject(failed.data)["results"];
        Assert.Equal(new[] { true, false, false }, each.Select(r => (bool)r["ok"]));
        Assert.Equal("LICENSE_REQUIRED", (string)each[2]["errorCode"]);
        // The refused setVisible leaves the renderer enabled.
        Assert.True(Component<ContentImage>(img).GetComponent<MeshRenderer>().enabled);
        // An empty batch is refused.
        Assert.False(api.SceneBatch(new List<CommandEnvelope>()).ok);
    }
}
