using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DemoTests
{
    private static readonly string[] DemoMasks = { "mask_a", "mask_b", "mask_c", "mask_d", "mask_e", "mask_f" };

    // The mask's distance field is above its midpoint inside the shape and below it outside.
    private static bool Inside(Mask mask, int x, int y) => mask.maskTexture.GetPixels32()[y * mask.maskTexture.width + x].r > 127;

    [Fact]
    public void DemoSpawnerBuildsTheDemoScene()
    {
        Harness.Start();
        var mgr = Object.FindFirstObjectByType<ContentSceneManager>();
        var previousScan = mgr.SceneData.scanTexture;
        var previousDepth = mgr.SceneData.depthTexture;
        var video = ContentLibrary.Instance.SaveUserMedia(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70 }, "demo_clip.mp4", "video/mp4");
        var go = new GameObject("DemoSpawner");
        go.AddComponent<DemoSpawner>().includeUploadedMedia = true;
        try
        {
            Harness.Frames(2);

            var masks = DemoMasks.Select(id => { Assert.True(mgr.TryGetMask(id, out var m), id); return m; }).ToArray();
            Assert.True(Inside(masks[0], 100, 300) && !Inside(masks[0], 400, 300));
            Assert.True(Inside(masks[1], 282, 282) && !Inside(masks[1], 20, 20));
            Assert.True(Inside(masks[2], 250, 250) && !Inside(masks[2], 100, 400));
            Assert.True(Inside(masks[3], 420, 420) && !Inside(masks[3], 300, 300));
            Assert.True(Inside(masks[4], 90, 90) && !Inside(masks[4], 300, 300));
            Assert.True(Inside(masks[5], 300, 40) && !Inside(masks[5], 300, 200));

            T Content<T>(string id) where T : ContentBase { Assert.True(mgr.TryGetContent(id, out var c), id); return Assert.IsType<T>(c); }
            Assert.Equal("preloaded-placeholder", Content<ContentImage>("content_img_a").sourceId);
            Assert.Equal("preloaded-placeholder", Content<ContentImage>("content_img_c1").sourceId);
            Assert.Equal("preloaded-placeholder", Content<ContentImage>("content_img_c2").sourceId);
            Content<ContentText>("content_txt_a");
            Content<ContentText>("content_txt_f");
            Assert.Equal(video.id, Content<ContentVideo>("content_vid_b").sourceId);
            Assert.Equal(video.id, Content<ContentVideo>("content_vid_extra").sourceId);
            Assert.False(mgr.TryGetContent("content_eff_b", out _));
            Assert.Same(masks[0].transform, Content<ContentVideo>("content_vid_extra").transform.parent);

            // The ordering pass: the last mask added is topmost, and content queues follow their mask.
            var groups = masks.Select(m => m.groupIndex).ToArray();
            Assert.Equal(groups.OrderByDescending(g => g), groups);
            var top = Content<ContentText>("content_txt_f").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(2951 + 100 * masks[5].groupIndex, top.renderQueue);

            var scan = new Texture2D(2, 2);
            scan.LoadImage(System.IO.File.ReadAllBytes("Packages/com.garradex.effects/Editor/Resources/DefaultTextures/default_scan.jpg"));
            Assert.Equal((scan.width, scan.height), (mgr.SceneData.scanTexture.width, mgr.SceneData.scanTexture.height));
        }
        finally
        {
            foreach (var id in DemoMasks) mgr.RemoveMask(id);
            Object.Destroy(go);
            ContentLibrary.Instance.DeleteUserMedia(video.id);
            if (previousScan != null) mgr.UpdateScanData(previousScan, previousDepth);
            Harness.Frames(1);
        }
    }

    [Fact]
    public void CursorCrosshairDrawsTwoLinesOnTheCanvas()
    {
        Harness.Start();
        var crosshair = new CursorCrosshair();
        var lines = Object.FindObjectsOfType<Image>(true);
        var vertical = lines.Single(i => i.gameObject.name == "VerticalLine");
        var horizontal = lines.Single(i => i.gameObject.name == "HorizontalLine");
        var parent = vertical.transform.parent.gameObject;
        Assert.Equal("CursorCrosshair", parent.name);
        Assert.Same(GameObject.Find("Canvas").transform, parent.transform.parent);
        try
        {
            Assert.False(parent.activeSelf);
            Assert.Equal(Color.yellow, vertical.color);
            crosshair.Show();
            Assert.True(parent.activeSelf);

            crosshair.SetPosition(100, 50);
            Assert.Equal(new Vector2(100, 0), vertical.rectTransform.anchoredPosition);
            Assert.Equal(new Vector2(3, 0), vertical.rectTransform.sizeDelta);
            Assert.Equal(new Vector2(0, 1), vertical.rectTransform.anchorMax);
            Assert.Equal(new Vector2(0, 50), horizontal.rectTransform.anchoredPosition);
            Assert.Equal(new Vector2(1, 0), horizontal.rectTransform.anchorMax);

            crosshair.SetWidth(5);
            Assert.Equal(new Vector2(5, 0), vertical.rectTransform.sizeDelta);
            Assert.Equal(new Vector2(0, 5), horizontal.rectTransform.sizeDelta);
            crosshair.SetColor(Color.red);
            Assert.Equal(Color.red, horizontal.color);
            crosshair.Hide();
            Assert.False(parent.activeSelf);
        }
        finally
        {
            Object.Destroy(parent);
            Harness.Frames(1);
        }
    }

    [Fact]
    public void CursorCrosshairWithoutCanvasDoesNothing()
    {
        Harness.Start();
        var canvas = GameObject.Find("Canvas");
        canvas.name = "NotTheCanvas";
        var images = Object.FindObjectsOfType<Image>(true).Length;
        try
        {
            var log = new System.IO.StringWriter();
            var stderr = System.Console.Error;
            System.Console.SetError(log);
            CursorCrosshair crosshair;
            try { crosshair = new CursorCrosshair(); }
            finally { System.Console.SetError(stderr); }
            Assert.Contains("[CursorCrosshair] No 'Canvas' object found in scene.", log.ToString());
            crosshair.Show();
            crosshair.SetPosition(1, 2);
            crosshair.SetWidth(4);
            crosshair.SetColor(Color.red);
            Assert.Equal(images, Object.FindObjectsOfType<Image>(true).Length);
        }
        finally
        {
            canvas.name = "Canvas";
        }
    }

    [Fact]
    public void WindowRouterOnThisPlatformIsTheNoOp()
    {
        Harness.Start();
        Assert.False(DisplayWindowRouter.Instance.IsSupported);
        Assert.False(DisplayWindowRouter.Instance.TryRouteMainWindowToDisplay(1));
    }
}
