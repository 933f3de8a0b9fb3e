/*
 * Holds an editable project in memory: masks by id, content items by id, a link from each content
 * id to its mask id, and a display order of mask ids. Every value going in or out is deep-copied
 * through a JSON round trip, so callers never share objects with the stored state. A background
 * mask with a fixed id is recreated when missing and kept as the last entry of the order; it
 * cannot be removed or moved. Each content item is stored twice, as a master copy and as a clone
 * inside its mask's list, so writes must update both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraDex.Api.Models;
using Newtonsoft.Json;
using UnityEngine;

internal sealed class GarraDexState
{
    /// <summary>
    /// Matched ordinally; any mask with this id is treated as the background.
    /// </summary>
    private const string BackgroundMaskId = "__background_mask__";
    private const string BackgroundMaskName = "Background";

    private readonly Dictionary<string, MaskDto> _masks = new Dictionary<string, MaskDto>();
    /// <summary>
    /// Master copies; the clones in each mask's contents list are separate objects.
    /// </summary>
    private readonly Dictionary<string, ContentItemDto> _contents = new Dictionary<string, ContentItemDto>();
    /// <summary>
    /// An entry may name a mask id not present in _masks, since AddContent and MoveContentToMask
    /// record the link before checking the mask.
    /// </summary>
    private readonly Dictionary<string, string> _contentMask = new Dictionary<string, string>();
    /// <summary>
    /// Display order; GetMasks and BuildProjectDto return only masks listed here.
    /// </summary>
    private readonly List<string> _maskOrder = new List<string>();
    private readonly Dictionary<string, object> _globalParams = new Dictionary<string, object>();

    /// <summary>
    /// A null _meta marks the state as uninitialised; EnsureMeta then fills it together with
    /// settings and controls.
    /// </summary>
    private ProjectDto _meta;
    private ProjectSettingsDto _settings;
    private ControlMappingsDto _controls;

    /// <summary>
    /// _controls is not nulled here, but EnsureMeta replaces it with defaults because _meta was
    /// just nulled, so controls reset too.
    /// </summary>
    public void Clear()
    {
        _meta = null;
        _settings = null;
        _masks.Clear();
        _contents.Clear();
        _contentMask.Clear();
        _maskOrder.Clear();
        _globalParams.Clear();
        EnsureMeta();
        // EnsureMeta has already created the background mask, so this only places it last again.
        EnsureBackgroundMask();
    }

    /// <summary>
    /// A null project leaves the default state built by Clear. With duplicate mask ids the later
    /// mask wins in _masks but keeps the first one's position in the order.
    /// </summary>
    public void Load(ProjectDto project)
    {
        Clear();
        if (project == null) return;

        _meta = Clone(project);
        _settings = Clone(project.settings);
        // A project without controls gets the default OSC setup: enabled, port 9000, no mappings.
        _controls = Clone(project.controls) ?? CreateDefaultControls();
        // The reset's background mask took the default canvas size; unless the project holds
        // one, it is made again below at the project's size.
        _masks.Remove(BackgroundMaskId);

        if (project.masks != null)
        {
            foreach (var mask in project.masks)
            {
                if (mask == null || string.IsNullOrWhiteSpace(mask.id)) continue;
                var cloned = Clone(mask);
                // Replaced so later inserts need no null check.
                if (cloned.contents == null) cloned.contents = new List<ContentItemDto>();
                _masks[cloned.id] = cloned;
                if (!_maskOrder.Contains(cloned.id)) _maskOrder.Add(cloned.id);

                foreach (var content in cloned.contents)
                {
                    if (content == null || string.IsNullOrWhiteSpace(content.id)) continue;
                    _contents[content.id] = Clone(content);
                    // If two masks list the same content id, the last one wins here, while both
                    // mask lists still hold their copy.
                    _contentMask[content.id] = cloned.id;
                }
            }
        }

        // Recreates the background at the project's canvas size when the project lacks it
        // (1920x1080 when the project has no settings) and moves it last wherever it stood in
        // project.masks.
        EnsureBackgroundMask();
    }

    /// <summary>
    /// Replaces the whole stored mask, contents list included, without touching _contents or
    /// _contentMask. A new ordinary mask goes to the front of the order; an existing one keeps its
    /// place.
    /// </summary>
    public void UpsertMask(MaskDto mask)
    {
        if (mask == null || string.IsNullOrWhiteSpace(mask.id)) return;
        var cloned = Clone(mask);
        if (cloned.contents == null) cloned.contents = new List<ContentItemDto>();
        _masks[cloned.id] = cloned;
        if (!_maskOrder.Contains(cloned.id))
        {
            if (IsBackgroundMaskId(cloned.id))
            {
                _maskOrder.Add(cloned.id);
            }
            else
            {
                _maskOrder.Insert(0, cloned.id);
            }
        }

        if (IsBackgroundMaskId(cloned.id))
        {
            // The branch above only covers a new id; these lines also move an existing background
            // entry to the end and drop duplicates.
            RemoveMaskOrderEntries(cloned.id);
            _maskOrder.Add(cloned.id);
        }
    }

    public void SetMaskVisible(string id, bool visible)
    {
        MaskDto mask;
        // Unknown ids are ignored; a null id throws, as Dictionary lookups do.
        if (!_masks.TryGetValue(id, out mask)) return;
        mask.visible = visible;
    }

    public void SetMaskFeather(string id, float featherPx)
    {
        MaskDto mask;
        if (!_masks.TryGetValue(id, out mask)) return;
        mask.featherPx = featherPx;
    }

    public void SetMaskExpand(string id, float expandPx)
    {
        MaskDto mask;
        if (!_masks.TryGetValue(id, out mask)) return;
        mask.expandPx = expandPx;
    }

    public void UpdateMaskRaster(string id, AssetRefDto raster)
    {
        MaskDto mask;
        if (!_masks.TryGetValue(id, out mask)) return;
        mask.rasterMask = raster;
    }

    /// <summary>
    /// Contents of the removed mask are deleted through RemoveContent, not moved elsewhere.
    /// </summary>
    public void RemoveMask(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        if (IsBackgroundMaskId(id)) return;
        _masks.Remove(id);
        _maskOrder.Remove(id);

        // Ids are collected first because RemoveContent changes _contentMask, which cannot be
        // modified while being enumerated.
        var contentIds = new List<string>();
        foreach (var pair in _contentMask)
        {
            if (pair.Value == id) contentIds.Add(pair.Key);
        }
        foreach (var contentId in contentIds) RemoveContent(contentId);
    }

    /// <summary>
    /// Masks not listed stay in _masks but leave the order, so GetMasks stops returning them.
    /// Unknown ids, duplicates and the background id are skipped, and the background is appended
    /// last.
    /// </summary>
    public void SetMaskOrder(List<string> ids)
    {
        _maskOrder.Clear();
        foreach (var id in ids)
        {
            if (_masks.ContainsKey(id) && !IsBackgroundMaskId(id) && !_maskOrder.Contains(id))
            {
                _maskOrder.Add(id);
            }
        }
        EnsureBackgroundMask();
    }

    public void MoveMask(string id, int toIndex)
    {
        if (IsBackgroundMaskId(id)) return;
        if (!_maskOrder.Contains(id)) return;
        _maskOrder.Remove(id);
        // The index counts positions after removal and may land past the background. Example:
        // order [A, B, bg], MoveMask(A, 5) gives [B, bg] then clamp to 2 and [B, bg, A];
        // EnsureBackgroundMask makes it [B, A, bg].
        toIndex = Mathf.Clamp(toIndex, 0, _maskOrder.Count);
        _maskOrder.Insert(toIndex, id);
        EnsureBackgroundMask();
    }

    /// <summary>
    /// The item goes to the front of the target mask. With an unknown mask id it is stored and
    /// linked but sits in no mask list; a null mask id throws at the mask lookup.
    /// </summary>
    public void AddContent(ContentItemDto content, string maskId)
    {
        if (content == null || string.IsNullOrWhiteSpace(content.id)) return;
        _contents[content.id] = Clone(content);
        // A copy in the mask the id was linked to before is dropped.
        if (_contentMask.TryGetValue(content.id, out var oldMaskId) && oldMaskId != null && oldMaskId != maskId && _masks.TryGetValue(oldMaskId, out var oldMask))
            oldMask.contents?.RemoveAll(c => c.id == content.id);
        _contentMask[content.id] = maskId;

        MaskDto mask;
        if (_masks.TryGetValue(maskId, out mask))
        {
            if (mask.contents == null) mask.contents = new List<ContentItemDto>();
            // Re-adding to the same mask moves the item to the front instead of duplicating it.
            mask.contents.RemoveAll(c => c.id == content.id);
            mask.contents.Insert(0, Clone(content));
        }
    }

    /// <summary>
    /// Keeps the item's position in its mask's list, or inserts it at the front if the list lacks
    /// it. Without a known mask only the master copy changes.
    /// </summary>
    public void UpdateContent(ContentItemDto content)
    {
        if (content == null || string.IsNullOrWhiteSpace(content.id)) return;
        _contents[content.id] = Clone(content);
        string maskId;
        MaskDto mask;
        if (_contentMask.TryGetValue(content.id, out maskId) && _masks.TryGetValue(maskId, out mask))
        {
            if (mask.contents == null) mask.contents = new List<ContentItemDto>();
            var index = mask.contents.FindIndex(c => c.id == content.id);
            var clone = Clone(content);
            if (index >= 0)
            {
                mask.contents[index] = clone;
            }
            else
            {
                mask.contents.Insert(0, clone);
            }
        }
    }

    public void RemoveContent(string contentId)
    {
        if (string.IsNullOrWhiteSpace(contentId)) return;
        _contents.Remove(contentId);
        _contentMask.Remove(contentId);
        // Every mask is scanned rather than only the linked one, so stray copies are removed too.
        foreach (var mask in _masks.Values)
        {
            mask.contents?.RemoveAll(c => c.id == contentId);
        }
    }

    public void MoveContentToMask(string contentId, string maskId, int? siblingIndex = null)
    {
        if (string.IsNullOrWhiteSpace(contentId) || string.IsNullOrWhiteSpace(maskId)) return;

        // Copies are removed from all masks before the link is set, so the item ends up in one
        // list at most.
        foreach (var mask in _masks.Values)
        {
            mask.contents?.RemoveAll(c => c.id == contentId);
        }

        _contentMask[contentId] = maskId;
        ContentItemDto content;
        // The link is already recorded, so an unknown content or mask id leaves a link but inserts
        // nothing.
        if (!_contents.TryGetValue(contentId, out content)) return;

        MaskDto targetMask;
        if (!_masks.TryGetValue(maskId, out targetMask)) return;
        if (targetMask.contents == null) targetMask.contents = new List<ContentItemDto>();
        // Clamped to 0..Count, so Count appends: with 3 items, 7 becomes 3 and -2 becomes 0.
        var insertIndex = siblingIndex.HasValue
            ? Mathf.Clamp(siblingIndex.Value, 0, targetMask.contents.Count)
            : 0;
        targetMask.contents.Insert(insertIndex, Clone(content));
    }

    public void ReorderContent(string contentId, int siblingIndex)
    {
        if (string.IsNullOrWhiteSpace(contentId)) return;

        string maskId;
        if (!_contentMask.TryGetValue(contentId, out maskId)) return;

        MaskDto mask;
        if (!_masks.TryGetValue(maskId, out mask)) return;
        if (mask.contents == null || mask.contents.Count == 0) return;

        var currentIndex = mask.contents.FindIndex(c => c.id == contentId);
        if (currentIndex < 0) return;

        // Clamped to Count-1 because the item is removed before insertion. Example: [a, b, c],
        // moving a to 10 gives 2, then [b, c] and [b, c, a].
        var targetIndex = Mathf.Clamp(siblingIndex, 0, mask.contents.Count - 1);
        if (targetIndex == currentIndex) return;

        var content = mask.contents[currentIndex];
        mask.contents.RemoveAt(currentIndex);
        mask.contents.Insert(targetIndex, content);
    }

    public MaskDto GetMask(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        MaskDto mask;
        if (!_masks.TryGetValue(id, out mask)) return null;
        // Clones, so changing the result does not touch stored state.
        return Clone(mask);
    }

    public List<MaskDto> GetMasks()
    {
        var ordered = new List<MaskDto>();
        foreach (var id in _maskOrder)
        {
            MaskDto mask;
            if (_masks.TryGetValue(id, out mask)) ordered.Add(Clone(mask));
        }
        return ordered;
    }

    public ContentItemDto GetContent(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        ContentItemDto content;
        if (!_contents.TryGetValue(id, out content)) return null;
        return Clone(content);
    }

    public List<ContentItemDto> GetContents(string maskId)
    {
        MaskDto selectedMask;
        if (!string.IsNullOrWhiteSpace(maskId) && _masks.TryGetValue(maskId, out selectedMask))
        {
            // An empty or unknown mask id falls through to all masks rather than returning
            // nothing.
            return (selectedMask.contents ?? new List<ContentItemDto>()).Select(Clone).ToList();
        }

        // Items of all ordered masks, concatenated in mask order and taken from the mask lists,
        // not from _contents.
        var result = new List<ContentItemDto>();
        foreach (var id in _maskOrder)
        {
            MaskDto mask;
            if (!_masks.TryGetValue(id, out mask) || mask.contents == null) continue;
            result.AddRange(mask.contents.Select(Clone));
        }
        return result;
    }

    public ProjectDto BuildProjectDto()
    {
        EnsureMeta();
        EnsureBackgroundMask();

        var dto = Clone(_meta);
        dto.settings = Clone(_settings);
        dto.controls = Clone(_controls) ?? CreateDefaultControls();
        dto.masks = GetMasks();
        // Stamped with the current UTC time in round-trip ISO 8601 form on every call.
        dto.updatedAt = DateTime.UtcNow.ToString("o");
        return dto;
    }

    public ControlMappingsDto GetControls()
    {
        // Callers never receive null controls; missing ones come back as defaults.
        return Clone(_controls) ?? CreateDefaultControls();
    }

    public void SetControls(ControlMappingsDto controls)
    {
        _controls = Clone(controls) ?? CreateDefaultControls();
    }

    public void SetGlobalParam(string key, object value)
    {
        // The value is stored by reference, not cloned; a null key throws.
        _globalParams[key] = value;
    }

    /// <summary>
    /// Runs only while _meta is null, and then overwrites settings and controls as well.
    /// </summary>
    private void EnsureMeta()
    {
        if (_meta != null) return;
        _meta = new ProjectDto
        {
            id = "runtime-project",
            name = "Runtime Project",
            createdAt = DateTime.UtcNow.ToString("o"),
            updatedAt = DateTime.UtcNow.ToString("o"),
            durationSec = 30f,
            version = 2
        };
        _settings = new ProjectSettingsDto
        {
            canvasPxWidth = 1920,
            canvasPxHeight = 1080,
            gridEnabled = false,
            snapEnabled = true,
            backgroundImage = new BackgroundImageDto { type = "scan", opacity = 0.5f }
        };
        _controls = CreateDefaultControls();
        EnsureBackgroundMask();
    }

    private static ControlMappingsDto CreateDefaultControls()
    {
        return new ControlMappingsDto
        {
            osc = new OscConfigDto
            {
                enabled = true,
                port = 9000,
                mappings = new List<OscMappingDto>()
            }
        };
    }

    /// <summary>
    /// An existing background mask is kept even if its size no longer matches the canvas.
    /// </summary>
    private void EnsureBackgroundMask()
    {
        MaskDto backgroundMask;
        if (!_masks.TryGetValue(BackgroundMaskId, out backgroundMask) || backgroundMask == null)
        {
            backgroundMask = new MaskDto
            {
                id = BackgroundMaskId,
                name = BackgroundMaskName,
                visible = true,
                opacity = 1f,
                resolution = new ResolutionDto
                {
                    width = Mathf.Max(1, _settings?.canvasPxWidth ?? 1920),
                    height = Mathf.Max(1, _settings?.canvasPxHeight ?? 1080)
                },
                contents = new List<ContentItemDto>()
            };
            _masks[BackgroundMaskId] = backgroundMask;
        }

        RemoveMaskOrderEntries(BackgroundMaskId);
        _maskOrder.Add(BackgroundMaskId);
    }

    private void RemoveMaskOrderEntries(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        // Removes every occurrence, unlike List.Remove, which removes only the first.
        _maskOrder.RemoveAll(maskId => string.Equals(maskId, id, StringComparison.Ordinal));
    }

    private static bool IsBackgroundMaskId(string id)
    {
        return string.Equals(id, BackgroundMaskId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Round-trips through JSON to get a deep copy; only members the serializer writes survive, and
    /// a looping reference is skipped instead of throwing.
    /// </summary>
    private static T Clone<T>(T value)
    {
        if (value == null) return default(T);
        var settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, settings), settings);
    }
}
