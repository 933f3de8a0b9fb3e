/*
 * Takes a command name and its JSON payload and checks the command against the license policy. It
 * then runs the command through one switch that calls the matching GarraDexApi or
 * PlayerLicenseManager method, decoding base64 uploads and reading typed fields along the way.
 * After a successful command outside the read-only set, it either notifies the API of an
 * OSC-driven change or stamps a new revision and origin client id on the result and refreshes the
 * project autosave. Each command is logged on receipt, with large payload fields shortened, and
 * again with its outcome. ExecuteAsync moves the same work onto the Unity main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarraDex.Api.Models;
using GarraDex.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Routes app commands to the local API, applying the license policy, logging each command
/// and tracking revisions/autosave for successful mutating commands.
/// </summary>
public static class GarraDexCommandDispatcher
{
    /// <summary>
    /// Commands that never count as changes. Any name not listed here, including unknown ones, is
    /// treated as mutating by IsMutatingCommand. Lookup ignores case, so "System.Ping" is read-only
    /// here. License apply/clear, control.osc.testInject and mask.segment are listed, so a
    /// successful call to them gets no revision and no autosave.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "system.ping",
        "system.info",
        "debug.embeddingPolicy",
        "display.getInfo",
        "asset.list",
        "asset.getFile",
        "library.media.list",
        "library.effects.list",
        "library.fonts.list",
        "scan.getColor",
        "scan.getDepth",
        "scan.autoMasks.list",
        "embedding.status",
        "embedding.get",
        "project.get",
        "control.osc.getConfig",
        "control.osc.getBindableTargets",
        "control.osc.testInject",
        "mask.get",
        "mask.list",
        "mask.segment",
        "content.get",
        "content.list",
        "content.listBlendModes",
        "effect.getParams",
        "effect.describeParams",
        "license.status",
        "license.entitlement.apply",
        "license.entitlement.clear"
    };

    /// <summary>
    /// Returns a failed result instead of throwing for a blank command, a license denial or an
    /// unknown name. Only results that succeed and are not read-only go on to the revision and
    /// autosave step at the end.
    /// </summary>
    public static CommandResult Execute(string command, JObject data, CommandContext context)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return CommandResult.Fail("Missing command.");
        }

        // Both log lines run before the license check, so denied commands still appear in the log.
        // The verbose line uses a shortened copy of the payload.
        LogManager.Log(LogLevel.Info, $"Command '{command}' received.");
        LogManager.Log(LogLevel.Verbose, $"Command '{command}' data={SummarizeData(data)}");

        // The license check runs before EnsureInitialized, so a denied command returns without
        // initializing the API.
        if (!PlayerLicenseManager.IsCommandAllowed(command))
        {
            var denied = PlayerLicenseManager.BuildLicenseDeniedResult();
            LogManager.Log(LogLevel.Warn, $"Command '{command}' denied by license policy code={denied.errorCode}");
            return denied;
        }

        var api = GarraDexApi.Instance;
        api.EnsureInitialized();

        // The switch compares exact, case-sensitive strings, unlike the read-only set. A name like
        // "System.Ping" reaches the default arm and fails. Typed requests come from
        // data?.ToObject<T>(), so a null payload passes null to the API method. The GetX helpers
        // turn missing fields into null, 0, 0f or false.
        CommandResult result = command switch
        {
            "system.ping" => api.SystemPing(),
            "system.info" => api.SystemInfo(),
            "debug.embeddingPolicy" => api.DebugEmbeddingPolicy(),
            "license.status" => CommandResult.Success(PlayerLicenseManager.GetStatus()),
            "license.entitlement.apply" => PlayerLicenseManager.ApplyEntitlement(GetString(data, "entitlement_jwt") ?? GetString(data, "entitlementJwt")),
            "license.entitlement.clear" => PlayerLicenseManager.ClearEntitlement(),
            "display.getInfo" => api.DisplayGetInfo(),
            "display.showTestCard" => api.DisplayShowTestCard(),
            "display.showImage" => HandleDisplayShowImage(api, data),
            "display.showContent" => api.DisplayShowContent(),
            "display.clear" => api.DisplayClear(),
            "asset.list" => api.AssetList(),
            "asset.upload" => HandleAssetUpload(api, data),
            "asset.getFile" => api.AssetGetFile(GetString(data, "id")),
            "library.media.list" => api.LibraryMediaList(),
            "library.media.delete" => api.LibraryMediaDelete(GetString(data, "id")),
            "library.effects.list" => api.LibraryEffectsList(),
            "library.effects.delete" => api.LibraryEffectsDelete(GetString(data, "id")),
            "library.fonts.list" => api.LibraryFontsList(),
            "library.fonts.delete" => api.LibraryFontsDelete(GetString(data, "id")),
            "scan.upload" => HandleScanUpload(api, data),
            "scan.loadDefault" => api.ScanLoadDefault(),
            "scan.getColor" => api.ScanGetColor(),
            "scan.getDepth" => api.ScanGetDepth(),
            "scan.autoMasks.upload" => HandleScanAutoMasksUpload(api, data),
            "scan.autoMasks.list" => api.ScanAutoMasksList(),
            "embedding.status" => api.EmbeddingStatus(GetString(data, "modelId"), GetString(data, "modelVersion")),
            "embedding.upload" => HandleEmbeddingUpload(api, data),
            "embedding.get" => api.EmbeddingGet(GetString(data, "modelId"), GetString(data, "modelVersion")),
            "project.get" => api.ProjectGet(),
            "project.apply" => api.ProjectApply(data?.ToObject<ProjectDto>()),
            "project.clear" => api.ProjectClear(),
            "control.osc.getConfig" => api.ControlOscGetConfig(),
            "control.osc.setConfig" => api.ControlOscSetConfig(data?.ToObject<OscConfigDto>()),
            "control.osc.getBindableTargets" => api.ControlOscGetBindableTargets(),
            "control.osc.testInject" => api.ControlOscTestInject(data?.ToObject<OscTestInjectRequest>()),
            "mask.create" => api.MaskCreate(data?.ToObject<MaskCreateRequest>()),
            "mask.remove" => api.MaskRemove(GetString(data, "id")),
            "mask.get" => api.MaskGet(GetString(data, "id")),
            "mask.update" => api.MaskUpdate(data?.ToObject<MaskUpdateRequest>()),
            "mask.setVisible" => api.MaskSetVisible(GetString(data, "id"), GetBool(data, "visible")),
            "mask.setFeather" => api.MaskSetFeather(GetString(data, "id"), GetFloat(data, "featherPx")),
            "mask.setExpand" => api.MaskSetExpand(GetString(data, "id"), GetFloat(data, "expandPx")),
            "mask.setOrder" => api.MaskSetOrder(data?["maskIds"]?.ToObject<List<string>>() ?? new List<string>()),
            "mask.move" => api.MaskMove(GetString(data, "id"), GetInt(data, "toIndex")),
            "mask.list" => api.MaskList(),
            "mask.segment" => api.MaskSegment(data?.ToObject<MaskSegmentRequest>()),
            "content.createMedia" => api.ContentCreateMedia(data?.ToObject<ContentCreateMediaRequest>()),
            "content.createText" => api.ContentCreateText(data?.ToObject<ContentCreateTextRequest>()),
            "content.createEffect" => api.ContentCreateEffect(data?.ToObject<ContentCreateEffectRequest>()),
            "content.remove" => api.ContentRemove(GetString(data, "id")),
            "content.get" => api.ContentGet(GetString(data, "id")),
            "content.list" => api.ContentList(GetString(data, "maskId")),
            "content.moveToMask" => api.ContentMoveToMask(data?.ToObject<ContentMoveRequest>()),
            "content.reorder" => api.ContentReorder(data?.ToObject<ContentReorderRequest>()),
            "content.setVisible" => api.ContentSetVisible(GetString(data, "id"), GetBool(data, "visible")),
            "content.setOpacity" => api.ContentSetOpacity(GetString(data, "id"), GetFloat(data, "opacity")),
            "content.setBlendMode" => api.ContentSetBlendMode(GetString(data, "id"), GetString(data, "blendMode")),
            "content.listBlendModes" => api.ContentListBlendModes(),
            "content.setTransform" => api.ContentSetTransform(GetString(data, "id"), data?["transform"]?.ToObject<TransformDto>() ?? data?.ToObject<TransformDto>()),
            "content.setHsl" => api.ContentSetHsl(GetString(data, "id"), data?["hsl"]?.ToObject<HslDto>() ?? data?.ToObject<HslDto>()),
            "media.setSource" => api.MediaSetSource(data?.ToObject<MediaSetSourceRequest>()),
            "media.setSampling" => api.MediaSetSampling(data?.ToObject<MediaSetSamplingRequest>()),
            "media.play" => api.MediaPlay(GetString(data, "id")),
            "media.pause" => api.MediaPause(GetString(data, "id")),
            "media.setSpeed" => api.MediaSetSpeed(GetString(data, "id"), GetFloat(data, "speed")),
            "media.setTime" => api.MediaSetTime(GetString(data, "id"), GetFloat(data, "timeSec")),
            "media.setLoop" => api.MediaSetLoop(GetString(data, "id"), GetBool(data, "loop")),
            "text.setText" => api.TextSetText(GetString(data, "id"), GetString(data, "text")),
            "text.setStyle" => api.TextSetStyle(data?.ToObject<TextStyleRequest>()),
            "text.redraw" => api.TextRedraw(GetString(data, "id")),
            "effect.set" => api.EffectSet(data?.ToObject<EffectSetRequest>()),
            "effect.setParam" => api.EffectSetParam(data?.ToObject<EffectSetParamRequest>()),
            "effect.setParams" => api.EffectSetParams(data?.ToObject<EffectSetParamsRequest>()),
            "effect.getParams" => api.EffectGetParams(GetString(data, "id")),
            "effect.describeParams" => api.EffectDescribeParams(GetString(data, "id")),
            "scene.setTime" => api.SceneSetTime(GetFloat(data, "timeSec")),
            "scene.setGlobalParam" => api.SceneSetGlobalParam(data?.ToObject<SceneGlobalParamRequest>()),
            "scene.batch" => api.SceneBatch(ParseCommandBatch(data)),
            _ => CommandResult.Fail($"Unsupported command '{command}'.")
        };

        // A blank error is logged as "none", so the log line always has a value after "error=".
        var resultError = string.IsNullOrWhiteSpace(result.error) ? "none" : result.error;
        LogManager.Log(LogLevel.Info, $"Command '{command}' result ok={result.ok} error={resultError}");

        // The check combines a successful result with the read-only set. A failed mutation, or any
        // successful "scene.batch" even if it holds only reads, is decided here.
        if (result.ok && IsMutatingCommand(command))
        {
            // Changes that arrive over OSC only notify the API and return early. They get no
            // revision number, no originClientId and no autosave.
            if (string.Equals(context?.transport, "osc", StringComparison.OrdinalIgnoreCase))
            {
                api.NotifyOscMutation();
                return result;
            }

            // Each successful mutation from any other transport takes the next revision. The
            // caller's originClientId is copied onto the result, and it is null when no context is
            // given.
            result.revision = RuntimeRevisionTracker.NextRevision();
            result.originClientId = context?.originClientId;
            // "project.clear" removes the autosave rather than writing it, so an empty project is
            // not saved as the restore point.
            if (string.Equals(command, "project.clear", StringComparison.OrdinalIgnoreCase))
            {
                api.ClearProjectAutosave();
            }
            else
            {
                api.SaveProjectAutosave();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns false for null or whitespace. Otherwise trims the name and returns true unless it is
    /// in ReadOnlyCommands. For example, " mask.create " trims to "mask.create", which is not
    /// listed, so it returns true.
    /// </summary>
    public static bool IsMutatingCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }
        return !ReadOnlyCommands.Contains(command.Trim());
    }

    /// <summary>
    /// Builds a log-only copy of the payload. DeepClone keeps the real payload untouched, and that
    /// payload is used by the switch after logging.
    /// </summary>
    private static string SummarizeData(JObject data)
    {
        if (data == null)
        {
            return "{}";
        }

        var summarised = (JObject)data.DeepClone();
        // Only top-level keys are replaced. A 1,000-character "bytes" string is logged as
        // "<bytes:1000 chars>", and nested blobs are logged in full.
        foreach (var key in new[] { "bytes", "bytesBase64", "scan", "scanBase64", "depth", "depthBase64", "embedding", "embeddingBase64", "png", "pngBase64" })
        {
            if (summarised.ContainsKey(key))
            {
                summarised[key] = $"<{key}:{summarised[key]?.ToString()?.Length ?? 0} chars>";
            }
        }

        // An array under "masks" is logged as its item count, for example "<masks:3 items>". A
        // "masks" value that is not an array is left as is.
        if (summarised.ContainsKey("masks") && summarised["masks"] is JArray maskArray)
        {
            summarised["masks"] = $"<masks:{maskArray.Count} items>";
        }

        return summarised.ToString(Formatting.None);
    }

    /// <summary>
    /// Runs a command on the Unity main thread from any background/worker thread, with the parsed
    /// payload intact.
    /// </summary>
    public static Task<CommandResult> ExecuteAsync(string command, JObject data, CommandContext context)
        => UnityThreadRunner.RunAsync(() => Execute(command, data, context));

    /// <summary>
    /// "bytes" is read first and "bytesBase64" is used only when "bytes" is absent. A missing
    /// filename or mime falls back to "asset.bin" and "application/octet-stream".
    /// </summary>
    private static CommandResult HandleAssetUpload(GarraDexApi api, JObject data)
    {
        if (data == null)
        {
            return CommandResult.Fail("Missing asset payload.");
        }

        var base64 = data.Value<string>("bytes") ?? data.Value<string>("bytesBase64");
        if (string.IsNullOrWhiteSpace(base64))
        {
            return CommandResult.Fail("Missing bytes (base64).");
        }

        byte[] bytes;
        // The bare catch turns any decode error, such as bad characters or bad padding, into a
        // failed result, so a bad upload never throws out of Execute.
        try
        {
            bytes = Convert.FromBase64String(base64);
        }
        catch
        {
            return CommandResult.Fail("Invalid base64 payload.");
        }

        var filename = data.Value<string>("filename") ?? "asset.bin";
        var mime = data.Value<string>("mime") ?? "application/octet-stream";
        return api.AssetUpload(bytes, filename, mime);
    }

    /// <summary>
    /// Uses the same bytes/bytesBase64 lookup and base64 checks as HandleAssetUpload, then passes
    /// the raw bytes to the display.
    /// </summary>
    private static CommandResult HandleDisplayShowImage(GarraDexApi api, JObject data)
    {
        if (data == null)
        {
            return CommandResult.Fail("Missing image payload.");
        }

        var base64 = data.Value<string>("bytes") ?? data.Value<string>("bytesBase64");
        if (string.IsNullOrWhiteSpace(base64))
        {
            return CommandResult.Fail("Missing bytes (base64).");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64);
        }
        catch
        {
            return CommandResult.Fail("Invalid base64 payload.");
        }

        return api.DisplayShowImageBytes(bytes);
    }

    /// <summary>
    /// The scan image is required. Depth and embedding are optional and stay null when their fields
    /// are absent or blank.
    /// </summary>
    private static CommandResult HandleScanUpload(GarraDexApi api, JObject data)
    {
        if (data == null)
        {
            return CommandResult.Fail("Missing scan payload.");
        }

        var scanBase64 = data.Value<string>("scan") ?? data.Value<string>("scanBase64");
        if (string.IsNullOrWhiteSpace(scanBase64))
        {
            return CommandResult.Fail("Missing scan bytes.");
        }

        byte[] scanBytes;
        try
        {
            scanBytes = Convert.FromBase64String(scanBase64);
        }
        catch
        {
            return CommandResult.Fail("Invalid scan base64.");
        }

        byte[] depthBytes = null;
        var depthBase64 = data.Value<string>("depth") ?? data.Value<string>("depthBase64");
        // A depth field that is present but not valid base64 fails the whole upload. It is not
        // dropped quietly.
        if (!string.IsNullOrWhiteSpace(depthBase64))
        {
            try
            {
                depthBytes = Convert.FromBase64String(depthBase64);
            }
            catch
            {
                return CommandResult.Fail("Invalid depth base64.");
            }
        }

        byte[] embeddingBytes = null;
        var embeddingBase64 = data.Value<string>("embedding") ?? data.Value<string>("embeddingBase64");
        // Follows the same rule as depth: absent means null, and invalid fails the whole command.
        if (!string.IsNullOrWhiteSpace(embeddingBase64))
        {
            try
            {
                embeddingBytes = Convert.FromBase64String(embeddingBase64);
            }
            catch
            {
                return CommandResult.Fail("Invalid embedding base64.");
            }
        }

        return api.ScanUpload(scanBytes, depthBytes, embeddingBytes);
    }

    /// <summary>
    /// scanHash, modelId and modelVersion are read but not checked here, so any of them may reach
    /// EmbeddingUpload as null. Only the bytes are required.
    /// </summary>
    private static CommandResult HandleEmbeddingUpload(GarraDexApi api, JObject data)
    {
        if (data == null)
        {
            return CommandResult.Fail("Missing embedding payload.");
        }

        var scanHash = data.Value<string>("scanHash");
        var modelId = data.Value<string>("modelId");
        var modelVersion = data.Value<string>("modelVersion");
        var embeddingBase64 = data.Value<string>("bytes") ?? data.Value<string>("bytesBase64");
        if (string.IsNullOrWhiteSpace(embeddingBase64))
        {
            return CommandResult.Fail("Missing embedding bytes (base64).");
        }

        byte[] embeddingBytes;
        try
        {
            embeddingBytes = Convert.FromBase64String(embeddingBase64);
        }
        catch
        {
            return CommandResult.Fail("Invalid embedding base64.");
        }

        return api.EmbeddingUpload(scanHash, modelId, modelVersion, embeddingBytes);
    }

    /// <summary>
    /// Needs a non-empty "masks" array. Each entry takes its image from png, then pngBase64, then
    /// bytes, then bytesBase64.
    /// </summary>
    private static CommandResult HandleScanAutoMasksUpload(GarraDexApi api, JObject data)
    {
        if (data == null)
        {
            return CommandResult.Fail("Missing auto mask payload.");
        }

        if (data["masks"] is not JArray masksArray || masksArray.Count == 0)
        {
            return CommandResult.Fail("Missing masks array.");
        }

        var uploads = new List<ScanAutoMaskUploadItem>();
        foreach (var token in masksArray)
        {
            // Entries that are not objects, or that have no image string, are skipped without
            // error. For [ {png:…}, 5, {name:"x"} ], only the first entry is used.
            if (token is not JObject maskObj)
            {
                continue;
            }

            var pngBase64 = maskObj.Value<string>("png") ?? maskObj.Value<string>("pngBase64") ?? maskObj.Value<string>("bytes") ?? maskObj.Value<string>("bytesBase64");
            if (string.IsNullOrWhiteSpace(pngBase64))
            {
                continue;
            }

            byte[] pngBytes;
            try
            {
                pngBytes = Convert.FromBase64String(pngBase64);
            }
            catch
            {
                // A single entry with bad base64 fails the whole upload, even if other entries are
                // valid.
                return CommandResult.Fail("Invalid auto mask base64.");
            }

            uploads.Add(new ScanAutoMaskUploadItem
            {
                name = maskObj.Value<string>("name"),
                pngBytes = pngBytes
            });
        }

        // If every entry was skipped, the upload fails here instead of sending an empty list to
        // the API.
        if (uploads.Count == 0)
        {
            return CommandResult.Fail("No valid auto masks found in payload.");
        }

        return api.ScanAutoMasksUpload(uploads);
    }

    /// <summary>
    /// A missing or non-array "commands" gives an empty list, which is still passed to SceneBatch.
    /// </summary>
    private static List<CommandEnvelope> ParseCommandBatch(JObject data)
    {
        var result = new List<CommandEnvelope>();
        if (data?["commands"] is not JArray commands)
        {
            return result;
        }

        foreach (var token in commands)
        {
            if (token is not JObject item)
            {
                continue;
            }

            // The name comes from "command", then "type". If neither is present, the envelope is
            // added with a null command.
            var commandName = item.Value<string>("command") ?? item.Value<string>("type");
            // If "data" is not an object, the whole item becomes the payload, so flat items still
            // carry their fields. The "command"/"type" key then also sits in the payload.
            var payload = item["data"] as JObject ?? item;
            result.Add(new CommandEnvelope
            {
                command = commandName,
                data = payload
            });
        }

        return result;
    }

    private static string GetString(JObject data, string key) => data?.Value<string>(key);
    /// <summary>
    /// A missing key gives 0, 0f or false. For example, "mask.setVisible" without "visible" passes
    /// false, and "mask.move" without "toIndex" passes 0.
    /// </summary>
    private static int GetInt(JObject data, string key) => data?.Value<int?>(key) ?? 0;
    private static float GetFloat(JObject data, string key) => data?.Value<float?>(key) ?? 0f;
    private static bool GetBool(JObject data, string key) => data?.Value<bool?>(key) ?? false;
}
