/// <summary>
/// Standard result object for command execution.
/// </summary>
public sealed class CommandResult
{
    /// <summary>
    /// Only Success sets ok to true; both Fail overloads leave it false. None of the factories set
    /// revision or originClientId, so those stay null unless assigned afterwards.
    /// </summary>
    public bool ok;
    public string error;
    public string errorCode;
    public object data;
    public long? revision;
    public string originClientId;

    public static CommandResult Success(object data = null)
    {
        return new CommandResult
        {
            ok = true,
            data = data
        };
    }

    /// <summary>
    /// This overload leaves errorCode and data null, while the three-argument overload below fills
    /// both of them.
    /// </summary>
    public static CommandResult Fail(string error)
    {
        return new CommandResult
        {
            ok = false,
            error = error
        };
    }

    public static CommandResult Fail(string error, string errorCode, object data = null)
    {
        return new CommandResult
        {
            ok = false,
            error = error,
            errorCode = errorCode,
            data = data
        };
    }
}
