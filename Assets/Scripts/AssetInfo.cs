using System;

/// <summary>
/// One stored file: hash is the SHA-256 hex of its bytes, localPath where it lies on disk.
/// </summary>
[Serializable]
public sealed class AssetInfo
{
    public string id;
    public string name;
    public string mime;
    public long sizeBytes;
    public string hash;
    public string localPath;
}
