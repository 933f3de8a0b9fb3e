using UnityEngine;
using System.Collections.Generic;
using System;
using System.Globalization;
using GarraDex.Assets.Public;
using Newtonsoft.Json.Linq;

/// <summary>
/// Component for a shader effect placed inside a mask; with the category "scan" it ignores incoming
/// transforms and always fills the camera view.
/// </summary>
[DisallowMultipleComponent]
public class ContentEffect : ContentBase
{
    public string effectId;

    private string _effectCategory = null;
    public string effectCategory => _effectCategory;

    private bool _isScanEffect = false;

    /// <summary>
    /// Initialize with immediate effect application - the recommended way to set up effects
    /// </summary>
    public void Init(string id, Mask mask, string effectDirectoryName, SceneData sceneData)
    {
        base.Init(id, mask);
        SetEffect(effectDirectoryName, sceneData); // Apply the effect immediately after base initialization
    }
    
    /// <summary>
    /// Set the effect directly with all required data
    /// </summary>
    public void SetEffect(string effectDirectoryName, SceneData sceneData)
    {
        // A blank directory name or missing scene data leaves the current effect, effectId and
        // category untouched.
        if (String.IsNullOrWhiteSpace(effectDirectoryName) || sceneData == null) return;
        
        // Another effect brings its own category, so the old one is dropped and the library asked.
        if (effectId != effectDirectoryName) SetEffectCategory(null);
        effectId = effectDirectoryName;
        
        // Step 1: Load the effect material
        LoadEffect(effectDirectoryName);
        
        // Step 2: Apply scene data textures to shader
        ApplySceneData(sceneData);

        // Step 3: Resolve category (once per effect assignment) - non-fatal on failure
        ResolveAndApplyCategory();
    }

    /// <summary>
    /// Blank or whitespace input clears the category to null; otherwise it is trimmed, and "scan"
    /// matches case-insensitively.
    /// </summary>
    public void SetEffectCategory(string category)
    {
        _effectCategory = string.IsNullOrWhiteSpace(category) ? null : category.Trim();
        _isScanEffect = string.Equals(_effectCategory, "scan", StringComparison.OrdinalIgnoreCase);
        if (_isScanEffect)
        {
            // Ensure recompute right away after category assignment.
            ApplyScanEffectTransform();
        }
    }

    public override void SetTransform(ContentTransformData newTransform = null, bool forceUpdate = false)
    {
        // Scan effects always recompute from the camera and mask, so the transform passed in is
        // dropped, even with forceUpdate.
        if (_isScanEffect)
        {
            ApplyScanEffectTransform();
            return;
        }

        base.SetTransform(newTransform, forceUpdate);
    }

