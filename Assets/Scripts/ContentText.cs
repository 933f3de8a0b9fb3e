/*
 * Renders TextMeshPro text into an offscreen RenderTexture and hands that texture to BindTextures
 * as the content's image. EnsureRTPipeline builds a hidden root with a world-space canvas, a TMP
 * label and a disabled orthographic camera, all on one offscreen layer. Each LateUpdate compares
 * state with the _last snapshot, and a change or RequestRedraw sets _dirty. RenderIsolatedOnce
 * then resizes the texture, copies state into TMP and renders once. The static s_all list is
 * shared by every instance, so a render can hide the other instances' canvases, which sit on the
 * same layer, until the next frame.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ContentText : ContentBase
{
    /// <summary>
    /// Lower bounds for the pixel size ApplyDefaultPixelSize picks; a smaller fitted size is scaled
    /// up uniformly until both reach at least these.
    /// </summary>
    public const float DefaultMinWidthPx = 200f;
    public const float DefaultMinHeightPx = 100f;

    // ---------------- State ----------------
    [Header("Text Settings")]
    public TextState state = TextState.Default;

    [Serializable]
    public struct TextState
    {
        [TextArea] public string text;
        public TMP_FontAsset font;
        public int fontSize;
        public Color color;
        public TextAlignmentOptions alignment;

        public bool autoSize;
        public int autoMin;
        public int autoMax;

        public bool wrap;

        public int rtWidth;
        public int rtHeight;
        public FilterMode filterMode;
        public Color clear; // RT clear color (alpha 0)

        /// <summary>
        /// Offsets of the TMP rect from the canvas edges; with ConstantPixelSize and a canvas sized
        /// to the RT, they amount to texture pixels.
        /// </summary>
        public int padL, padR, padT, padB; // padding inside RT

        public static TextState Default => new TextState
        {
            text = "Hello, Garradex!",
            font = null,
            fontSize = 64,
            color = Color.white,
            alignment = TextAlignmentOptions.Center,
            autoSize = false,
            autoMin = 24,
            autoMax = 128,
            wrap = true,
            rtWidth = 1024,
            rtHeight = 512,
            filterMode = FilterMode.Bilinear,
            clear = Color.clear,
            padL = 16,
            padR = 16,
            padT = 16,
            padB = 16
        };
    }

    [Header("Offscreen Rendering")]
    [Tooltip("Layer name for hidden Canvas/Camera so the main camera won't render them.")]
    [SerializeField] private string offscreenLayerName = "GarradexOffscreenUI";
    /// <summary>
    /// When set, EnsureOffscreenLayer clears the offscreen layer's bit from Camera.main's culling
    /// mask, and that change stays on the camera after this component is gone.
    /// </summary>
    [SerializeField] private bool excludeOffscreenLayerFromMainCamera = true;
    // ---------------- Singleton registry ----------------
    static readonly List<ContentText> s_all = new List<ContentText>();

    /// <summary>
    /// Each enabled instance is added once; _registered records that this instance added itself, so
    /// OnDisable removes only what it added.
    /// </summary>
    void OnEnable() { if (!s_all.Contains(this)) { s_all.Add(this); _registered = true; } }
    void OnDisable() { if (_registered) { s_all.Remove(this); _registered = false; } }

    /// <summary>
    /// Removal is guarded again, so it is harmless after OnDisable; the RenderTexture is released
    /// and destroyed, and destroying rtRoot also destroys the camera, canvas and TMP children.
    /// </summary>
    protected override void OnDestroy()
    {
        if (_registered) { s_all.Remove(this); _registered = false; }

        if (textRT != null)
        {
            textRT.Release();
            Destroy(textRT);
        }
        if (rtRoot) Destroy(rtRoot);
        base.OnDestroy();
    }

    // ---------------- Internals ----------------
    const string kRootName = "__TextRT";

    RenderTexture textRT;
    GameObject rtRoot;
    Camera rtCam;
    Canvas canvas;
    TMP_Text tmp;

    /// <summary>
    /// Copy of state at the last sync; DetectChanges compares against it field by field.
    /// </summary>
    TextState _last;
    /// <summary>
    /// Starts true so the first LateUpdate renders even if state never changes.
    /// </summary>
    bool _dirty = true;
    bool _registered = false;
    int _offscreenLayer = -1;

    // ---------------- Public API ----------------
    public override void Init(string id, Mask mask)
    {
        // The layer is resolved first so every created object and both culling masks use it, and
        // the pipeline is built before ApplyAllToTMP and BindRTToShader, which need tmp and
        // textRT.
        base.Init(id, mask);
        EnsureOffscreenLayer();
        EnsureRTPipeline();
        ApplyDefaultPixelSize();  // use transformData + mask if empty
        ApplyAllToTMP();      // set text/style initially
        BindRTToShader();     // push RT into baseColor
        MarkDirty();
    }

    public void Init(string id, Mask mask, TextState incoming)
    {
        // _last equals the incoming state, so the first DetectChanges reports no change; the first
        // render still happens because Init calls MarkDirty.
        state = incoming;   // copy into creation (or configure directly afterwards)
        _last = state;
        Init(id, mask);
    }

    /// <summary>
    /// The size check repeats each frame while transformData is null or has no width and height,
    /// and default sizing waits until the mask reports a size.
    /// </summary>
    protected void LateUpdate()
    {
        // Late resize check (e.g., if transformData arrived after first frame)
        if (transformData == null || (transformData.widthPx <= 0f && transformData.heightPx <= 0f))
        {
            // If we now have a mask size, populate transformData once
            if (TryGetMaskPixelSize(out _))
                ApplyDefaultPixelSize();
        }

        // detect changes to state and sync
        if (DetectChanges()) MarkDirty();

        // The flag is cleared before the coroutine starts, so one dirty period gives one render
        // and later changes start another.
        if (_dirty)
        {
            _dirty = false;
            StartCoroutine(RenderIsolatedOnce());
        }
    }

    /// <summary>
    /// The render runs synchronously before the yield; the yield keeps the other canvases hidden
    /// until the next frame, after which only the canvases this call disabled are re-enabled.
    /// </summary>
    System.Collections.IEnumerator RenderIsolatedOnce()
    {
        EnsureRTSize();
        ApplyAllToTMP();
        // The mesh is rebuilt now, or the camera below would capture the text as it was.
        if (tmp) tmp.ForceMeshUpdate();

        // A pooled list avoids allocating on every render; it returns to the pool after the
        // canvases are restored.
        var toggled = ListPool<Canvas>.Get();
        for (int i = 0; i < s_all.Count; i++)
        {
            var other = s_all[i];
            if (other == null || other == this) continue;
            if (other.canvas && other.canvas.enabled)
            {
                other.canvas.enabled = false;
                toggled.Add(other.canvas);
            }
        }

        // Another instance rendering earlier this frame may have hidden this canvas.
        if (canvas) canvas.enabled = true;
        // rtCam is disabled, so it draws only here; its culling mask covers the shared offscreen
        // layer, so any other enabled canvas on that layer would land in this texture.
        if (rtCam) rtCam.Render();

        yield return null;

        for (int i = 0; i < toggled.Count; i++)
            if (toggled[i]) toggled[i].enabled = true;
        ListPool<Canvas>.Release(toggled);
    }

    public void RequestRedraw() => MarkDirty();

    void MarkDirty() => _dirty = true;

    /// <summary>
    /// When a field differs, _last takes a full copy of the struct, so each change is reported once
    /// and later calls return false until state changes again.
    /// </summary>
    bool DetectChanges()
    {
        bool changed =
            state.text != _last.text ||
            state.font != _last.font ||
            state.fontSize != _last.fontSize ||
            state.color != _last.color ||
            state.alignment != _last.alignment ||
            state.autoSize != _last.autoSize ||
            state.autoMin != _last.autoMin ||
            state.autoMax != _last.autoMax ||
            state.wrap != _last.wrap ||
            state.rtWidth != _last.rtWidth ||
            state.rtHeight != _last.rtHeight ||
            state.filterMode != _last.filterMode ||
            state.clear != _last.clear ||
            state.padL != _last.padL ||
            state.padR != _last.padR ||
            state.padT != _last.padT ||
            state.padB != _last.padB;

        if (changed) _last = state;
        return changed;
    }

    // ---------------- Pipeline ----------------
    void EnsureOffscreenLayer()
    {
        _offscreenLayer = LayerMask.NameToLayer(offscreenLayerName);
        if (_offscreenLayer < 0)
        {
            // Fallback choose a far layer index if missing
            _offscreenLayer = 31; // last built-in user layer; ensure not used for physics in your project
            Debug.LogWarning($"[ContentText:{id}] Layer '{offscreenLayerName}' not found. Using layer {_offscreenLayer}. " +
                             "Create it and remove from main camera culling.");
        }

        if (excludeOffscreenLayerFromMainCamera && Camera.main)
        {
            int mask = Camera.main.cullingMask;
            // Only this layer's bit is cleared; for layer 31, 1 << 31 is int.MinValue and its
            // complement keeps bits 0 to 30.
            mask &= ~(1 << _offscreenLayer);
            Camera.main.cullingMask = mask;
        }
    }

    void EnsureRTPipeline()
    {
        if (rtRoot != null) return;

        // Root
        rtRoot = new GameObject(kRootName)
        {
            hideFlags = HideFlags.DontSave // editor-only convenience; at runtime Destroy still works
        };
        rtRoot.transform.SetParent(transform, false);
        // The root has no children yet, so each child below gets its layer set as it is created.
        SetLayerRecursively(rtRoot, _offscreenLayer);

        // RT
        textRT = CreateRT(state.rtWidth, state.rtHeight, state.filterMode);

        // Camera
        var camGO = new GameObject("__TextRT_Camera");
        camGO.transform.SetParent(rtRoot.transform, false);
        SetLayerRecursively(camGO, _offscreenLayer);
        rtCam = camGO.AddComponent<Camera>();

        rtCam.orthographic = true;
        rtCam.nearClipPlane = -10f;
        rtCam.farClipPlane = 10f;
        rtCam.clearFlags = CameraClearFlags.SolidColor;
        rtCam.backgroundColor = state.clear;
        rtCam.targetTexture = textRT;
        rtCam.allowMSAA = false;
        // Disabled so Unity never renders it on its own; RenderIsolatedOnce calls Render
        // explicitly.
        rtCam.enabled = false;

        rtCam.cullingMask = 1 << _offscreenLayer;

        // Avoid render-stack asserts: the offscreen camera is not overlay
        var cameraData = rtCam.gameObject.GetComponent<UniversalAdditionalCameraData>();
        if (!cameraData) cameraData = rtCam.gameObject.AddComponent<UniversalAdditionalCameraData>();
        cameraData.renderPostProcessing = false; // fine for pure UI/text

        // Canvas + TMP
        var canvasGO = new GameObject("__TextRT_Canvas");
        canvasGO.transform.SetParent(rtRoot.transform, false);
        SetLayerRecursively(canvasGO, _offscreenLayer);

        canvas = canvasGO.AddComponent<Canvas>();
        // With ConstantPixelSize and sizeDelta equal to the RT size, the canvas spans rtWidth by
        // rtHeight world units, which UpdateCameraOrtho fits exactly into the camera view.
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = rtCam;
        canvas.sortingOrder = 0;

        var scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

        var crt = canvas.GetComponent<RectTransform>();
        crt.sizeDelta = new Vector2(state.rtWidth, state.rtHeight);

        // TMP
        var tmpGO = new GameObject("__TMP");
        tmpGO.transform.SetParent(canvasGO.transform, false);
        SetLayerRecursively(tmpGO, _offscreenLayer);

        tmp = tmpGO.AddComponent<TextMeshProUGUI>();
        var rt = tmp.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(state.padL, state.padB);
        rt.offsetMax = new Vector2(-state.padR, -state.padT);

        // Center & z
        canvasGO.transform.localPosition = Vector3.zero;
        rtCam.transform.localPosition = new Vector3(0f, 0f, -1f);

        UpdateCameraOrtho();
    }

    void EnsureRTSize()
    {
        if (!textRT) return;
        // The texture is recreated only when size or filter differ; the camera target, canvas
        // size, ortho size and shader binding then follow the new texture.
        if (textRT.width != state.rtWidth || textRT.height != state.rtHeight || textRT.filterMode != state.filterMode)
        {
            textRT.Release();
            Destroy(textRT);
            textRT = CreateRT(state.rtWidth, state.rtHeight, state.filterMode);

            if (rtCam) rtCam.targetTexture = textRT;
            if (canvas) canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(state.rtWidth, state.rtHeight);

            UpdateCameraOrtho();
            BindRTToShader();
        }
    }

    RenderTexture CreateRT(int w, int h, FilterMode filter)
    {
        // Non-positive sizes fall back to 512 by 256; state keeps its own values.
        if (w <= 0) w = 512;
        if (h <= 0) h = 256;

        // ARGB32 keeps the alpha of the clear color, so areas without text stay transparent; 24 is
        // the depth buffer's bit count.
        var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
        {
            name = $"ContentTextRT_{w}x{h}",
            filterMode = filter,
            wrapMode = TextureWrapMode.Clamp,
            useMipMap = false,
            autoGenerateMips = false
        };
        rt.Create();
        return rt;
    }

    void UpdateCameraOrtho()
    {
        if (!rtCam) return;
        // This is half the texture height in world units. For 1024 by 512, size 256 shows 512
        // units tall and, at the RT's 2:1 aspect, 1024 wide, giving one unit per canvas pixel.
        rtCam.orthographicSize = state.rtHeight * 0.5f;
        rtCam.backgroundColor = state.clear;
    }

    void ApplyAllToTMP()
    {
        if (!tmp) return;

        tmp.text = state.text;
        if (state.font) tmp.font = state.font;
        tmp.fontSize = state.fontSize;
        tmp.color = state.color;
        tmp.alignment = state.alignment;

        tmp.enableAutoSizing = state.autoSize;
        tmp.fontSizeMin = state.autoMin;
        tmp.fontSizeMax = state.autoMax;

        tmp.textWrappingMode = state.wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;

        var rt = tmp.rectTransform;
        rt.offsetMin = new Vector2(state.padL, state.padB);
        rt.offsetMax = new Vector2(-state.padR, -state.padT);
    }

    void BindRTToShader()
    {
        BindTextures(textRT);
    }

    /// <summary>
    /// Runs only while transformData has no width and no height. Example: a 300x600 mask and a
    /// 1024x512 RT give rtAspect 2 and maskAspect 0.5, so w = 300, h = 150, uprez = 1, and y is
    /// offset by 225 to center. A 100x400 mask gives 100x50 and uprez 2, so 200x100 with x =
    /// maskPos.x - 50, wider than the mask.
    /// </summary>
    void ApplyDefaultPixelSize()
    {
        if (transformData != null)
        {
            if (transformData.widthPx > 0f || transformData.heightPx > 0f)
            {
                return;
            }
        }

        if (!TryGetMaskPixelRect(out var maskPos, out var maskSize)) return;

        const float minW = DefaultMinWidthPx;  // px
        const float minH = DefaultMinHeightPx; // px

        float rtAspect = state.rtHeight > 0 ? (float)state.rtWidth / state.rtHeight : 1f;
        float maskAspect = maskSize.x / Mathf.Max(1f, maskSize.y);

        float w, h;
        // The RT aspect is fitted inside the mask: a wider mask is limited by its height, a taller
        // one by its width.
        if (maskAspect > rtAspect) { h = maskSize.y; w = h * rtAspect; }
        else { w = maskSize.x; h = w / Mathf.Max(1e-6f, rtAspect); }

        float uprez = Mathf.Max(minW / Mathf.Max(1e-6f, w),
                                minH / Mathf.Max(1e-6f, h),
                                1f);
        w *= uprez; h *= uprez;

        ContentTransformData t = new ContentTransformData
        {
            x = maskPos.x + (maskSize.x - w) * 0.5f,
            y = maskPos.y + (maskSize.y - h) * 0.5f,
            widthPx = w,
            heightPx = h,
            scaleX = 1f,
            scaleY = 1f,
            rotationDeg = 0f
        };
        SetTransform(t, forceUpdate: true);
    }

    // ---------------- Convenience setters (optional) ----------------
    public void SetText(string text)
    {
        state.text = text ?? string.Empty;
        RequestRedraw();
    }

    public void SetStyle(TMP_FontAsset font, int? fontSize, Color color,
                         TextAlignmentOptions alignment, bool? bold, bool? italic, float? lineHeight)
    {
        if (font != null) state.font = font;
        if (fontSize.HasValue) state.fontSize = fontSize.Value;
        state.color = color;
        state.alignment = alignment;
        RequestRedraw();
    }

    static void SetLayerRecursively(GameObject go, int layer)
    {
        go.layer = layer;
        var t = go.transform;
        for (int i = 0; i < t.childCount; i++) SetLayerRecursively(t.GetChild(i).gameObject, layer);
    }

    // ---------------- tiny pool for loops ----------------
    static class ListPool<T>
    {
        /// <summary>
        /// There is one stack per T, shared by every instance; Release clears a list before pushing
        /// it, so Get always returns an empty list.
        /// </summary>
        static readonly Stack<List<T>> pool = new Stack<List<T>>();
        public static List<T> Get() => pool.Count > 0 ? pool.Pop() : new List<T>(8);
        public static void Release(List<T> list) { list.Clear(); pool.Push(list); }
    }
}
