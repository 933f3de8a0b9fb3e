/// <summary>
/// Builds the common HTTP response envelope: { ok, message, data, revision, originClientId }.
/// </summary>
public static class ApiResponseFactory
{
    /// <summary>
    /// Plain data with public fields and no logic; Success and Error each fill all five members.
    /// </summary>
    public sealed class ApiResponse
    {
        public bool ok;
        public string message;
        public object data;
        /// <summary>
        /// Stays null unless the caller passes a revision.
        /// </summary>
        public long? revision;
        public string originClientId;
    }

    public static ApiResponse Success(string message, object data = null, long? revision = null, string originClientId = null)
    {
        return new ApiResponse { ok = true, message = message, data = data, revision = revision, originClientId = originClientId };
    }

    /// <summary>
    /// Same envelope as Success but with ok false; data can still carry details for the caller.
    /// </summary>
    public static ApiResponse Error(string message, object data = null, long? revision = null, string originClientId = null)
    {
        return new ApiResponse { ok = false, message = message, data = data, revision = revision, originClientId = originClientId };
    }
}