    public void SetParam(string key, object value)
    {
        // Writes go to the shared material, so every renderer sharing that material sees the
        // change.
        if (string.IsNullOrWhiteSpace(key) || _meshRenderer == null || _meshRenderer.sharedMaterial == null)
            return;

        Material mat = _meshRenderer.sharedMaterial;

        // Handle Newtonsoft.Json JToken types
        if (value is JToken jToken)
        {
            // A JSON token is unwrapped to a plain CLR value first, so JSON numbers and strings
            // reach the type branches below.
            value = jToken.ToObject<object>();
        }

        if (value is bool b)
        {
            // Shaders take no bool, so true and false become 1 and 0 as a float property.
            mat.SetFloat(key, b ? 1f : 0f);
        }
        else if (value is int i)
        {
            mat.SetFloat(key, (float)i);
        }
        else if (value is long l)
        {
            // JSON integers unwrap to long.
            mat.SetFloat(key, (float)l);
        }
        else if (value is float f)
        {
            mat.SetFloat(key, f);
        }
        else if (value is double d)
        {
            // Doubles are narrowed to float, losing precision beyond float range.
            mat.SetFloat(key, (float)d);
        }
        else if (value is Vector2 v2)
        {
            mat.SetVector(key, v2);
        }
        else if (value is Vector3 v3)
        {
            mat.SetVector(key, v3);
        }
        else if (value is Vector4 v4)
        {
            mat.SetVector(key, v4);
        }
        else if (value is Color c)
        {
            mat.SetColor(key, c);
        }
        else if (value is string str)
        {
            // Try parse color first (#RRGGBBAA or named colors)
            if (ColorUtility.TryParseHtmlString(str, out Color parsed))
            {
                // A string that parses as a colour wins, so a numeric-looking string is only tried
                // as a float when colour parsing fails.
                mat.SetColor(key, parsed);
            }
            else if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float fval))
            {
                // Numbers are read with a dot decimal whatever the device's locale; values matching
                // no branch are silently ignored.
                mat.SetFloat(key, fval);
            }
        }
    }

    public void SetParams(Dictionary<string, object> parameters)
    {
        if (parameters == null) return;
        foreach (var kv in parameters)
        {
            SetParam(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// A category already set for this effect is kept and only re-applied; the library is asked
    /// only while none is set.
    /// </summary>
    void ResolveAndApplyCategory()
    {
        if (!string.IsNullOrWhiteSpace(_effectCategory))
        {
            _isScanEffect = string.Equals(_effectCategory, "scan", StringComparison.OrdinalIgnoreCase);
            if (_isScanEffect)
            {
                ApplyScanEffectTransform();
            }
            return;
        }

        // Try to resolve from ContentLibrary; if not available or throws, ignore (non-fatal)
        try
        {
            // Any exception from the library lookup is swallowed, leaving the effect uncategorised
            // rather than failing SetEffect.
            ContentLibrary.Initialize(Application.persistentDataPath);
            string category = ContentLibrary.Instance.GetEffectCategory(effectId);
            if (!string.IsNullOrWhiteSpace(category))
            {
                SetEffectCategory(category);
            }
        }
        catch
        {
            // ignore - this method is extra-safe on failures
        }
    }

    void ApplyScanEffectTransform()
    {
        // Without a mask, a usable camera, or a world-per-pixel measure, the transform is left as
        // it was.
        if (MaskRef == null)
            return;

        Camera cam = MaskRef.cameraRef != null ? MaskRef.cameraRef : Camera.main;
        if (cam == null || cam.pixelWidth <= 0 || cam.pixelHeight <= 0)
            return;

        Vector2 worldPerPixel;
        if (!TryGetWorldPerPixel(MaskRef, out worldPerPixel))
            return;

        Vector3 maskScale = MaskRef.transform.localScale;
        // A near-zero mask scale is treated as 1 to avoid dividing by zero below.
        float maskScaleX = Mathf.Abs(maskScale.x) > 1e-6f ? maskScale.x : 1f;
        float maskScaleY = Mathf.Abs(maskScale.y) > 1e-6f ? maskScale.y : 1f;

        float desiredWorldW = cam.pixelWidth * worldPerPixel.x;
        float desiredWorldH = cam.pixelHeight * worldPerPixel.y;

        // Local scale is divided by the mask scale so the world size matches the camera; e.g. a
        // 1920 px camera at 0.01 world/px under a mask scaled 2 gives local X 9.6.
        float localScaleX = desiredWorldW / maskScaleX;
        float localScaleY = desiredWorldH / maskScaleY;
        transform.localScale = new Vector3(localScaleX, localScaleY, 1f);

        // Recorded transform data describes a full-view, unrotated, unflipped placement matching
        // the pixel size just applied.
        transformData = new ContentTransformData
        {
            x = 0f,
            y = 0f,
            widthPx = cam.pixelWidth,
            heightPx = cam.pixelHeight,
            scaleX = 1f,
            scaleY = 1f,
            rotationDeg = 0f,
            flipX = false,
            flipY = false
        };

        // Keep its own center on camera center.
        Vector3 maskWorld = MaskRef.transform.position;
        Vector3 camWorld = cam.transform.position;
        // Depth of the mask along the camera's forward axis; a mask behind or at the camera falls
        // back to just past the near clip plane.
        float maskDepth = Vector3.Dot(maskWorld - camWorld, cam.transform.forward);
        if (maskDepth <= 0f)
            maskDepth = Mathf.Max(0.01f, cam.nearClipPlane + 0.01f);

        Vector3 desiredCenterWorld = camWorld + cam.transform.forward * maskDepth;
        Vector3 localPoint = MaskRef.transform.InverseTransformPoint(desiredCenterWorld);
        // Local z is kept so the effect's depth order inside the mask does not change.
        transform.localPosition = new Vector3(localPoint.x, localPoint.y, transform.localPosition.z);
        transform.localRotation = Quaternion.identity;
    }
    
    void ApplySceneData(SceneData sceneData)
    {
        if (_meshRenderer == null || _meshRenderer.sharedMaterial == null || sceneData == null)
            return;

        // Apply core scene textures and resolution
        _meshRenderer.sharedMaterial.SetTexture("_ScanTex", sceneData.scanTexture);
        // Textures are bound even when null, which clears any previous binding for that slot.
        _meshRenderer.sharedMaterial.SetTexture("_DepthTex", sceneData.depthTexture);
        _meshRenderer.sharedMaterial.SetVector("_Resolution",
            new Vector2(sceneData.renderResolution.x, sceneData.renderResolution.y));

        // Apply auxiliary textures if they exist
        if (sceneData.auxImages != null)
        {
            _meshRenderer.sharedMaterial.SetTexture("_RgbCartoonized", sceneData.auxImages.RGB_CARTOONIZED);
            _meshRenderer.sharedMaterial.SetTexture("_EdgeDistance", sceneData.auxImages.EDGE_DISTANCE);
            _meshRenderer.sharedMaterial.SetTexture("_EdgeTrace", sceneData.auxImages.EDGE_TRACE);
            _meshRenderer.sharedMaterial.SetTexture("_Normals", sceneData.auxImages.NORMALS);
        }
    }

}
