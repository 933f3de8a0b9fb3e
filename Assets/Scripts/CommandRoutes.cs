/*
 * Handles the single command endpoint. The JSON body is parsed, and a command name and its data
 * object are taken from it. The pair goes to GarraDexCommandDispatcher with an HTTP
 * CommandContext. Each failure becomes a JSON error reply, with a status code that depends on the
 * stage that failed or on the result's errorCode. After a successful command, at most one
 * command-specific WebSocket event is broadcast, then a state.changed event if the result carries
 * a revision, and only then is the success reply sent.
 */
using System;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using GarraDex.Logging;
using Newtonsoft.Json;
using GarraDex.WebSockets;
using Newtonsoft.Json.Linq;

/// <summary>
/// Host API routes for the GarraDex HTTP interface.
/// Commands are execution steps and are intended to be transport-neutral.
/// </summary>
public class CommandRoutes : WebApiController
{
    [Route(HttpVerbs.Post, "/v1/command")]
    public async Task ExecuteCommand()
    {
        var body = await HttpContext.GetRequestBodyAsStringAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Empty request body."));
            return;
        }

        JObject payload;
        try
        {
            // JObject.Parse throws a JsonException subtype both for malformed text and for valid
            // JSON whose top-level value is not an object, such as an array, so both end in this
            // 400.
            payload = JObject.Parse(body);
        }
        catch (JsonException)
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Invalid JSON payload."));
            return;
        }

        // GarraDexCommandParsing.ExtractCommand is tried first, and the top-level "command" string
        // is used only when it yields null.
        var command = GarraDexCommandParsing.ExtractCommand(payload) ?? payload.Value<string>("command");

        if (string.IsNullOrWhiteSpace(command))
        {
            HttpContext.Response.StatusCode = 400;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error("Missing command."));
            return;
        }

        // Arguments come from a nested "data" object when there is one, otherwise from the whole
        // payload. For example {"command":"mask.remove","data":{"id":"m1"}} gives {"id":"m1"},
        // while {"command":"mask.remove","id":"m1"} gives the full payload, so "id" is found
        // either way.
        var data = payload["data"] as JObject ?? payload;

        LogManager.Log(LogLevel.Info, $"HTTP command '{command}'");
        LogManager.Log(LogLevel.Debug, $"HTTP command '{command}' bodyLength={body.Length}");

        var originClientId = ExtractOriginClientId(payload);

        CommandResult result;
        try
        {
            // Exceptions thrown during dispatch are logged and returned as 500 with the full
            // exception text. A result with ok false is handled separately below.
            result = await GarraDexCommandDispatcher.ExecuteAsync(command, data, new CommandContext
            {
                transport = "http",
                transportContext = HttpContext,
                originClientId = originClientId
            });
        }
        catch (Exception ex)
        {
            LogManager.Log(LogLevel.Error, $"HTTP command '{command}' failed: {ex}");
            HttpContext.Response.StatusCode = 500;
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(ex.ToString()));
            return;
        }

        if (!result.ok)
        {
            // An errorCode starting with "LICENSE_" (case ignored) maps to 403. Any other code, or
            // no code at all, maps to 400.
            int statusCode = string.IsNullOrWhiteSpace(result.errorCode)
                ? 400
                : result.errorCode.StartsWith("LICENSE_", StringComparison.OrdinalIgnoreCase)
                    ? 403
                    : 400;
            HttpContext.Response.StatusCode = statusCode;
            // The error payload is the result's own data when present. Failing that, it is an
            // object holding only errorCode, or null when there is no code either.
            var errorData = result.data ?? (string.IsNullOrWhiteSpace(result.errorCode) ? null : new
            {
                errorCode = result.errorCode
            });
            await JsonResponseHelper.SendAsync(
                HttpContext,
                ApiResponseFactory.Error(result.error ?? "Command failed.", errorData));
            return;
        }

        if (string.Equals(command, "embedding.upload", StringComparison.OrdinalIgnoreCase))
        {
            GarraDexWebSocketModule.BroadcastAsync("embedding.updated", new
            {
                type = "embedding.updated",
                state = "ready",
                data = result.data,
                revision = result.revision,
                originClientId = result.originClientId
            });
        }
        else if (string.Equals(command, "scan.upload", StringComparison.OrdinalIgnoreCase))
        {
            // For scan.upload the event carries the default embedding status, read on the Unity
            // thread, instead of the command's data. When there is no status, the state is
            // reported as "missing".
            var status = await UnityThreadRunner.RunAsync(() => GarraDexApi.Instance.DefaultEmbeddingStatus());
            GarraDexWebSocketModule.BroadcastAsync("embedding.updated", new
            {
                type = "embedding.updated",
                state = status?.state ?? "missing",
                data = status,
                revision = result.revision,
                originClientId = result.originClientId
            });
        }
        else if (string.Equals(command, "scan.autoMasks.upload", StringComparison.OrdinalIgnoreCase))
        {
            GarraDexWebSocketModule.BroadcastAsync("scanAutoMasksUpdated", new
            {
                type = "scanAutoMasksUpdated",
                data = result.data,
                revision = result.revision,
                originClientId = result.originClientId
            });
        }
        else if (ShouldBroadcastScanAutoMasksUpdated(command, data, result))
        {
            // The event carries the command name and the resolved mask id rather than the
            // command's result data.
            GarraDexWebSocketModule.BroadcastAsync("scanAutoMasksUpdated", new
            {
                type = "scanAutoMasksUpdated",
                data = new
                {
                    command,
                    maskId = ResolveMaskId(command, data, result)
                },
                revision = result.revision,
                originClientId = result.originClientId
            });
        }

        // Sent for any successful command that reports a revision, in addition to any event above.
        if (result.revision.HasValue)
        {
            GarraDexWebSocketModule.BroadcastAsync("state.changed", new
            {
                type = "state.changed",
                command = command,
                revision = result.revision.Value,
                originClientId = result.originClientId
            });
        }

        await JsonResponseHelper.SendAsync(
            HttpContext,
            ApiResponseFactory.Success("OK", result.data, result.revision, result.originClientId));
    }

    /// <summary>
    /// Looks in a fixed order: top-level "originClientId", then "originClientId" inside "data",
    /// then the X-GarraDex-Client-Id header. The first non-blank value is trimmed and returned, and
    /// null means none was set.
    /// </summary>
    private string ExtractOriginClientId(JObject payload)
    {
        var top = payload?.Value<string>("originClientId");
        if (!string.IsNullOrWhiteSpace(top))
        {
            return top.Trim();
        }

        var nested = payload?["data"]?.Value<string>("originClientId");
        if (!string.IsNullOrWhiteSpace(nested))
        {
            return nested.Trim();
        }

        var header = HttpContext?.Request?.Headers?["X-GarraDex-Client-Id"];
        if (!string.IsNullOrWhiteSpace(header))
        {
            return header.Trim();
        }

        return null;
    }

    /// <summary>
    /// Returns true only for a successful mask.create or mask.remove whose mask id starts with
    /// "scan-auto-mask-" (case ignored). For example, id "scan-auto-mask-4" qualifies and "mask-4"
    /// does not.
    /// </summary>
    private static bool ShouldBroadcastScanAutoMasksUpdated(string command, JObject data, CommandResult result)
    {
        if (result == null || !result.ok)
        {
            return false;
        }

        if (!string.Equals(command, "mask.create", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(command, "mask.remove", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var maskId = ResolveMaskId(command, data, result);
        return !string.IsNullOrWhiteSpace(maskId) &&
               maskId.StartsWith("scan-auto-mask-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// mask.create prefers the id reported in the result data and falls back to the request's "id".
    /// mask.remove only has the request's "id", and every other command yields null.
    /// </summary>
    private static string ResolveMaskId(string command, JObject data, CommandResult result)
    {
        if (string.Equals(command, "mask.create", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractMaskIdFromResultData(result?.data) ?? data?.Value<string>("id");
        }

        if (string.Equals(command, "mask.remove", StringComparison.OrdinalIgnoreCase))
        {
            return data?.Value<string>("id");
        }

        return null;
    }

    /// <summary>
    /// A JObject is read directly, and any other value is first converted with JObject.FromObject.
    /// Values that don't serialize to a JSON object, such as lists or strings, make FromObject
    /// throw, which is reported as null.
    /// </summary>
    private static string ExtractMaskIdFromResultData(object resultData)
    {
        if (resultData == null)
        {
            return null;
        }

        if (resultData is JObject jobject)
        {
            return jobject.Value<string>("maskId");
        }

        try
        {
            return JObject.FromObject(resultData).Value<string>("maskId");
        }
        catch
        {
            return null;
        }
    }
}
