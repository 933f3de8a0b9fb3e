/*
 * Handles project and mask commands and keeps GarraDexState and the scene's ContentSceneManager in
 * step. Each change is written to state first and then mirrored onto the scene, and the scene's
 * mask order is resynced from state afterwards. Whole-project loads and clears go through
 * ApplyStateToScene and then reconfigure OSC, since the OSC config is part of the project.
 * MaskSegment runs a lazily created click segmenter on the stored scan, optionally seeded with a
 * mask's existing raster. Autosave writes the state's project DTO to a store and restores it,
 * together with the stored scan and depth, during initialisation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using GarraDex.Logging;
using GarraDex.Managers;
using UnityEngine;

public sealed partial class GarraDexApi
{
    /// <summary>
    /// Created on the first MaskSegment call and reused after that.
    /// </summary>
    private ClickSegOnnxMaskSegmenter _clickSegmenter;

    public CommandResult ProjectGet()
    {
        return CommandResult.Success(_state.BuildProjectDto());
    }

    public CommandResult ProjectApply(ProjectDto project)
    {
        if (project == null) return CommandResult.Fail("Project payload is empty.");
        _state.Load(project);
        ApplyStateToScene();
        // OSC is reconfigured after the scene is rebuilt, because the loaded project may carry a
        // different OSC config.
        ConfigureOscFromState();
        return CommandResult.Success(_state.BuildProjectDto());
    }

    public CommandResult ProjectClear()
    {
        _state.Clear();
        ApplyStateToScene();
        ConfigureOscFromState();
        return CommandResult.Success(_state.BuildProjectDto());
    }

    public CommandResult MaskCreate(MaskCreateRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.id)) return CommandResult.Fail("Mask id is required.");
        // Ids must be unique: an existing id is refused rather than overwritten, even though the
        // state call below is an upsert.
        if (_state.GetMask(request.id) != null) return CommandResult.Fail($"Mask '{request.id}' already exists.");
        // The raster must decode, because the mask's stored resolution is taken from the decoded
        // texture's size.
        Texture2D texture = LoadAssetTexture(request.rasterMask);
        if (texture == null) return CommandResult.Fail("Mask raster is missing or unreadable.");

        // The name falls back to the id when it is blank.
        var dto = new MaskDto
        {
            id = request.id,
            name = string.IsNullOrWhiteSpace(request.name) ? request.id : request.name,
            resolution = new ResolutionDto { width = texture.width, height = texture.height },
            rasterMask = request.rasterMask
        };
        _state.UpsertMask(dto);
        ContentSceneManager scene = ProjectApplier.GetOrCreateSceneManager();
        ProjectApplier.ApplyMaskSettings(scene.AddMask(dto.id, texture), dto);
        SyncSceneMaskOrder();
        // The mask is read back from state so the response shows exactly what the state stored.
        return CommandResult.Success(new { maskId = dto.id, mask = _state.GetMask(dto.id) });
    }

    public CommandResult MaskRemove(string id)
    {
        // The reserved background mask id cannot be removed. Any other id must exist in state
        // before it is removed from both state and scene.
        if (id == "__background_mask__") return CommandResult.Fail("The background mask cannot be removed.");
        if (_state.GetMask(id) == null) return CommandResult.Fail($"Mask '{id}' not found.");
        _state.RemoveMask(id);
        ProjectApplier.GetOrCreateSceneManager().RemoveMask(id);
        return CommandResult.Success(new { maskId = id });
    }

    public CommandResult MaskGet(string id)
    {
        MaskDto mask = _state.GetMask(id);
        return mask == null ? CommandResult.Fail($"Mask '{id}' not found.") : CommandResult.Success(mask);
    }

    public CommandResult MaskUpdate(MaskUpdateRequest request)
    {
        if (_state.GetMask(request?.id) == null) return CommandResult.Fail($"Mask '{request?.id}' not found.");
        Texture2D texture = LoadAssetTexture(request.rasterMask);
        if (texture == null) return CommandResult.Fail("Mask raster is missing or unreadable.");

        // State is updated even when the scene has no matching mask. The scene image is replaced,
        // followed by an ordering refresh, only when the mask exists there.
        _state.UpdateMaskRaster(request.id, request.rasterMask);
        ContentSceneManager scene = ProjectApplier.GetOrCreateSceneManager();
        if (scene.TryGetMask(request.id, out Mask mask))
        {
            mask.SetImage(texture);
            scene.RefreshAllOrdering();
        }
        return CommandResult.Success(_state.GetMask(request.id));
    }

    public CommandResult MaskSetVisible(string id, bool visible)
    {
        // Visibility, feather and expand all go through UpdateMaskSettings. It checks that the
        // mask exists, changes state, and then reapplies the full stored settings to the scene
        // mask.
        return UpdateMaskSettings(id, () => _state.SetMaskVisible(id, visible));
    }

    public CommandResult MaskSetFeather(string id, float featherPx)
    {
        return UpdateMaskSettings(id, () => _state.SetMaskFeather(id, featherPx));
    }

    public CommandResult MaskSetExpand(string id, float expandPx)
    {
        return UpdateMaskSettings(id, () => _state.SetMaskExpand(id, expandPx));
    }

    public CommandResult MaskSetOrder(List<string> maskIds)
    {
        // A null list is treated as empty; the state decides how to handle ids it lacks or ids
        // that are left out.
        _state.SetMaskOrder(maskIds ?? new List<string>());
        SyncSceneMaskOrder();
        return CommandResult.Success(_state.GetMasks());
    }

    public CommandResult MaskMove(string id, int toIndex)
    {
        if (_state.GetMask(id) == null) return CommandResult.Fail($"Mask '{id}' not found.");
        _state.MoveMask(id, toIndex);
        SyncSceneMaskOrder();
        return CommandResult.Success(_state.GetMasks());
    }

    public CommandResult MaskList()
    {
        return CommandResult.Success(_state.GetMasks());
    }

    public CommandResult MaskSegment(MaskSegmentRequest request)
    {
        if (request == null) return CommandResult.Fail("Segmentation request is empty.");
        // The scan bytes are read from the asset store on every call, so a scan must have been
        // uploaded first.
        byte[] scanBytes = ReadStoredAssetBytes(ScanStore.Instance.GetScanInfo().scan?.id);
        if (scanBytes == null) return CommandResult.Fail("No scan is loaded.");

        byte[] previousMask = null;
        if (!string.IsNullOrWhiteSpace(request.maskId))
        {
            MaskDto mask = _state.GetMask(request.maskId);
            if (mask == null) return CommandResult.Fail($"Mask '{request.maskId}' not found.");
            // The mask's rasterMask is preferred, with rasterMaskSAM as the fallback. If neither
            // asset can be read, segmentation runs without a previous mask.
            previousMask = ReadStoredAssetBytes((mask.rasterMask ?? mask.rasterMaskSAM)?.id);
        }

        int width = request.imageWidth ?? 0;
        int height = request.imageHeight ?? 0;
        // The request's size is used only when both dimensions are positive; otherwise the scan is
        // decoded just to read its size.
        if (width <= 0 || height <= 0)
        {
            Texture2D scan = DecodeTexture(scanBytes);
            if (scan == null) return CommandResult.Fail("Scan image could not be decoded.");
            width = scan.width;
            height = scan.height;
        }

        _clickSegmenter ??= new ClickSegOnnxMaskSegmenter();
        // Refinement defaults to on when the request leaves it unset. On failure, the segmenter's
        // error is returned unchanged.
        if (!_clickSegmenter.TrySegment(scanBytes, width, height, previousMask, request.enableRefinement ?? true,
                request.points, request.boxes, request.strokes, out byte[] png, out var bbox, out string error))
        {
            return CommandResult.Fail(error);
        }

        return CommandResult.Success(new
        {
            pngBase64 = Convert.ToBase64String(png),
            bbox = new { x = bbox.X, y = bbox.Y, width = bbox.Width, height = bbox.Height }
        });
    }

    public void SaveProjectAutosave()
    {
        // The pending OSC flag is cleared before saving. A failed save is only logged as a warning
        // and is not tried again on quit.
        _oscAutosavePending = false;
        if (!ProjectAutosaveStore.Instance.TrySave(_state.BuildProjectDto(), out string error))
        {
            LogManager.Log(LogLevel.Warn, "[GarraDexApi] Autosave failed: " + error);
        }
    }

    public void ClearProjectAutosave()
    {
        ProjectAutosaveStore.Instance.Clear();
    }

    private void RestoreProjectAutosave()
    {
        // Without an autosave the scene still gets the state's background mask.
        if (ProjectAutosaveStore.Instance.TryLoad(out ProjectDto project)) _state.Load(project);
        ApplyStateToScene();

        ScanStore.ScanInfo scanInfo = ScanStore.Instance.GetScanInfo();
        Texture2D scan = LoadAssetTexture(scanInfo.scan);
        // Without a stored scan that decodes, the scene's scan data is left unchanged.
        if (scan == null) return;
        // A missing or unreadable depth asset is replaced by a flat depth texture of the scan's
        // size.
        Texture2D depth = LoadAssetTexture(scanInfo.depth) ?? ProjectApplier.CreateFlatDepth(scan.width, scan.height);
        ProjectApplier.GetOrCreateSceneManager().UpdateScanData(scan, depth);
    }

    private void ApplyStateToScene()
    {
        ProjectApplier.ApplyProject(_state.BuildProjectDto());
        SyncSceneMaskOrder();
        // ProjectApplier places effects without their params, so they are set here.
        foreach (EffectItemDto effect in _state.GetContents(null).OfType<EffectItemDto>())
        {
            // Effects that are missing from the scene, or whose parameters fail
            // TryNormalizeParams, are skipped.
            if (ProjectApplier.GetOrCreateSceneManager().TryGetContent(effect.id, out ContentBase content) && content is ContentEffect contentEffect
                && TryNormalizeParams(effect.parameters, out var parameters, out _))
            {
                contentEffect.SetParams(parameters);
            }
        }
    }

    // The scene adds each mask at priority 0, so its order is set from the state's after changes.
    private void SyncSceneMaskOrder()
    {
        ProjectApplier.GetOrCreateSceneManager().SetMaskOrder(_state.GetMasks().Select(m => m.id));
    }

    private CommandResult UpdateMaskSettings(string id, Action change)
    {
        if (_state.GetMask(id) == null) return CommandResult.Fail($"Mask '{id}' not found.");
        change();
        // The DTO is read again after the change, so the scene and the response both get the
        // updated values.
        MaskDto dto = _state.GetMask(id);
        if (ProjectApplier.GetOrCreateSceneManager().TryGetMask(id, out Mask mask))
        {
            ProjectApplier.ApplyMaskSettings(mask, dto);
        }
        return CommandResult.Success(dto);
    }

    private static Texture2D LoadAssetTexture(AssetRefDto asset)
    {
        return DecodeTexture(ReadStoredAssetBytes(asset?.id));
    }

    private static byte[] ReadStoredAssetBytes(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return null;
        string path = AssetStore.Instance.GetAssetPath(assetId);
        // Null is returned for a blank id, an empty path or a missing file; LoadAssetTexture
        // passes that on as a null texture.
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
}
