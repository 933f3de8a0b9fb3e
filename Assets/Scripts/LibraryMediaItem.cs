using System;
using System.Collections.Generic;

/// <summary>
/// A media entry of the content library; file and thumbnail are relative to the library folder
/// the entry came from (StreamingAssets for preloaded items, persistentDataPath for user items).
/// </summary>
[Serializable]
public sealed class LibraryMediaItem
{
    public string id;
    public string name;
    public string source;
    public string mediaType;
    public string mime;
    public long sizeBytes;
    public string file;
    public string thumbnail;
}

/// <summary>
/// An effect entry; files maps a platform name to the effect's bundle file for that platform.
/// </summary>
[Serializable]
public sealed class LibraryEffectItem
{
    public string id;
    public string name;
    public string source;
    public string kind;
    public string category;
    public string thumbnail;
    public Dictionary<string, string> files = new Dictionary<string, string>();
}

/// <summary>
/// A font entry; files maps a platform name to the font file uploaded for it.
/// </summary>
[Serializable]
public sealed class LibraryFontItem
{
    public string id;
    public string name;
    public string source;
    public string kind;
    public Dictionary<string, string> files = new Dictionary<string, string>();
}
