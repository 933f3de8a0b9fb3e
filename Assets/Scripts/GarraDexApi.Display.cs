/*
 * Connects API commands to the singleton DisplayManager. Each command checks that the manager
 * exists, makes one display change, and answers with the manager's current info. Uploaded image
 * bytes are decoded into a new texture before they are shown. Preview capture encodes the current
 * display frame as a JPEG, shrinking it first with a nearest-neighbour copy when it is wider than
 * requested.
 */
using System;
using System.Collections.Generic;
using GarraDex.Api.Models;
using GarraDex.Api.Runtime;
using UnityEngine;

public sealed partial class GarraDexApi
{
    public CommandResult DisplayGetInfo()
    {
        var display = DisplayManager.Instance;
        if (display == null) return CommandResult.Fail("DisplayManager not found.");
        return CommandResult.Success(display.GetInfo());
    }

    public CommandResult DisplayShowTestCard()
    {
        var display = DisplayManager.Instance;
        if (display == null) return CommandResult.Fail("DisplayManager not found.");
        if (!display.ShowTestCard()) return CommandResult.Fail("Test card texture not found.");
        return CommandResult.Success(display.GetInfo());
    }

    public CommandResult DisplayShowImageBytes(byte[] bytes)
    {
        var display = DisplayManager.Instance;
        if (display == null) return CommandResult.Fail("DisplayManager not found.");
        if (bytes == null || bytes.Length == 0) return CommandResult.Fail("Missing image bytes.");

        // The 2x2 size is only a starting size; LoadImage resizes the texture to match the decoded
        // image.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(bytes))
        {
            // A texture that fails to decode is destroyed here so its native memory is not kept.
            UnityEngine.Object.Destroy(tex);
            return CommandResult.Fail("Image bytes could not be decoded.");
        }

        display.ShowImage(tex);
        return CommandResult.Success(display.GetInfo());
    }

    public CommandResult DisplayShowContent()
    {
        var display = DisplayManager.Instance;
        if (display == null) return CommandResult.Fail("DisplayManager not found.");
        display.ShowContentCamera();
        return CommandResult.Success(display.GetInfo());
    }

    public CommandResult DisplayClear()
    {
        var display = DisplayManager.Instance;
        if (display == null) return CommandResult.Fail("DisplayManager not found.");
        display.Clear();
        return CommandResult.Success(display.GetInfo());
    }

    public sealed class PreviewFrame
    {
        public byte[] bytes;
        public string mime;
        public string error;
    }

    public PreviewFrame PreviewCaptureFrame(int maxWidth, int quality)
    {
        var display = DisplayManager.Instance;
        if (display == null) return new PreviewFrame { error = "DisplayManager not found." };

        var frame = display.GetFrame();
        if (frame == null) return new PreviewFrame { error = $"No preview frame in display mode '{display.Mode}'." };

        // ScaleDown returns the same texture when no scaling is needed, and the reference check
        // below relies on that before destroying anything.
        var scaled = ScaleDown(frame, maxWidth);
        var bytes = scaled.EncodeToJPG(quality);
        if (scaled != frame) UnityEngine.Object.Destroy(scaled);
        // Only in content mode is the captured frame destroyed here; frames from other modes are
        // left alone.
        if (display.Mode == DisplayManager.ModeContent) UnityEngine.Object.Destroy(frame);
        return new PreviewFrame { bytes = bytes, mime = "image/jpeg" };
    }

    // Nearest-neighbour scale to at most maxWidth wide, keeping the aspect ratio.
    private static Texture2D ScaleDown(Texture2D source, int maxWidth)
    {
        // A maxWidth of zero or less turns scaling off. For example, 1920x1080 with maxWidth 640
        // gives h = round(1080 * 640 / 1920) = 360.
        if (maxWidth <= 0 || source.width <= maxWidth) return source;
        int w = maxWidth;
        int h = Mathf.Max(1, Mathf.RoundToInt(source.height * (float)maxWidth / source.width));
        var src = source.GetPixels32();
        var dst = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            // Integer division floors the source row and column. In the 1920x1080 to 640x360 case,
            // y = 100 reads source row 300 and x = 10 reads source column 30.
            int sy = y * source.height / h;
            for (int x = 0; x < w; x++)
            {
                dst[y * w + x] = src[sy * source.width + x * source.width / w];
            }
        }

        var scaled = new Texture2D(w, h, TextureFormat.RGBA32, false);
        scaled.SetPixels32(dst);
        scaled.Apply();
        return scaled;
    }
}
