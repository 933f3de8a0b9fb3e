/// <summary>
/// Where embeddings are computed; Client (the default value) leaves it to the web UI.
/// </summary>
public enum EmbeddingComputeMode
{
    Client,
    Server
}
