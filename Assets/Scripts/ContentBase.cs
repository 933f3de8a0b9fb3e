/*
 * Draws one piece of content as a unit quad parented to its mask quad, converting the content's
 * pixel-space placement into the mask quad's local coordinates. Init stores the id and mask, and
 * UpdateMaskData then reapplies the stored transform, which reads the mask's pixel box from its
 * texture and caches it per texture. Look settings are kept in fields and pushed to the renderer's
 * material as shader properties. The setters can apply a value without storing it when saveToModel
 * is false. Materials this component sets are owned by it and destroyed on replacement or
 * destruction.
 */
using UnityEngine;
using GarraDex.Assets.Public;

/// <summary>
/// A quad placed inside a mask. transformData is in mask pixel units (origin bottom-left of the mask
/// texture); the quad is a child of the mask quad, which covers the mask's bounding box.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class ContentBase : MonoBehaviour
{
    [Header("Identity")]
    public string id;
    public Mask MaskRef;
    public ContentTransformData transformData;

    [Header("Look")]
    public bool visible = true;
    public float opacity = 1f;
    public BlendMode blendMode = BlendMode.Normal;
    public ContentHslData hsl = ContentHslData.Neutral();

    protected MeshRenderer _meshRenderer;
    Material _ownMaterial;
    Texture2D _rectUvTexture;
    Rect _rectUv;

    void Awake() => EnsureRenderer();

    /// <summary>
    /// Can be called repeatedly and before Awake; Init and Mat call it too, so setters work on a
    /// fresh component. A missing mesh gets Mask's unit quad, and a missing material gets a new one
    /// from the ContentInMask shader.
    /// </summary>
    void EnsureRenderer()
    {
        if (_meshRenderer) return;
        var mf = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        _meshRenderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        if (!mf.sharedMesh) mf.sharedMesh = Mask.UnitQuad();
        if (_meshRenderer.sharedMaterial == null)
            SetMaterial(new Material(Shader.Find("Garradex/ContentInMask")));
    }

    public virtual void Init(string id, Mask mask)
    {
        this.id = id;
        EnsureRenderer();
        SetMask(mask);
    }

    public void SetMask(Mask mask) => UpdateMaskData(mask);

    // Called when the mask (or its texture/order) changes: re-place the quad on the mask's rect.
    public void UpdateMaskData(Mask mask)
    {
        MaskRef = mask;
        SetTransform(null, true);
    }

    /// <summary>
    /// With a non-null transform, returns early when it equals the stored one unless forced, and
    /// otherwise stores newTransform.Clone(). With null it only reapplies the stored transform,
    /// which is how UpdateMaskData re-places the quad.
    /// </summary>
    public virtual void SetTransform(ContentTransformData newTransform = null, bool forceUpdate = false)
    {
        if (!ReferenceEquals(newTransform, null))
        {
            if (!forceUpdate && newTransform == transformData) return;
            transformData = newTransform.Clone();
        }
        ApplyTransform(transformData);
    }

    /// <summary>
    /// With saveToModel false the data only moves the quad and transformData is kept, so a later
    /// SetTransform(null, true) restores the stored placement.
    /// </summary>
    public void SetTransform(ContentTransformData data, bool forceUpdate = false, bool saveToModel = true)
    {
        if (saveToModel) SetTransform(data, forceUpdate);
        else ApplyTransform(data);
    }

    void ApplyTransform(ContentTransformData t)
    {
        // Without transform data or a usable mask pixel box nothing changes, and the quad stays
        // where it was.
        if (ReferenceEquals(t, null) || !TryGetMaskPixelRect(out var maskPos, out var maskSize)) return;
        // A zero size means "not set": the content then covers the mask's box.
        float w = (t.widthPx > 0f ? t.widthPx : maskSize.x) * t.scaleX;
        float h = (t.heightPx > 0f ? t.heightPx : maskSize.y) * t.scaleY;
        // Example: mask box at (100,50) sized 200x100, t at (100,50) with zero size and scale 1
        // gives w=200, h=100 and centre (200,100), hence local position (0,0) and local scale
        // (1,1), exactly covering the mask quad.
        float cx = t.x + w * 0.5f, cy = t.y + h * 0.5f;
        // Local coordinates run from -0.5 to 0.5 across the mask quad, so the centre's offset
        // inside the box is divided by the box size and shifted by a half; t.x and t.y are the
        // content's bottom-left corner.
        transform.localPosition = new Vector3((cx - maskPos.x) / maskSize.x - 0.5f, (cy - maskPos.y) / maskSize.y - 0.5f, transform.localPosition.z);
        transform.localRotation = Quaternion.Euler(0f, 0f, t.rotationDeg);
        // A flip negates the scale on that axis, mirroring the quad.
        transform.localScale = new Vector3(w / maskSize.x * (t.flipX ? -1f : 1f), h / maskSize.y * (t.flipY ? -1f : 1f), 1f);
    }

    public void SetVisible(bool value, bool saveToModel = true)
    {
        // With saveToModel false only the renderer is toggled, and the visible field keeps its
        // value.
        if (saveToModel) visible = value;
        EnsureRenderer();
        _meshRenderer.enabled = value;
    }

    public void SetOpacity(float value, bool saveToModel = true)
    {
        // Clamped to 0..1 before it is stored or sent, so 1.5 becomes 1.
        value = Mathf.Clamp01(value);
        if (saveToModel) opacity = value;
        Mat()?.SetFloat("_Opacity", value);
    }

    public void SetBlendMode(BlendMode value, bool saveToModel = true)
    {
        if (saveToModel) blendMode = value;
        // The shader receives the enum's integer value, e.g. Screen as 3.
        Mat()?.SetFloat("_BlendMode", (int)value);
    }

    public void SetHslData(ContentHslData value, bool saveToModel = true)
    {
        if (saveToModel) hsl = value;
        var m = Mat();
        if (m == null) return;
        m.SetFloat("_Hue", value.hueDeg);
        m.SetFloat("_Sat", value.sat);
        m.SetFloat("_Light", value.light);
        m.SetFloat("_Colorize", value.colorize ? 1f : 0f);
    }

    public void BindTextures(Texture tex)
    {
        Mat()?.SetTexture("_BaseMap", tex);
    }

    // The mask's bounding box in mask texture pixels, as Mask fits its quad to it.
    public bool TryGetMaskPixelRect(out Vector2 pos, out Vector2 size)
    {
        pos = size = Vector2.zero;
        var tex = MaskRef != null ? MaskRef.maskTexture : null;
        if (tex == null) return false;
        // The box is recomputed only when the mask texture reference changes; an empty box falls
        // back to the whole texture.
        if (_rectUvTexture != tex)
        {
            _rectUv = Mask.ComputeAabbUv(tex);
            if (_rectUv.width <= 0f || _rectUv.height <= 0f) _rectUv = new Rect(0f, 0f, 1f, 1f);
            _rectUvTexture = tex;
        }
        // Converts the UV box to pixels, e.g. UV x 0.25 and width 0.5 on a 400-pixel-wide texture
        // give x 100 and width 200.
        pos = new Vector2(_rectUv.x * tex.width, _rectUv.y * tex.height);
        size = new Vector2(_rectUv.width * tex.width, _rectUv.height * tex.height);
        return size.x > 0f && size.y > 0f;
    }

    public bool TryGetMaskPixelSize(out Vector2 size)
    {
        return TryGetMaskPixelRect(out _, out size);
    }

    // World units per mask pixel, from the mask quad's world size over its pixel box.
    public bool TryGetWorldPerPixel(Mask mask, out Vector2 worldPerPixel)
    {
        worldPerPixel = Vector2.zero;
        Vector2 size;
        if (mask == null) return false;
        // The current mask reuses the cached box; any other mask gets its box computed fresh, with
        // the same whole-texture fallback.
        if (mask == MaskRef) { if (!TryGetMaskPixelRect(out _, out size)) return false; }
        else
        {
            if (mask.maskTexture == null) return false;
            Rect uv = Mask.ComputeAabbUv(mask.maskTexture);
            if (uv.width <= 0f || uv.height <= 0f) uv = new Rect(0f, 0f, 1f, 1f);
            size = new Vector2(uv.width * mask.maskTexture.width, uv.height * mask.maskTexture.height);
        }
        Vector3 s = mask.transform.lossyScale;
        // Example: a lossy scale of 2x1 over a 200x100 box gives 0.01 world units per pixel on
        // both axes; Abs keeps flipped masks positive.
        worldPerPixel = new Vector2(Mathf.Abs(s.x) / size.x, Mathf.Abs(s.y) / size.y);
        return worldPerPixel.x > 0f && worldPerPixel.y > 0f;
    }

    // Swaps in the effect's freshly loaded material, keeping opacity, blend mode and HSL.
    protected void LoadEffect(string effectId)
    {
        // A missing effect only logs a warning and leaves the current material in place.
        Material material = EffectAssetLoader.LoadEffectMaterial(effectId);
        if (material == null)
        {
            Debug.LogWarning($"[Content:{id}] Effect '{effectId}' could not be loaded.");
            return;
        }
        EnsureRenderer();
        SetMaterial(material);
    }

    void SetMaterial(Material mat)
    {
        // Only a material this component set earlier is destroyed; a material the renderer already
        // had when the component woke is left alone.
        if (_ownMaterial) Destroy(_ownMaterial);
        _ownMaterial = mat;
        _meshRenderer.sharedMaterial = mat;
        // These must follow the sharedMaterial assignment, since each setter writes to whatever
        // Mat() returns.
        SetOpacity(opacity, false);
        SetBlendMode(blendMode, false);
        SetHslData(hsl, false);
    }

    Material Mat()
    {
        EnsureRenderer();
        // sharedMaterial lets the owned material be changed directly, without Unity creating a
        // separate instance per renderer.
        return _meshRenderer.sharedMaterial;
    }

    protected virtual void OnDestroy()
    {
        // Releases the material this component created or loaded; any other material is left
        // alone.
        if (_ownMaterial) Destroy(_ownMaterial);
    }
}
