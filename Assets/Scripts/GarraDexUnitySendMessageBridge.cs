/*
 * Accepts one JSON string per call, as used by SendMessage, and parses it into a command name and
 * payload. It runs the command through GarraDexCommandDispatcher.Execute on the calling thread and
 * serializes a response object, which is stored in LastResponseJson. CommandWithCallback also
 * delivers that response string to a method on a named GameObject when the message supplies one.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Unity-side command bridge for the canonical JSON message shape.
/// Supports WebGL-style push/pull by invoking callbacks via SendMessage.
/// </summary>
public class GarraDexUnitySendMessageBridge : MonoBehaviour
{
    /// <summary>
    /// Overwritten by every Command or CommandWithCallback call, so it only holds the latest
    /// response.
    /// </summary>
    public string LastResponseJson { get; private set; }

    /// <summary>
    /// Fire-and-wait command path. Response is stored in LastResponseJson.
    /// </summary>
    public void Command(string json)
    {
        LastResponseJson = ExecuteCommand(json);
    }

    /// <summary>
    /// Command path with optional Unity callback when payload.callback is supplied.
    /// If no callback is supplied, this is still safe for backwards compatibility.
    /// </summary>
    public void CommandWithCallback(string json)
    {
        var response = ExecuteCommand(json, out var callbackSpec);
        LastResponseJson = response;

        if (callbackSpec != null)
        {
            // The target is looked up by name on each call. If no GameObject has that name, the
            // callback is skipped without error.
            var target = GameObject.Find(callbackSpec.gameObject);
            if (target != null)
            {
                // DontRequireReceiver means a missing method on the target raises no error. The
                // response string is the single argument.
                target.SendMessage(callbackSpec.method, response, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    private string ExecuteCommand(string json)
    {
        return ExecuteCommand(json, out _);
    }

    private string ExecuteCommand(string json, out CallbackSpec callback)
    {
        callback = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            return JsonConvert.SerializeObject(new { ok = false, error = "Empty command." });
        }

        JObject parsed;
        try
        {
            parsed = JObject.Parse(json);
        }
        catch (JsonException)
        {
            return JsonConvert.SerializeObject(new { ok = false, error = "Invalid JSON." });
        }

        // With type "command", the name comes from "action" or "command". Any other non-empty type
        // is used as the name itself.
        var commandName = GarraDexCommandParsing.ExtractCommand(parsed) ?? parsed.Value<string>("command");
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return JsonConvert.SerializeObject(new { ok = false, error = "Missing command." });
        }

        // Without a "data" object, the whole message is the payload, so envelope keys like "type",
        // "id" and "callback" also reach the command.
        var data = parsed["data"] as JObject ?? parsed;

        // A "callback" object takes precedence over the flat callbackGameObject/callbackMethod
        // pair. The flat form needs both values to be non-blank.
        if (parsed["callback"] is JObject callbackObj)
        {
            callback = callbackObj.ToObject<CallbackSpec>();
        }
        else
        {
            var cbGameObject = parsed.Value<string>("callbackGameObject");
            var cbMethod = parsed.Value<string>("callbackMethod");
            if (!string.IsNullOrWhiteSpace(cbGameObject) && !string.IsNullOrWhiteSpace(cbMethod))
            {
                callback = new CallbackSpec
                {
                    gameObject = cbGameObject,
                    method = cbMethod
                };
            }
        }

        // The transport is not "osc", so successful mutations here get a revision and autosave. No
        // originClientId is set, so the result's originClientId is null.
        var result = GarraDexCommandDispatcher.Execute(
            commandName,
            data,
            new CommandContext { transport = "unitysendmessage", transportContext = this });

        // The caller's "id" is echoed when given. Otherwise a fresh GUID is used, which the caller
        // cannot match to its request.
        var requestId = parsed.Value<string>("id") ?? System.Guid.NewGuid().ToString();

        // Only ok, error (null on success), data and the id are written. The dispatcher's revision
        // and originClientId are not part of this response.
        return JsonConvert.SerializeObject(new
        {
            type = "response",
            id = requestId,
            ok = result.ok,
            error = result.ok ? null : result.error,
            result = result.data
        });
    }

    /// <summary>
    /// Field names match the JSON keys "gameObject" and "method" read by ToObject.
    /// </summary>
    private sealed class CallbackSpec
    {
        public string gameObject;
        public string method;
    }
}
