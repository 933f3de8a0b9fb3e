/*
 * Exercises the mask commands of the API singleton from end to end, checking each change both in
 * the command-level state (read through MaskList and MaskGet) and in the scene manager's mask
 * objects. Helpers build square PNG rasters in memory, save them as assets and read the scene's R8
 * mask texture back, flipping rows because textures store them bottom-up. The tests share one
 * started harness and one state, so each looks only at the masks it creates and filters out the
 * rest. AssertSceneFollowsState checks that scene group indices run 0, 1, 2… in state order. A
 * reserved background mask stays last and cannot be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GarraDex.Api.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ProjectMaskTests
{
    /// <summary>
    /// Id of the background mask that the state always keeps, as the tests expect. It is listed
    /// last and refused by MaskRemove.
    /// </summary>
    private const string Background = "__background_mask__";

    private static GarraDexApi Api
    {
        // Every access starts the harness first, so a test can use Api without any setup of its
        // own. All tests get the same singleton, which means masks from other tests may already be
        // present.
        get { Harness.Start(); return GarraDexApi.Instance; }
    }

    private static ContentSceneManager Scene => ProjectApplier.GetOrCreateSceneManager();

    /// <summary>
    /// The first 8 hex digits of a fresh GUID keep ids unique across tests that share the state,
    /// for example "mask-3fa85f64".
    /// </summary>
    private static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

    // fill takes image coordinates (top row 0); textures hold rows bottom-up.
    private static byte[] Png(int w, int h, Func<int, int, Color32> fill)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) pixels[(h - 1 - y) * w + x] = fill(x, y);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex.EncodeToPNG();
    }

    /// <summary>
    /// A half-open range: In(v, 16, 24) holds for 16 through 39.
    /// </summary>
    private static bool In(int v, int start, int size) => v >= start && v < start + size;

    /// <summary>
    /// A white square of the given size at (x0, y0) in image coordinates, on an opaque black w×h
    /// canvas (64×48 by default). It is returned as an asset reference that mask requests accept.
    /// </summary>
    private static AssetRefDto SquareRaster(int x0, int y0, int size, int w = 64, int h = 48)
    {
        var info = AssetStore.Instance.SaveAsset(Png(w, h, (x, y) => In(x, x0, size) && In(y, y0, size)
            ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255)), "mask.png", "image/png");
        return new AssetRefDto { id = info.id, name = info.name, mime = info.mime };
    }

    private static byte SceneMaskValue(string id, int x, int y)
    {
        Assert.True(Scene.TryGetMask(id, out Mask mask));
        Texture2D tex = mask.maskTexture;
        // Applies the same bottom-up flip as Png, so (x, y) here means image coordinates. The red
        // channel carries the mask value because the scene texture is R8.
        return tex.GetPixels32()[(tex.height - 1 - y) * tex.width + x].r;
    }

    private static List<string> MaskIds(GarraDexApi api) => ((List<MaskDto>)api.MaskList().data).Select(m => m.id).ToList();

    private static void AssertSceneFollowsState(GarraDexApi api)
    {
        // Maps each state mask to its scene group index, skipping masks that have no scene object.
        // The order of the state list is kept.
        var groups = MaskIds(api).Select(id => Scene.TryGetMask(id, out Mask m) ? m.groupIndex : -1).Where(g => g >= 0);
        // The group indices must be exactly 0..n-1 in state order. For state [c, b, a,
        // background], all present in the scene, that is 0, 1, 2, 3.
        Assert.Equal(Enumerable.Range(0, groups.Count()), groups);
    }

    private static string CreateMask(GarraDexApi api, int x0 = 16, int y0 = 12, int size = 24)
    {
        string id = NewId("mask");
        // The raster defaults to a 24 px square at (16, 12) inside the 64×48 canvas.
        Assert.True(api.MaskCreate(new MaskCreateRequest { id = id, name = id, rasterMask = SquareRaster(x0, y0, size) }).ok);
        return id;
    }

    [Fact]
    public void MaskCreate_AddsMaskToStateAndSceneAsDistanceField()
    {
        var api = Api;
        string id = NewId("mask");
        var result = api.MaskCreate(new MaskCreateRequest { id = id, name = "Square", rasterMask = SquareRaster(16, 12, 24) });

        Assert.True(result.ok, result.error);
        Assert.Equal(id, JObject.FromObject(result.data)["maskId"].ToString());
        // A new mask goes to the front of the list.
        Assert.Equal(id, MaskIds(api)[0]);
        var dto = (MaskDto)api.MaskGet(id).data;
        Assert.Equal("Square", dto.name);
        // The mask's resolution is taken from the raster's pixel size, 64×48.
        Assert.Equal(64, dto.resolution.width);
        Assert.Equal(48, dto.resolution.height);

        Assert.True(Scene.TryGetMask(id, out Mask mask));
        Assert.Equal(TextureFormat.R8, mask.maskTexture.format);
        // (28, 24) lies inside the square (x 16–39, y 12–35), so it is bright. (2, 2) lies outside
        // it, so it is dark. Values are compared with the midpoint rather than exactly.
        Assert.True(SceneMaskValue(id, 28, 24) > 127);
        Assert.True(SceneMaskValue(id, 2, 2) < 127);
        AssertSceneFollowsState(api);
    }

    [Fact]
    public void MaskUpdateAndSettings_ChangeStateAndSceneMask()
    {
        var api = Api;
        string id = CreateMask(api, 0, 0, 16);
        var raster = SquareRaster(40, 24, 20);
        // The texture is captured before the update so the test can show that the update replaces
        // it.
        Scene.TryGetMask(id, out Mask mask);
        var previousField = mask.maskTexture;

        Assert.True(api.MaskUpdate(new MaskUpdateRequest { id = id, rasterMask = raster }).ok);
        // One frame is let through before the old texture is checked. Unity's overloaded == then
        // reports the destroyed texture as null.
        Harness.Frames(1);
        Assert.True(previousField == null);
        Assert.Equal(raster.id, ((MaskDto)api.MaskGet(id).data).rasterMask.id);
        // The new square covers x 40–59 and y 24–43, so (50, 34) is inside it. The old 16 px
        // square at the origin is gone, so (4, 4) is now dark.
        Assert.True(SceneMaskValue(id, 50, 34) > 127);
        Assert.True(SceneMaskValue(id, 4, 4) < 127);

        Assert.True(api.MaskSetVisible(id, false).ok);
        Assert.True(api.MaskSetFeather(id, 0.3f).ok);
        Assert.True(api.MaskSetExpand(id, -0.2f).ok);
        var dto = (MaskDto)api.MaskGet(id).data;
        Assert.False(dto.visible);
        Assert.Equal(0.3f, dto.featherPx);
        Assert.Equal(-0.2f, dto.expandPx);
        // Hiding a mask turns off its MeshRenderer. Feather and expand, including a negative
        // expand, are copied to the scene component.
        Assert.False(mask.GetComponent<MeshRenderer>().enabled);
        Assert.Equal(0.3f, mask.feather, 4);
        Assert.Equal(-0.2f, mask.expand, 4);
    }

    [Fact]
    public void MaskOrder_SetOrderAndMoveKeepBackgroundLastAndSceneFollows()
    {
        var api = Api;
        string a = CreateMask(api), b = CreateMask(api), c = CreateMask(api);
        // Each new mask is put first, so creating a, b, then c lists them as c, b, a.
        Assert.Equal(new[] { c, b, a }, MaskIds(api).Take(3));

        // Masks from other tests are kept in the requested order, after a, b and c.
        var others = MaskIds(api).Except(new[] { a, b, c, Background });
        // Background is put first on purpose: the asserts below show the state moves it back to
        // the end.
        var order = new List<string> { Background, a, b, c }.Concat(others).ToList();
        Assert.True(api.MaskSetOrder(order).ok);
        var ids = MaskIds(api);
        Assert.Equal(new[] { a, b, c }, ids.Take(3));
        Assert.Equal(Background, ids.Last());
        AssertSceneFollowsState(api);

        // Traced from a, b, c, …, background: moving c to 0 gives c, a, b. Moving a to 1 leaves it
        // where it is. Moving background to 0 still ends with it last, giving c, a, b, …,
        // background.
        Assert.True(api.MaskMove(c, 0).ok);
        Assert.True(api.MaskMove(a, 1).ok);
        Assert.True(api.MaskMove(Background, 0).ok);
        ids = MaskIds(api);
        Assert.Equal(new[] { c, a, b }, ids.Take(3));
        Assert.Equal(Background, ids.Last());
        AssertSceneFollowsState(api);
    }

    [Fact]
    public void ProjectApplyGetRemoveClear_RebuildStateAndScene()
    {
        var api = Api;
        string one = NewId("mask"), two = NewId("mask"), text = NewId("text"), fx = NewId("fx");
        // A one-byte user effect is saved only so the effect item has a library id to refer to. It
        // is deleted near the end of the test.
        var effect = ContentLibrary.Instance.SaveUserEffect(new byte[] { 1 }, NewId("effect") + ".bundle", "macos");
        var project = new ProjectDto
        {
            id = NewId("project"),
            name = "Applied",
            settings = new ProjectSettingsDto { canvasPxWidth = 800, canvasPxHeight = 600 },
            masks = new List<MaskDto>
            {
                new MaskDto { id = one, name = "One", rasterMask = SquareRaster(0, 0, 20), featherPx = 0.25f,
                    contents = new List<ContentItemDto> { new TextItemDto { kind = "text", id = text, text = "Hello", fontSizePx = 32 } } },
                new MaskDto { id = two, name = "Two", rasterMask = SquareRaster(30, 20, 20), visible = false,
                    contents = new List<ContentItemDto> { new EffectItemDto { kind = "effect", id = fx, effectRef = new EffectRefDto { id = effect.id },
                        parameters = new Dictionary<string, object> { ["_Amount"] = 3 } } } }
            }
        };

        Assert.True(api.ProjectApply(project).ok);
        var got = (ProjectDto)api.ProjectGet().data;
        Assert.Equal("Applied", got.name);
        // The project lists only one and two, yet the applied state adds the background mask after
        // them.
        Assert.Equal(new[] { one, two, Background }, got.masks.Select(m => m.id));
        // The background mask's resolution follows the project canvas, 800×600.
        Assert.Equal((800, 600), (got.masks[2].resolution.width, got.masks[2].resolution.height));
        Assert.Equal(text, got.masks[0].contents.Single().id);
        Assert.True(Scene.TryGetMask(one, out Mask maskOne));
        Assert.Equal(0.25f, maskOne.feather, 4);
        Assert.True(Scene.TryGetMask(two, out Mask maskTwo));
        Assert.False(maskTwo.GetComponent<MeshRenderer>().enabled);
        Assert.True(Scene.TryGetMask(Background, out _));
        Assert.True(Scene.TryGetContent(text, out ContentBase content));
        // Content objects are parented under their mask's transform in the scene.
        Assert.Same(maskOne.transform, content.transform.parent);
        Assert.True(Scene.TryGetContent(fx, out ContentBase fxContent));
        // The integer effect parameter 3 reaches the material as a float.
        Assert.Equal(3f, fxContent.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_Amount"));
        AssertSceneFollowsState(api);

        // Removing a mask also removes its content, both from the scene and from the content
        // commands.
        Assert.True(api.MaskRemove(one).ok);
        Assert.Equal(new[] { two, Background }, MaskIds(api));
        Assert.False(Scene.TryGetMask(one, out _));
        Assert.False(Scene.TryGetContent(text, out _));
        Assert.False(api.ContentGet(text).ok);

        Scene.SetMaskOrder(new[] { Background });
        Assert.True(api.ProjectClear().ok);
        ContentLibrary.Instance.DeleteUserEffect(effect.id);
        // After a clear only the background mask remains, in the state and in the scene.
        Assert.Equal(new[] { Background }, MaskIds(api));
        Assert.False(Scene.TryGetMask(two, out _));
        Assert.True(Scene.TryGetMask(Background, out _));
        Harness.Frames(1);
    }

    [Fact]
    public void Autosave_SavedRestoredAtStartWithScanAndCleared()
    {
        var api = Api;
        // Path where SaveProjectAutosave writes its JSON under the harness data folder.
        string file = Path.Combine(Harness.DataDir, "ProjectAutosave", "project.json");
        string id = CreateMask(api);
        api.SaveProjectAutosave();
        Assert.Contains(id, File.ReadAllText(file));

        // A new start: the state and scene hold something else, then the start-up restore runs.
        Assert.True(api.ProjectClear().ok);
        var scan = AssetStore.Instance.SaveAsset(Png(40, 30, (x, y) => new Color32(90, 90, 90, 255)), "scan.png", "image/png");
        ScanStore.Instance.Save(scan, null);
        // Calls the non-public restore through reflection, as it runs at start-up. It must bring
        // back the saved mask over the cleared state.
        typeof(GarraDexApi).GetMethod("RestoreProjectAutosave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(api, null);

        Assert.True(api.MaskGet(id).ok);
        Assert.True(Scene.TryGetMask(id, out _));
        // The scene textures take the 40×30 scan saved above, so the restore also loads the
        // current scan. The depth texture has the scan's height even though no depth was saved.
        Assert.Equal(40, Scene.SceneData.scanTexture.width);
        Assert.Equal(30, Scene.SceneData.depthTexture.height);
        AssertSceneFollowsState(api);

        api.ClearProjectAutosave();
        // ClearProjectAutosave deletes the file, and the store then finds nothing to load.
        Assert.False(File.Exists(file));
        Assert.False(ProjectAutosaveStore.Instance.TryLoad(out _));
    }

    [Fact]
    public void MaskSegment_ReturnsTheBrightSquareFromCoarseAndRefineModels()
    {
        var api = Api;
        // Dark scan with a red 100 px square holding a white 40 px one: the coarse model reads
        // red, the refine model green.
        var scan = AssetStore.Instance.SaveAsset(Png(320, 240, (x, y) =>
            In(x, 130, 40) && In(y, 90, 40) ? new Color32(255, 255, 255, 255)
            : In(x, 100, 100) && In(y, 60, 100) ? new Color32(255, 0, 0, 255) : new Color32(10, 10, 10, 255)), "scan.png", "image/png");
        string maskId = CreateMask(api);
        var request = new MaskSegmentRequest
        {
            maskId = maskId,
            enableRefinement = false,
            points = new List<MaskSegmentPointRequest> { new MaskSegmentPointRequest { x = 150, y = 110, label = 1 } },
            strokes = new List<MaskSegmentStrokeRequest> { new MaskSegmentStrokeRequest { points = new List<PointDto> { new PointDto { x = 140, y = 100 }, new PointDto { x = 160, y = 120 } } } },
            boxes = new List<MaskSegmentBoxRequest> { new MaskSegmentBoxRequest { x = 100, y = 60, width = 100, height = 100 } }
        };

        // With no scan saved, segmentation fails before any model is looked for.
        ScanStore.Instance.Save(null, null);
        Assert.False(api.MaskSegment(request).ok);
        ScanStore.Instance.Save(scan, null);
        // The test models are removed so the missing-model error can be checked. The finally block
        // removes them again whatever happens.
        ClickSegTestModels.Remove();
        Assert.Contains("ClickSEG coarse ONNX model not found", api.MaskSegment(request).error);

        try
        {
            ClickSegTestModels.Write(0, 1);
            // These counts prove below that segmenting stores no assets and creates no masks.
            int assets = AssetStore.Instance.ListAssets().Count, masks = MaskIds(api).Count;

            var coarse = api.MaskSegment(request);
            Assert.True(coarse.ok, coarse.error);
            // The coarse model picks the red 100 px square at (100, 60). AssertBox allows 2 px of
            // slack on each value.
            AssertBox(coarse, 100, 60, 100, 100);
            var png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(Convert.FromBase64String(JObject.FromObject(coarse.data)["pngBase64"].ToString())));
            Assert.Equal(320, png.width);
            // Image pixel (110, 110) is read as texture index (239-110)*320+110. It lies inside
            // the red square, so it is opaque, while (20, 20) lies outside it and is transparent.
            Assert.Equal(255, png.GetPixels32()[(239 - 110) * 320 + 110].a);
            Assert.Equal(0, png.GetPixels32()[(239 - 20) * 320 + 20].a);

            request.enableRefinement = true;
            // With refinement on and no target mask, the result narrows to the white 40 px square
            // at (130, 90).
            request.maskId = null;
            var refined = api.MaskSegment(request);
            Assert.True(refined.ok, refined.error);
            AssertBox(refined, 130, 90, 40, 40);

            Assert.Equal(assets, AssetStore.Instance.ListAssets().Count);
            Assert.Equal(masks, MaskIds(api).Count);
            // A request with no points, strokes or boxes is rejected before the mask id is looked
            // up.
            Assert.Contains("No segmentation prompts", api.MaskSegment(new MaskSegmentRequest()).error);
            Assert.Contains("not found", api.MaskSegment(new MaskSegmentRequest { maskId = "missing-mask", points = request.points }).error);
        }
        finally
        {
            ClickSegTestModels.Remove();
        }
    }

    private static void AssertBox(CommandResult result, int x, int y, int w, int h)
    {
        var box = JObject.FromObject(result.data)["bbox"];
        var actual = new[] { (int)box["x"], (int)box["y"], (int)box["width"], (int)box["height"] };
        var expected = new[] { x, y, w, h };
        // Each of x, y, width and height must be within ±2 of the expected value. For example, an
        // expected x of 100 accepts 98 to 102.
        for (int i = 0; i < 4; i++) Assert.InRange(actual[i], expected[i] - 2, expected[i] + 2);
    }

    [Fact]
    public void MaskErrors_FailWithPlainMessages()
    {
        var api = Api;
        string id = CreateMask(api);
        var textAsset = AssetStore.Instance.SaveAsset(new byte[] { 1, 2, 3 }, "note.txt", "text/plain");

        // In order, these creates are refused for: no raster, an unknown asset id, a non-image
        // asset, and an id that already exists. The last line refuses an update to a non-image
        // asset.
        Assert.False(api.MaskCreate(new MaskCreateRequest { id = NewId("mask") }).ok);
        Assert.False(api.MaskCreate(new MaskCreateRequest { id = NewId("mask"), rasterMask = new AssetRefDto { id = "no-such-asset" } }).ok);
        Assert.False(api.MaskCreate(new MaskCreateRequest { id = NewId("mask"), rasterMask = new AssetRefDto { id = textAsset.id } }).ok);
        Assert.False(api.MaskCreate(new MaskCreateRequest { id = id, rasterMask = SquareRaster(0, 0, 8) }).ok);
        Assert.False(api.MaskUpdate(new MaskUpdateRequest { id = id, rasterMask = new AssetRefDto { id = textAsset.id } }).ok);

        Assert.Equal("Mask 'nope' not found.", api.MaskGet("nope").error);
        Assert.Equal("Mask 'nope' not found.", api.MaskRemove("nope").error);
        Assert.Equal("Mask 'nope' not found.", api.MaskUpdate(new MaskUpdateRequest { id = "nope", rasterMask = SquareRaster(0, 0, 8) }).error);
        Assert.Equal("Mask 'nope' not found.", api.MaskSetVisible("nope", true).error);
        Assert.Equal("Mask 'nope' not found.", api.MaskMove("nope", 0).error);

        // The background mask cannot be removed and stays in both the state and the scene.
        Assert.False(api.MaskRemove(Background).ok);
        Assert.True(api.MaskGet(Background).ok);
        Assert.True(Scene.TryGetMask(Background, out _));
        Assert.False(api.ProjectApply(null).ok);
    }
}
