using Newtonsoft.Json.Linq;

/// <summary>
/// Canonical parsing for GarraDex wire messages.
/// Canonical format is documented as:
/// { \"type\": \"command\", \"action\": \"...\", \"data\": { ... } }
/// This keeps backwards compatibility by still allowing direct command/data fields.
/// </summary>
public static class GarraDexCommandParsing
{
    /// <summary>
    /// Returns the command path for a message.
    /// </summary>
    public static string ExtractCommand(JObject message)
    {
        if (message == null)
        {
            return null;
        }

        // For example {"type":"command","action":"mask.list"} and {"type":"mask.list"} both give
        // "mask.list", while {"command":"mask.list"} with no type gives it too.
        var type = message.Value<string>("type");
        var action = message.Value<string>("action") ?? message.Value<string>("command");

        // "action" is used only when type is "command" or absent; any other type value is itself
        // taken as the command.
        if (!string.IsNullOrWhiteSpace(type) && string.Equals(type, "command", System.StringComparison.OrdinalIgnoreCase))
        {
            return action;
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            return type;
        }

        return action;
    }
}
