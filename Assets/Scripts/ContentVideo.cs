/*
 * Plays a looping, muted video on a quad tied to a mask, either from a Resources clip or from a
 * URL or local path, and passes each new frame texture to the base class's BindTextures. Init or
 * InitFromUrl first sizes the content from the mask box, then creates a VideoPlayer and starts
 * preparing it. When preparation finishes, OnPrepared refits the size to the video's aspect and
 * starts playback. The frame texture appears only once decoding runs, so TryBind is called from
 * frameReady events and, for one second after StartPlayback, by polling in LateUpdate. The public
 * playback calls do nothing before Init creates the player.
 */
using UnityEngine;
using UnityEngine.Video;
using System;

[DisallowMultipleComponent, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class ContentVideo : ContentBase
{
    [Header("Video Source")]
    public string fileOrUrl;     // absolute path or http(s) URL
    public string sourceId;      // ids like "projector-logo"

    [Header("Playback"), Range(0.01f, 2.0f)]
    public float playbackSpeed = 1f;

    private VideoPlayer vp;
    private Texture currentTex;

    /// <summary>
    /// Game time until which LateUpdate keeps polling TryBind while no texture is bound;
    /// StartPlayback sets it one second ahead.
    /// </summary>
    float bindPollDeadline;
    // Set when init took the mask box; only that size is refitted to the video's aspect.
    bool sizedFromMask;

    /// <summary>
    /// These getters return defaults until Init creates the player, and DurationSec stays 0 until
    /// the player reports a length.
    /// </summary>
    public bool IsLooping => vp != null && vp.isLooping;
    public float Speed => vp != null ? vp.playbackSpeed : playbackSpeed;
    public float TimeSec => vp != null ? (float)vp.time : 0f;
    public float DurationSec => (vp != null && vp.length > 0) ? (float)vp.length : 0f;
    public bool IsPlaying => vp != null && vp.isPlaying;
    protected override void OnDestroy()
    {
        if (vp != null)
        {
            vp.prepareCompleted -= OnPrepared;
            vp.frameReady -= OnFrameReady;
            vp.errorReceived -= OnVideoError;
        }
        base.OnDestroy();
    }

    protected void LateUpdate()
    {
        if (!vp) return;

        // Runtime tweaks
        if (Mathf.Abs(vp.playbackSpeed - playbackSpeed) > 0.0001f)
            vp.playbackSpeed = Mathf.Max(0.01f, playbackSpeed);

        // Polls for the frame texture until one is bound or the deadline set by StartPlayback
        // passes.
        if (currentTex == null && Time.time < bindPollDeadline)
            TryBind();
    }

    // ------------------------------------
    // Init from Resources (local clip)
    public void Init(string id, Mask mask, string videoFile)
    {
        base.Init(id, mask);
        sourceId = videoFile;

        // The player does not exist yet at this point, so only the mask box can size the content;
        // the refit to the video's aspect waits for OnPrepared.
        ApplyDefaultPixelSize();

        vp = gameObject.AddComponent<VideoPlayer>();
        vp.playOnAwake = true;
        vp.isLooping = true;
        vp.audioOutputMode = VideoAudioOutputMode.None;
        vp.playbackSpeed = Mathf.Max(0.01f, playbackSpeed);
        vp.timeUpdateMode = VideoTimeUpdateMode.GameTime;
        vp.renderMode = VideoRenderMode.APIOnly; // GPU-only, no RT allocs
        vp.waitForFirstFrame = true;
        vp.skipOnDrop = true;
        vp.sendFrameReadyEvents = true;

        // The path is relative to a Resources folder and has no extension, e.g. "Videos/intro" for
        // Resources/Videos/intro.mp4.
        VideoClip clip = Resources.Load<VideoClip>(videoFile);
        if (clip == null)
        {
            Debug.LogError($"[ContentVideo:{id}] Could not load VideoClip at Resources path '{videoFile}'. Ensure the clip is inside a 'Resources' folder and do not include the file extension.");
            return;
        }

        vp.source = VideoSource.VideoClip;
        vp.clip = clip;

        vp.prepareCompleted += OnPrepared;
        vp.frameReady += OnFrameReady;
        vp.errorReceived += OnVideoError;

        vp.Prepare();
        // If no texture exists yet, TryBind returns, and binding happens later from OnFrameReady
        // or the LateUpdate poll.
        TryBind();
    }


    // ------------------------------------
    // Init from URL
    public void InitFromUrl(string id, Mask mask, string videoPathOrUrl)
    {
        // Same setup as Init, but VideoPlayer.source = Url and url = videoPathOrUrl
        base.Init(id, mask);
        sourceId = videoPathOrUrl;

        ApplyDefaultPixelSize();

        vp = gameObject.AddComponent<VideoPlayer>();
        vp.playOnAwake = true;
        vp.isLooping = true;
        vp.audioOutputMode = VideoAudioOutputMode.None;
        vp.playbackSpeed = Mathf.Max(0.01f, playbackSpeed);
        vp.timeUpdateMode = VideoTimeUpdateMode.GameTime;
        vp.renderMode = VideoRenderMode.APIOnly;
        vp.waitForFirstFrame = true;
        vp.skipOnDrop = true;
        vp.sendFrameReadyEvents = true;

        vp.source = VideoSource.Url;
        vp.url = NormalizeVideoUrl(videoPathOrUrl);

        vp.prepareCompleted += OnPrepared;
        vp.frameReady += OnFrameReady;
        vp.errorReceived += OnVideoError;

        vp.Prepare();
        TryBind();
    }

    static string NormalizeVideoUrl(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
            return string.Empty;

        if (pathOrUrl.StartsWith("http://") ||
            pathOrUrl.StartsWith("https://") ||
            pathOrUrl.StartsWith("file://"))
            return pathOrUrl;

        return new System.Uri(pathOrUrl).AbsoluteUri;
    }

    /// <summary>
    /// Refits to the video's aspect first, then plays; this also completes a StartPlayback that
    /// found the player unprepared.
    /// </summary>
    void OnPrepared(VideoPlayer _)
    {
        UpdateTransformForVideoAspect();
        StartPlayback();   // idempotent
    }

    void OnFrameReady(VideoPlayer _, long __)
    {
        TryBind();
    }

    /// <summary>
    /// If the player is not prepared, this only starts preparation and returns, and OnPrepared
    /// calls back here to play. Otherwise it plays the player if it is stopped and opens a
    /// one-second polling window for the frame texture.
    /// </summary>
    public void StartPlayback()
    {
        if (!vp) return;
        if (!vp.isPrepared) { vp.Prepare(); return; }
        if (!vp.isPlaying) vp.Play();
        bindPollDeadline = Time.time + 1f;
        TryBind();
    }

    void TryBind()
    {
        if (!vp) return;
        Texture t = vp.texture;
        // The casts to object compare references and bypass Unity's overloaded ==, so only a
        // different texture instance causes a rebind; a null or destroyed texture fails the !t
        // test.
        if (!t || (object)t == (object)currentTex) return;
        currentTex = t;
        BindTextures(currentTex);
    }

    /// <summary>
    /// Gives the content the mask's pixel bounding box as its position and size. Only this path
    /// sets sizedFromMask, which lets UpdateTransformForVideoAspect refit that size later.
    /// </summary>
    void ApplyDefaultPixelSize()
    {
        // If user explicitly set sizes in Inspector/ContentTransformData, honor them.
        if (transformData != null &&
            (transformData.widthPx > 0f || transformData.heightPx > 0f))
            return;

        // Otherwise, use the mask bounding box in pixel space
        Vector2 maskXY;   // min corner (x, y)
        Vector2 maskWH;   // size (width, height)

        if (!TryGetMaskPixelRect(out maskXY, out maskWH))
            return; // nothing to do; keep previous behavior (whatever scale the renderer has)

        sizedFromMask = true;
        var data = new ContentTransformData
        {
            x = maskXY.x,   // left edge in mask pixels
            y = maskXY.y,   // bottom edge in mask pixels
            widthPx = maskWH.x,   // mask width in pixels
            heightPx = maskWH.y,   // mask height in pixels
            scaleX = 1f,
            scaleY = 1f,
            rotationDeg = 0f
        };

        SetTransform(data, true);
    }


    /// <summary>
    /// Fits the video inside the mask box keeping its aspect and centres it, e.g. a 16:9 video in a
    /// 400x400 mask becomes 400x225 at y offset 87.5. A size set before init is left as it is.
    /// </summary>
    void UpdateTransformForVideoAspect()
    {
        if (!sizedFromMask || transformData == null ||
            (transformData.widthPx <= 0f && transformData.heightPx <= 0f))
            return;

        Vector2 maskXY;
        Vector2 maskWH;

        if (!TryGetMaskPixelRect(out maskXY, out maskWH))
            return;

        var tex = vp != null ? vp.texture : null;
        if (tex == null || tex.height <= 0)
            return;

        float videoAspect = tex.width / (float)tex.height;
        float maskAspect = maskWH.x / Mathf.Max(1f, maskWH.y);

        float newW, newH;

        // A mask wider than the video fills the mask's height and centres the video horizontally:
        // a 640x480 video in an 800x400 mask becomes 533.3x400 at x offset 133.3.
        if (maskAspect > videoAspect)
        {
            newH = maskWH.y;
            newW = newH * videoAspect;
        }
        else
        {
            newW = maskWH.x;
            newH = newW / Mathf.Max(0.000001f, videoAspect);
        }

        transformData.widthPx = newW;
        transformData.heightPx = newH;

        transformData.x = maskXY.x + (maskWH.x - newW) * 0.5f;
        transformData.y = maskXY.y + (maskWH.y - newH) * 0.5f;

        SetTransform(transformData, true);
    }



    void OnVideoError(VideoPlayer _, string msg)
    {
        Debug.LogError($"[ContentVideo:{id}] Video error: {msg}");
    }

    /// <summary>
    /// Switches to URL playback even after a clip Init and keeps the existing handlers, so
    /// OnPrepared refits the size to the new video when sizedFromMask is set. Playback starts from
    /// OnPrepared if the player is not yet prepared.
    /// </summary>
    public void SetSource(string videoPathOrUrl)
    {
        if (!vp) return;
        vp.source = VideoSource.Url;
        vp.url = NormalizeVideoUrl(videoPathOrUrl);
        vp.Prepare();
        StartPlayback();
    }

    public void Play() { if (vp) { if (!vp.isPrepared) vp.Prepare(); vp.Play(); } }
    public void Pause() { if (vp) vp.Pause(); }
    public void SetLoop(bool loop) { if (vp) vp.isLooping = loop; }
    /// <summary>
    /// Also writes playbackSpeed, because otherwise LateUpdate would set the player back to the old
    /// field value on the next frame. Only the 0.01 floor applies here, not the Inspector's 2.0
    /// cap.
    /// </summary>
    public void SetSpeed(float speed) { if (!vp) return; playbackSpeed = Mathf.Max(0.01f, speed); vp.playbackSpeed = playbackSpeed; }
    public void SetTime(float timeSec) { if (!vp) return; vp.time = Mathf.Max(0f, timeSec); }
}
