/*
 * Keeps a set of screen masks and the content objects parented under them, and turns their
 * priority order into Unity sibling indices, material render queues and stencil references. Masks
 * are held by id in _masks, and _maskOrder gives their priority, with index 0 topmost; each mask
 * add, remove or move ends in RefreshAllOrdering. That method walks the order, sets each mask's
 * sibling index and groupIndex, then restamps its direct content children through
 * ApplyChildrenOrderingForMask and ApplyContentMaterialState. Content is held by id in _content
 * and is created as the first child of its mask. Awake creates the SceneData that UpdateScanData
 * writes and that AddContentEffect hands to effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using TMPro;
using GarraDex.Api.Models;
using GarraDex.Api.Runtime;

/// <summary>
/// A class to manage all masks and content. A scene in a sense.
/// </summary>
public class ContentSceneManager : MonoBehaviour
{
    [Header("Camera to fit screen quads")]
    public Camera targetCamera;

    [Header("Shaders (auto-found if left empty)")]
    public Shader maskShader;

    public SceneData SceneData => _sceneData;

    /// <summary>
    /// SetMaskOrder can leave a mask in this dictionary but out of _maskOrder, and
    /// RefreshAllOrdering then no longer touches it.
    /// </summary>
    private readonly Dictionary<string, Mask> _masks = new();
    /// <summary>
    /// One dictionary covers the content of all masks, so a content id must be unique across the
    /// whole scene, not just within one mask.
    /// </summary>
    private readonly Dictionary<string, ContentBase> _content = new();
    private readonly List<string> _maskOrder = new(); // stencil order
    /// <summary>
    /// Only grows. Its value goes into the mask's GameObject name and its Init call, so a removed
    /// mask never frees its number.
    /// </summary>
    private int _nextGroup = 0;
    private SceneData _sceneData;

    void Awake()
    {
        if (!targetCamera) targetCamera = Camera.main;
        if (!maskShader)
            maskShader = Shader.Find("Garradex/MaskToStencil_Screen");
        _sceneData = new SceneData();
    }

    /// <summary>
    /// Effects created by AddContentEffect receive this same SceneData reference, so they share
    /// whatever textures are stored here.
    /// </summary>
    public void UpdateScanData(Texture2D scanTex, Texture2D depthTex)
    {
        _sceneData.UpdateScanTextures(scanTex, depthTex);
        _sceneData.GenerateAuxImages();
    }

    // Add a new mask at stencil priority 0 by pushing existing ones deeper.
    public Mask AddMask(string id, Texture2D maskImage)
    {
        // A repeated id returns the existing mask unchanged: the new maskImage is ignored and the
        // order list is not touched.
        if (_masks.ContainsKey(id)) return _masks[id];

        int idx = _nextGroup++;
        var go = new GameObject($"Mask_{id}_{idx}");
        go.transform.SetParent(transform, false);

        var mask = go.AddComponent<Mask>();
        mask.Init(id, maskImage, idx, maskShader, targetCamera);

        _masks[id] = mask;
        // Insert at 0 shifts every other mask one deeper; the refresh moves their sibling indices
        // and queues with it.
        _maskOrder.Insert(0, id);  // priority 0
        // Example: with order [a, b], adding c gives [c, a, b], and the refresh sets sibling
        // indices and groupIndex to c=0, a=1, b=2.
        RefreshAllOrdering();
        return mask;
    }

    public bool TryGetMask(string id, out Mask mask) => _masks.TryGetValue(id, out mask);

    /// <summary>
    /// Returns false for an unknown id. Otherwise it destroys the mask together with all content
    /// found beneath it.
    /// </summary>
    public bool RemoveMask(string id)
    {
        if (!_masks.TryGetValue(id, out var mask)) return false;

        // Remove any content that lives under this mask
        var children = mask.GetComponentsInChildren<ContentBase>(true);
        foreach (var c in children)
        {
            if (c != null) _content.Remove(c.id);
            if (c) Destroy(c.gameObject);
        }

        // Unity's Destroy takes effect at the end of the frame. The entries are dropped from the
        // dictionaries right away, so lookups stop finding the mask before the object is gone.
        Destroy(mask.gameObject);
        _masks.Remove(id);
        _maskOrder.Remove(id);

        // The refresh closes the gap: removing a from [c, a, b] leaves [c, b] with groupIndex 0
        // and 1.
        RefreshAllOrdering();
        return true;
    }

    public void ClearAll()
    {
        // A copy is iterated because RemoveMask edits _masks; masks left out of the order go too.
        foreach (var id in _masks.Keys.ToArray())
            RemoveMask(id);
    }

    // ---------- CONTENT ----------

    // Creates a ContentImage as a child GameObject under a given mask.
    public ContentImage AddContentImage(string contentId, string parentMaskId, Texture imageTex)
    {
        // A repeated id logs and returns the existing item. The explicit cast throws
        // InvalidCastException if that id belongs to content of another type.
        if (_content.ContainsKey(contentId))
        {
            Debug.LogError("ContentImage already exists");
            return (ContentImage)_content[contentId];
        }

        // With an unknown mask id, nothing is created and null is returned.
        if (!_masks.TryGetValue(parentMaskId, out var mask))
        {
            Debug.LogError("Mask not found");
            return null;
        }

        var go = new GameObject("ContentImage_" + contentId);
        go.transform.SetParent(mask.transform, false);
        // Index 0 places the new item first among the mask's children, which
        // ApplyChildrenOrderingForMask maps to local queue offset 0.
        go.transform.SetSiblingIndex(0);
        var content = go.AddComponent<ContentImage>();
        content.Init(contentId, mask, imageTex);

        _content[contentId] = content;

        // The null-conditional call does nothing when no DisplayManager instance exists.
        DisplayManager.Instance?.ShowContentCamera();
        return content;
    }

    // Creates a ContentVideo as a child GameObject under a given mask.
    public ContentVideo AddContentVideo(string contentId, string parentMaskId, string videoFile)
    {
        // Unlike the image and effect variants, a repeated id returns the existing item without
        // logging.
        if (_content.ContainsKey(contentId))
        {
            return (ContentVideo)_content[contentId];
        }

        if (!_masks.TryGetValue(parentMaskId, out var mask))
        {
            Debug.LogError("Mask not found");
            return null;
        }

        var go = new GameObject("ContentVideo_" + contentId);
        go.transform.SetParent(mask.transform, false);
        go.transform.SetSiblingIndex(0);
        var content = go.AddComponent<ContentVideo>();
        content.Init(contentId, mask, videoFile);

        _content[contentId] = content;

        DisplayManager.Instance?.ShowContentCamera();
        return content;
    }

    /// <summary>
    /// Works like AddContentVideo but initializes through InitFromUrl. Both variants share one id
    /// space and the same name prefix.
    /// </summary>
    public ContentVideo AddContentVideoFromUrl(string contentId, string parentMaskId, string videoPathOrUrl)
    {
        if (_content.ContainsKey(contentId))
        {
            return (ContentVideo)_content[contentId];
        }

        if (!_masks.TryGetValue(parentMaskId, out var mask))
        {
            Debug.LogError("Mask not found");
            return null;
        }

        var go = new GameObject("ContentVideo_" + contentId);
        go.transform.SetParent(mask.transform, false);
        go.transform.SetSiblingIndex(0);

        var content = go.AddComponent<ContentVideo>();
        content.InitFromUrl(contentId, mask, videoPathOrUrl);

        _content[contentId] = content;

        DisplayManager.Instance?.ShowContentCamera();
        return content;
    }

    // Creates a ContentText as a child GameObject under a given mask.
    public ContentText AddContentText(
        string contentId,
        string parentMaskId,
        string text,
        TMP_FontAsset font,
        Color color,
        int fontSize = 64,
        TMPro.TextAlignmentOptions alignment =
            TMPro.TextAlignmentOptions.Center,
        bool autoSize = false,
        int autoSizeMin = 24,
        int autoSizeMax = 128)
    {
        if (_content.ContainsKey(contentId))
        {
            return (ContentText)_content[contentId];
        }

        if (!_masks.TryGetValue(parentMaskId, out var mask))
        {
            Debug.LogError("Mask not found");
            return null;
        }

        var go = new GameObject("ContentText_" + contentId);
        go.transform.SetParent(mask.transform, false);
        go.transform.SetSiblingIndex(0);
        var content = go.AddComponent<ContentText>();

        // Starting from TextState.Default keeps default values for any fields not overwritten
        // below.
        var st = ContentText.TextState.Default;
        st.text = text;
        st.font = font;
        st.fontSize = fontSize;
        st.color = color;
        st.alignment = alignment;
        st.autoSize = autoSize;
        st.autoMin = autoSizeMin;
        st.autoMax = autoSizeMax;
        content.Init(contentId, mask, st);

        _content[contentId] = content;

        content.RequestRedraw();

        DisplayManager.Instance?.ShowContentCamera();
        return content;
    }

    public ContentEffect AddContentEffect(string contentId, string parentMaskId, string effectDirectoryName)
    {
        if (_content.ContainsKey(contentId))
        {
            Debug.LogError("ContentEffect already exists");
            return (ContentEffect)_content[contentId];
        }

        if (!_masks.TryGetValue(parentMaskId, out var mask))
        {
            Debug.LogError("Mask not found");
            return null;
        }

        var go = new GameObject("ContentEffect_" + contentId);
        go.transform.SetParent(mask.transform, false);
        go.transform.SetSiblingIndex(0);
        var content = go.AddComponent<ContentEffect>();
        // The effect gets the manager's shared SceneData, so a later UpdateScanData reaches it
        // too.
        content.Init(contentId, mask, effectDirectoryName, _sceneData);

        _content[contentId] = content;

        DisplayManager.Instance?.ShowContentCamera();
        return content;
    }

    public bool RemoveContent(string contentId)
    {
        // Removes only the content. Its mask stays, and the remaining siblings keep the queue
        // values they already had.
        if (!_content.TryGetValue(contentId, out var c)) return false;
        Destroy(c.gameObject);
        _content.Remove(contentId);

        return true;
    }

    public bool TryGetContent(string contentId, out ContentBase content)
        => _content.TryGetValue(contentId, out content);

    // ---------- ORDERING ----------

    // New order control: list order == stencil priority (0 = topmost).
    public bool MoveMaskToIndex(string maskId, int newIndex)
    {
        if (!_masks.ContainsKey(maskId)) return false;

        int oldIndex = _maskOrder.IndexOf(maskId);
        if (oldIndex < 0) return false;

        // Example with three masks: a request for index 7 becomes 2, and a request for -1 becomes
        // 0.
        newIndex = Mathf.Clamp(newIndex, 0, _maskOrder.Count - 1);
        if (newIndex == oldIndex) return true;

        // The insert index applies to the list after removal, so moving a from 0 to 2 in [a, b, c]
        // gives [b, c, a].
        _maskOrder.RemoveAt(oldIndex);
        _maskOrder.Insert(newIndex, maskId);

        RefreshAllOrdering();
        return true;
    }

    public bool MoveMaskUp(string maskId)
    {
        int idx = _maskOrder.IndexOf(maskId);
        if (idx < 0) return false;
        // When the mask is already at index 0, this asks for index 0 again and returns true with
        // no change.
        return MoveMaskToIndex(maskId, Mathf.Max(0, idx - 1));
    }

    public bool MoveMaskDown(string maskId)
    {
        int idx = _maskOrder.IndexOf(maskId);
        if (idx < 0) return false;
        // At the last index this asks for the same index and returns true without refreshing.
        return MoveMaskToIndex(maskId, Mathf.Min(_maskOrder.Count - 1, idx + 1));
    }

    public bool MoveContentToMask(string contentId, string newMaskId, int newSiblingIndex = -1)
    {
        if (!_content.TryGetValue(contentId, out var c)) return false;
        if (!_masks.TryGetValue(newMaskId, out var newMask)) return false;

        var t = c.transform;
        t.SetParent(newMask.transform, false);
        c.SetMask(newMask);

        // After reparenting, the moved item counts among the new mask's children, so childCount -
        // 1 is its highest valid index.
        int want = newSiblingIndex >= 0 ? newSiblingIndex : 0; // topmost by default
        want = Mathf.Clamp(want, 0, Mathf.Max(0, newMask.transform.childCount - 1));
        t.SetSiblingIndex(want);

        // Only the moved item is restamped, using its raw sibling index. Other children of either
        // mask keep their current queues until their mask's ordering is applied again.
        ApplyContentMaterialState(c, newMask, GetSiblingOrder(t));
        return true;
    }

    public bool MoveContentWithinMask(string contentId, int newSiblingIndex)
    {
        if (!_content.TryGetValue(contentId, out var c)) return false;
        var parent = c.transform.parent;
        if (!parent) return false;

        // The sibling move happens before the Mask check, so a parent without a Mask keeps the new
        // position but returns false.
        newSiblingIndex = Mathf.Clamp(newSiblingIndex, 0, parent.childCount - 1);
        c.transform.SetSiblingIndex(newSiblingIndex);

        var mask = parent.GetComponent<Mask>();
        if (!mask) return false;

        // The whole mask is reapplied because moving one child shifts the positions, and so the
        // queues, of its siblings.
        ApplyChildrenOrderingForMask(mask);
        return true;
    }

    // Recompute sibling indices from list order (list already of masks only).
    public void RefreshAllOrdering()
    {
        // Masks: siblingIndex = lower = closer to camera, so reflect list order directly.
        for (int i = 0; i < _maskOrder.Count; i++)
        {
            // Ids in the order list with no entry in _masks are skipped, but their position still
            // counts toward i.
            var mid = _maskOrder[i];
            if (_masks.TryGetValue(mid, out var m))
            {
                m.transform.SetSiblingIndex(i);
                // groupIndex selects the render queue band used for this mask's content in
                // ApplyContentMaterialState.
                m.groupIndex = i;                // stencil priority
                ApplyChildrenOrderingForMask(m);
            }
        }
    }

    /// <summary>
    /// Sets each child content's queue and writes _StencilRef to the shared material.
    /// Also pushes the mask texture into the renderer's MPB (_MaskTex).
    /// </summary>
    private void ApplyChildrenOrderingForMask(Mask mask)
    {
        // Apply per-mask, per-child ordering using sibling index.
        var children = mask.GetComponentsInChildren<ContentBase>(true)
            .Where(c => c.transform.parent == mask.transform)
            .OrderBy(c => c.transform.GetSiblingIndex())
            .ToList();

        for (int i = 0; i < children.Count; i++)
        {
            // i is the position among content children, not the raw sibling index, so non-content
            // siblings leave no gaps in the queue offsets.
            ApplyContentMaterialState(children[i], mask, i);
        }
    }

    private void ApplyContentMaterialState(ContentBase content, Mask parentMask, int siblingOrder)
    {
        // Queue = 2951 + 100 * groupIndex + local offset. For example, groupIndex 2 and sibling
        // order 3 give 2951 + 200 + 3 = 3154. The offset is clamped to 0..98, so a mask's band
        // stays below the next mask's base.
        const int stencilRenderQueueBase = 2951;
        const int stencilRenderQueueStride = 100;
        const int maxContentQueueOffset = 98;

        var renderer = content.GetComponent<MeshRenderer>();
        // Content without a MeshRenderer or material is skipped entirely, including
        // UpdateMaskData.
        if (!renderer || renderer.sharedMaterial == null) return;

        // These writes go to the shared material, so every renderer using that same material gets
        // this queue and stencil ref.
        var mat = renderer.sharedMaterial;
        int localQueue = Mathf.Clamp(Mathf.Max(0, siblingOrder), 0, maxContentQueueOffset);
        mat.renderQueue = stencilRenderQueueBase + stencilRenderQueueStride * parentMask.groupIndex + localQueue;
        mat.SetInt("_StencilRef", parentMask.stencilRef);

        var mpb = new MaterialPropertyBlock();
        // The existing block is read first because SetPropertyBlock replaces the whole block,
        // which would otherwise drop properties set elsewhere.
        renderer.GetPropertyBlock(mpb);
        // When the mask has no texture, any _MaskTex already in the block is kept.
        if (parentMask.maskTexture)
            mpb.SetTexture("_MaskTex", parentMask.maskTexture);
        renderer.SetPropertyBlock(mpb);

        content.UpdateMaskData(parentMask);
    }

    private static int GetSiblingOrder(Transform t) => t.GetSiblingIndex();

    /// <summary>
    /// Reorders all masks according to the provided ordered list of mask IDs.
    /// IDs not found are ignored; only the listed masks remain in the order list.
    /// </summary>
    /// <param name="orderedMaskIds">Ordered enumeration of mask IDs. Index 0 = highest stencil priority (topmost).</param>
    public void SetMaskOrder(IEnumerable<string> orderedMaskIds)
    {
        // Build a list of valid mask IDs in the requested order
        var requested = orderedMaskIds.Where(id => _masks.ContainsKey(id)).ToList();

        // Clear current order list
        _maskOrder.Clear();

        // Example: with masks a, b and c, the input [b, x, a] gives order [b, a]. x is dropped,
        // and c keeps its old sibling index and groupIndex. Duplicate ids in the input are not
        // removed.
        _maskOrder.AddRange(requested);

        // Refresh sibling indices and stencil refs
        RefreshAllOrdering();
    }
}
