/*
 * Handles one incoming WebSocket text message by parsing it as a JSON object and extracting the
 * command name. It then either updates the sender's event subscriptions or runs the command
 * through GarraDexCommandDispatcher with a websocket CommandContext. After a successful command it
 * sends follow-up broadcasts: an event specific to embedding uploads, scan uploads or scan auto
 * masks, plus state.changed whenever the result carries a revision. The CommandResult is returned
 * in every case, including parse and missing-command failures.
 */
using System;
using EmbedIO.WebSockets;
using GarraDex.Api.Models;
using GarraDex.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class WebSocketCommandRouter
{
	public static CommandResult HandleMessage(string json, IWebSocketContext context)
	{
		JObject root;
		try
		{
			// Malformed JSON, and JSON whose top level is not an object, both fail here.
			root = JObject.Parse(json);
		}
		catch (JsonException)
		{
			return CommandResult.Fail("Invalid JSON payload.");
		}

		var command = GarraDexCommandParsing.ExtractCommand(root);
		if (string.IsNullOrWhiteSpace(command))
		{
			return CommandResult.Fail("Missing command type.");
		}

		// Arguments come from a nested data object when present. Otherwise the whole message is
		// used, so arguments may sit beside the command at the top level.
		var data = root["data"] as JObject ?? root;
		// Subscription commands are handled here and never reach the dispatcher, so they produce
		// no state.changed broadcast. A missing types array passes an empty list.
		if (command == "event.subscribe")
		{
			var types = data?["types"]?.ToObject<string[]>() ?? Array.Empty<string>();
			GarraDexWebSocketModule.Subscribe(context, types);
			return CommandResult.Success(new { subscribed = true });
		}
		if (command == "event.unsubscribe")
		{
			var types = data?["types"]?.ToObject<string[]>() ?? Array.Empty<string>();
			GarraDexWebSocketModule.Unsubscribe(context, types);
			return CommandResult.Success(new { subscribed = false });
		}

		// The sender's client id is looked up from the socket module and passed in the context.
		var result = GarraDexCommandDispatcher.Execute(command, data, new CommandContext
		{
			transport = "websocket",
			transportContext = context,
			originClientId = GarraDexWebSocketModule.GetClientId(context)
		});

		// At most one of these branches runs per command. Embedding uploads are reported as ready
		// with the result data as status. Scan uploads query the current default embedding status
		// and fall back to missing.
		if (result.ok && string.Equals(command, "embedding.upload", StringComparison.OrdinalIgnoreCase))
		{
			_ = GarraDexWebSocketModule.BroadcastAsync("embedding.updated", new
			{
				type = "embedding.updated",
				state = "ready",
				status = result.data,
				revision = result.revision,
				originClientId = result.originClientId
			});
		}
		else if (result.ok && string.Equals(command, "scan.upload", StringComparison.OrdinalIgnoreCase))
		{
			var embeddingStatus = GarraDexApi.Instance.DefaultEmbeddingStatus();
			_ = GarraDexWebSocketModule.BroadcastAsync("embedding.updated", new
			{
				type = "embedding.updated",
				state = embeddingStatus?.state ?? "missing",
				status = embeddingStatus,
				revision = result.revision,
				originClientId = result.originClientId
			});
		}
		else if (result.ok && string.Equals(command, "scan.autoMasks.upload", StringComparison.OrdinalIgnoreCase))
		{
			_ = GarraDexWebSocketModule.BroadcastAsync("scanAutoMasksUpdated", new
			{
				type = "scanAutoMasksUpdated",
				data = result.data,
				revision = result.revision,
				originClientId = result.originClientId
			});
		}
		else if (ShouldBroadcastScanAutoMasksUpdated(command, data, result))
		{
			_ = GarraDexWebSocketModule.BroadcastAsync("scanAutoMasksUpdated", new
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

		// state.changed goes out for any successful command that carries a revision, in addition
		// to any event above.
		if (result.ok && result.revision.HasValue)
		{
			_ = GarraDexWebSocketModule.BroadcastAsync("state.changed", new
			{
				type = "state.changed",
				command,
				revision = result.revision.Value,
				originClientId = result.originClientId
			});
		}

		return result;
	}

	/// <summary>
	/// True only for a successful mask.create or mask.remove whose resolved id starts with
	/// scan-auto-mask- (ignoring case). Any other mask id produces no auto-mask event.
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
	/// For mask.create, a maskId in the result data takes precedence over the id in the request.
	/// mask.remove always uses the request id, and other commands yield null.
	/// </summary>
	private static string ResolveMaskId(string command, JObject data, CommandResult result)
	{
		if (string.Equals(command, "mask.create", StringComparison.OrdinalIgnoreCase))
		{
			var createdMaskId = ExtractMaskIdFromResultData(result?.data);
			return createdMaskId ?? data?.Value<string>("id");
		}

		if (string.Equals(command, "mask.remove", StringComparison.OrdinalIgnoreCase))
		{
			return data?.Value<string>("id");
		}

		return null;
	}

	/// <summary>
	/// Reads maskId from the result data, whether it is already a JObject or another object
	/// serialized with JObject.FromObject. Null data, values that do not serialize to an object,
	/// and any other failure all give null.
	/// </summary>
	private static string ExtractMaskIdFromResultData(object resultData)
	{
		if (resultData == null)
		{
			return null;
		}

		if (resultData is JObject jObject)
		{
			return jObject.Value<string>("maskId");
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
