/// <summary>
/// Describes where a command came from.
/// </summary>
public sealed class CommandContext
{
    /// <summary>
    /// Compared case-insensitively against "osc" to skip revision and autosave.
    /// </summary>
    public string transport;
    public object transportContext;
    public string originClientId;
}
