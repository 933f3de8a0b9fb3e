/*
 * Manages two catalogues of media, effects and fonts: a preloaded one read from StreamingAssets
 * and never written, and a user one whose uploaded files and JSON index live under the given root.
 * Every item is stamped with its source when read, and FullPath uses that source to resolve the
 * item's relative file path against the right folder. Lookups search user items before preloaded
 * ones. Uploads write their files, update the user index in memory and rewrite its JSON under
 * _lock. ResolveFont builds TMP font assets from font files and caches them by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

/// <summary>
/// The media, effects and fonts offered to content: preloaded items listed in
/// StreamingAssets/ContentLibrary/library.json, and user uploads kept under a "ContentLibrary"
/// folder of the given root with their own index. Instance throws until Initialize runs.
/// </summary>
public sealed class ContentLibrary
{
    /// <summary>
    /// ReadIndex also replaces null lists, so the rest of the class treats all three as non-null.
    /// </summary>
    [Serializable]
    private sealed class LibraryIndex
    {
        public List<LibraryMediaItem> media = new List<LibraryMediaItem>();
        public List<LibraryEffectItem> effects = new List<LibraryEffectItem>();
        public List<LibraryFontItem> fonts = new List<LibraryFontItem>();
    }

    /// <summary>
    /// Longest side in pixels for generated media thumbnails; smaller images keep their size.
    /// </summary>
    private const int ThumbnailSize = 256;

    private static ContentLibrary _instance;

    public static ContentLibrary Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("ContentLibrary is not initialized. Call ContentLibrary.Initialize first.");
            }

            return _instance;
        }
    }

    /// <summary>
    /// Only the first call with a non-blank root creates the library, so EffectAssetLoader calling
    /// this on every load costs nothing after the first.
    /// </summary>
    public static void Initialize(string rootPath)
    {
        if (_instance != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return;
        }

        _instance = new ContentLibrary(rootPath);
    }

    private readonly string _preloadedRoot;
    private readonly string _userRoot;
    private readonly string _indexPath;
    private readonly object _lock = new object();
    private readonly LibraryIndex _preloaded;
    private readonly LibraryIndex _user;
    /// <summary>
    /// Created TMP font assets keyed by full font path; a null entry records a failed load. Cleared
    /// whenever user fonts change.
    /// </summary>
    private readonly Dictionary<string, TMP_FontAsset> _fontAssets = new Dictionary<string, TMP_FontAsset>(StringComparer.Ordinal);

    /// <summary>
    /// A missing or unreadable index file gives an empty index, both for the preloaded and the user
    /// one.
    /// </summary>
    private ContentLibrary(string rootPath)
    {
        _preloadedRoot = Path.Combine(Application.streamingAssetsPath, "ContentLibrary");
        _preloaded = ReadIndex(Path.Combine(_preloadedRoot, "library.json"), "preloaded");
        _userRoot = Path.Combine(rootPath, "ContentLibrary");
        Directory.CreateDirectory(_userRoot);
        _indexPath = Path.Combine(_userRoot, "library_user.json");
        _user = ReadIndex(_indexPath, "user");
    }

    public LibraryMediaItem SaveUserMedia(byte[] bytes, string fileName, string mime)
    {
        if (bytes == null || bytes.Length == 0)
        {
            throw new ArgumentException("Media file is empty.");
        }

        fileName = SafeFileName(fileName, "media.bin");
        // A blank or generic mime is replaced by a guess from the extension, e.g. "clip.MOV"
        // becomes video/quicktime.
        if (string.IsNullOrWhiteSpace(mime) || mime == "application/octet-stream")
        {
            mime = GuessMime(fileName);
        }

        // Each upload gets a new id from the first 12 hex digits of a random Guid, so uploading
        // the same file twice adds two items.
        string id = "user-media-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // The stored path is relative to the user root: "media/", the id and the lowercased
        // extension.
        string file = Path.Combine("media", id + Path.GetExtension(fileName).ToLowerInvariant());
        Directory.CreateDirectory(Path.Combine(_userRoot, "media"));
        File.WriteAllBytes(Path.Combine(_userRoot, file), bytes);

        // Anything that isn't video, including an unrecognised type, counts as an image. A
        // thumbnail is attempted and stays null when the bytes don't decode.
        bool isVideo = mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
        var item = new LibraryMediaItem
        {
            id = id,
            name = fileName,
            source = "user",
            mediaType = isVideo ? "video" : "image",
            mime = mime,
            sizeBytes = bytes.Length,
            file = file,
            thumbnail = isVideo ? null : MakeThumbnail(bytes, id)
        };

        // Only the index change is locked; the file is already on disk under its unique name.
        lock (_lock)
        {
            _user.media.Add(item);
            SaveIndex();
        }

        return item;
    }

    /// <summary>
    /// Uploads of the same file name share one effect, each platform keeping its own bundle file.
    /// </summary>
    public LibraryEffectItem SaveUserEffect(byte[] bytes, string fileName, string platform)
    {
        fileName = SafeFileName(fileName, "effect.bundle");
        // Example: "My Glow.bundle" gives the id "user-effect-my-glow", so a later upload with
        // that name updates the same item.
        string id = "user-effect-" + Slug(Path.GetFileNameWithoutExtension(fileName));
        lock (_lock)
        {
            // The write happens inside the lock, so two uploads for one id and platform can't
            // interleave deleting and writing the folder. It throws before the index is touched
            // when the bytes or platform are empty.
            string file = WritePlatformFile("effects", id, platform, fileName, bytes);
            LibraryEffectItem item = _user.effects.FirstOrDefault(e => e.id == id);
            if (item == null)
            {
                item = new LibraryEffectItem { id = id, name = Path.GetFileNameWithoutExtension(fileName), source = "user", kind = "assetBundle", category = "custom" };
                _user.effects.Add(item);
            }

            // The key is slugged the same way GetEffectPath slugs its argument, so "Windows 64" is
            // stored and found as "windows-64".
            item.files[Slug(platform)] = file;
            SaveIndex();
            return item;
        }
    }

    public LibraryFontItem SaveUserFont(byte[] bytes, string fileName, string platform)
    {
        fileName = SafeFileName(fileName, "font.ttf");
        string id = "user-font-" + Slug(Path.GetFileNameWithoutExtension(fileName));
        lock (_lock)
        {
            string file = WritePlatformFile("fonts", id, platform, fileName, bytes);
            LibraryFontItem item = _user.fonts.FirstOrDefault(f => f.id == id);
            if (item == null)
            {
                string ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
                // kind is the lowercase extension without the dot, e.g. "ttf", or "font" when
                // there is none. It is set on the first upload only.
                item = new LibraryFontItem { id = id, name = Path.GetFileNameWithoutExtension(fileName), source = "user", kind = ext.Length > 0 ? ext : "font" };
                _user.fonts.Add(item);
            }

            item.files[Slug(platform)] = file;
            // Dropping every cached asset makes ResolveFont rebuild from the newly written file.
            _fontAssets.Clear();
            SaveIndex();
            return item;
        }
    }

    public LibraryMediaItem GetMedia(string id)
    {
        lock (_lock)
        {
            // User items are searched first, so an upload with a preloaded item's id hides that
            // item.
            return _user.media.FirstOrDefault(m => m.id == id) ?? _preloaded.media.FirstOrDefault(m => m.id == id);
        }
    }

    public LibraryEffectItem GetEffect(string id)
    {
        lock (_lock)
        {
            return _user.effects.FirstOrDefault(e => e.id == id) ?? _preloaded.effects.FirstOrDefault(e => e.id == id);
        }
    }

    public LibraryFontItem GetFont(string id)
    {
        lock (_lock)
        {
            return _user.fonts.FirstOrDefault(f => f.id == id) ?? _preloaded.fonts.FirstOrDefault(f => f.id == id);
        }
    }

    public string GetMediaPath(string id)
    {
        LibraryMediaItem item = GetMedia(id);
        // Null for an unknown id or an item without a file.
        return item == null ? null : FullPath(item.source, item.file);
    }

    public string GetMediaThumbnailPath(string id)
    {
        LibraryMediaItem item = GetMedia(id);
        // Video uploads get no thumbnail, so this is null for them.
        return item == null ? null : FullPath(item.source, item.thumbnail);
    }

    public string GetEffectThumbnailPath(string id)
    {
        LibraryEffectItem item = GetEffect(id);
        return item == null ? null : FullPath(item.source, item.thumbnail);
    }

    public string GetEffectCategory(string id)
    {
        return GetEffect(id)?.category;
    }

    /// <summary>
    /// The effect's bundle file for the platform, or with a blank platform the first one saved;
    /// null when there is none.
    /// </summary>
    public string GetEffectPath(string id, string platform)
    {
        LibraryEffectItem item = GetEffect(id);
        if (item?.files == null)
        {
            return null;
        }

        string file = string.IsNullOrWhiteSpace(platform)
            ? item.files.Values.FirstOrDefault()
            : item.files.TryGetValue(Slug(platform), out string found) ? found : null;
        // FullPath returns null when no file matched.
        return FullPath(item.source, file);
    }

    public IEnumerable<LibraryMediaItem> GetPreloadedMedia()
    {
        // Each getter returns a copy made under the lock, so callers may enumerate it while
        // uploads change the index.
        lock (_lock) return _preloaded.media.ToList();
    }

    public IEnumerable<LibraryMediaItem> GetUserMedia()
    {
        lock (_lock) return _user.media.ToList();
    }

    public IEnumerable<LibraryEffectItem> GetPreloadedEffects()
    {
        lock (_lock) return _preloaded.effects.ToList();
    }

    public IEnumerable<LibraryEffectItem> GetUserEffects()
    {
        lock (_lock) return _user.effects.ToList();
    }

    public IEnumerable<LibraryFontItem> GetPreloadedFonts()
    {
        lock (_lock) return _preloaded.fonts.ToList();
    }

    public IEnumerable<LibraryFontItem> GetUserFonts()
    {
        lock (_lock) return _user.fonts.ToList();
    }

    /// <summary>
    /// Only user items are deleted, with their files; false when no user item has the id.
    /// </summary>
    public bool DeleteUserMedia(string id)
    {
        lock (_lock)
        {
            // Only user items are searched, so preloaded files can't be removed here.
            LibraryMediaItem item = _user.media.FirstOrDefault(m => m.id == id);
            if (item == null)
            {
                return false;
            }

            // The media file and thumbnail are removed before the item leaves the index; a missing
            // file is skipped.
            DeleteFile(FullPath(item.source, item.file));
            DeleteFile(FullPath(item.source, item.thumbnail));
            _user.media.Remove(item);
            SaveIndex();
            return true;
        }
    }

    public bool DeleteUserEffect(string id)
    {
        lock (_lock)
        {
            // The && short-circuits: the folder is removed and the index saved only when an item
            // was removed. DeleteItemFolder itself always returns true.
            return _user.effects.RemoveAll(e => e.id == id) > 0 && DeleteItemFolder("effects", id);
        }
    }

    public bool DeleteUserFont(string id)
    {
        lock (_lock)
        {
            // The cache is cleared even when no font matches.
            _fontAssets.Clear();
            return _user.fonts.RemoveAll(f => f.id == id) > 0 && DeleteItemFolder("fonts", id);
        }
    }

    /// <summary>
    /// Matches a library font by id or name (ignoring case) and makes a TMP font asset from its
    /// file; null when no font matches or the file can't be loaded.
    /// </summary>
    public TMP_FontAsset ResolveFont(string fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily))
        {
            return null;
        }

        lock (_lock)
        {
            // User fonts are checked first, and the first font whose id or name matches wins, e.g.
            // "roboto" matches a font named "Roboto".
            LibraryFontItem item = _user.fonts.Concat(_preloaded.fonts).FirstOrDefault(f =>
                string.Equals(f.id, fontFamily, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(f.name, fontFamily, StringComparison.OrdinalIgnoreCase));
            // Takes the font's first saved file, whatever platform it was saved for.
            string path = item?.files == null ? null : FullPath(item.source, item.files.Values.FirstOrDefault());
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            // Each path gets one font asset. A failed load is cached as null, so later calls
            // return null until a font upload or delete clears the cache.
            if (!_fontAssets.TryGetValue(path, out TMP_FontAsset asset))
            {
                try
                {
                    asset = TMP_FontAsset.CreateFontAsset(new Font(path));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ContentLibrary] Failed to load font '{path}': {ex.Message}");
                    asset = null;
                }

                _fontAssets[path] = asset;
            }

            return asset;
        }
    }

    private string WritePlatformFile(string folder, string id, string platform, string fileName, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            throw new ArgumentException("Uploaded file is empty.");
        }

        // A platform made only of spaces or punctuation, such as " - ", slugs to empty and is
        // rejected.
        if (string.IsNullOrWhiteSpace(Slug(platform)))
        {
            throw new ArgumentException("Missing platform.");
        }

        // Files are grouped as folder/id/platform under the user root, e.g.
        // fonts/user-font-my-font/windows/My Font.ttf. The returned path is relative to that root.
        string dir = Path.Combine(folder, id, Slug(platform));
        // One file a platform: a new upload replaces what the platform had.
        if (Directory.Exists(Path.Combine(_userRoot, dir)))
        {
            Directory.Delete(Path.Combine(_userRoot, dir), true);
        }

        Directory.CreateDirectory(Path.Combine(_userRoot, dir));
        string file = Path.Combine(dir, fileName);
        File.WriteAllBytes(Path.Combine(_userRoot, file), bytes);
        return file;
    }

    private bool DeleteItemFolder(string folder, string id)
    {
        string dir = Path.Combine(_userRoot, folder, id);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }

        // Saves the index after the folder is gone; both callers hold _lock.
        SaveIndex();
        return true;
    }

    private string MakeThumbnail(byte[] bytes, string id)
    {
        var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage decodes the bytes and resizes the texture to the image. For bytes Unity can't
        // decode it returns false, and the item gets no thumbnail.
        if (!image.LoadImage(bytes))
        {
            return null;
        }

        // The scale never exceeds 1, so thumbnails only shrink: 1024x512 gives scale 0.25 and a
        // 256x128 thumbnail, while 200x100 stays 200x100.
        float scale = Mathf.Min(1f, ThumbnailSize / (float)Mathf.Max(image.width, image.height));
        int w = Mathf.Max(1, Mathf.RoundToInt(image.width * scale));
        int h = Mathf.Max(1, Mathf.RoundToInt(image.height * scale));
        Color32[] src = image.GetPixels32();
        var dst = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Nearest-neighbour sampling: in the 1024x512 case each target pixel (x, y) reads
                // source pixel (4x, 4y).
                dst[y * w + x] = src[(y * image.height / h) * image.width + x * image.width / w];
            }
        }

        var thumb = new Texture2D(w, h, TextureFormat.RGBA32, false);
        thumb.SetPixels32(dst);
        thumb.Apply();
        // Saved as PNG under "thumbnails" with the media id as its name; the returned path is
        // relative to the user root.
        string file = Path.Combine("thumbnails", id + ".png");
        Directory.CreateDirectory(Path.Combine(_userRoot, "thumbnails"));
        File.WriteAllBytes(Path.Combine(_userRoot, file), thumb.EncodeToPNG());
        return file;
    }

    private string FullPath(string source, string file)
    {
        if (string.IsNullOrWhiteSpace(file))
        {
            return null;
        }

        // Any source other than "preloaded" resolves against the user root.
        return Path.Combine(source == "preloaded" ? _preloadedRoot : _userRoot, file);
    }

    private static LibraryIndex ReadIndex(string path, string source)
    {
        LibraryIndex index = null;
        try
        {
            if (File.Exists(path))
            {
                index = JsonConvert.DeserializeObject<LibraryIndex>(File.ReadAllText(path));
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ContentLibrary] Failed to read '{path}': {ex.Message}");
        }

        index = index ?? new LibraryIndex();
        // Null lists are replaced, and entries that are null or lack an id are dropped.
        index.media = (index.media ?? new List<LibraryMediaItem>()).Where(m => m != null && !string.IsNullOrWhiteSpace(m.id)).ToList();
        index.effects = (index.effects ?? new List<LibraryEffectItem>()).Where(e => e != null && !string.IsNullOrWhiteSpace(e.id)).ToList();
        index.fonts = (index.fonts ?? new List<LibraryFontItem>()).Where(f => f != null && !string.IsNullOrWhiteSpace(f.id)).ToList();
        // The source comes from which file was read and overrides any value in the JSON, so
        // FullPath picks the right root.
        index.media.ForEach(m => m.source = source);
        index.effects.ForEach(e => e.source = source);
        index.fonts.ForEach(f => f.source = source);
        return index;
    }

    /// <summary>
    /// The caller must hold _lock.
    /// </summary>
    private void SaveIndex()
    {
        // Only the user index is written; the preloaded index file is never changed.
        File.WriteAllText(_indexPath, JsonConvert.SerializeObject(_user, Formatting.Indented));
    }

    private static void DeleteFile(string path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string SafeFileName(string fileName, string fallback)
    {
        // Path.GetFileName drops directory parts, e.g. "../x/a.png" becomes "a.png". Blank input,
        // or a name ending in a separator, gets the fallback.
        string name = string.IsNullOrWhiteSpace(fileName) ? null : Path.GetFileName(fileName.Trim());
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }

    private static string Slug(string value)
    {
        // Lowercases the value and turns every character that isn't a letter or digit into '-',
        // then trims dashes at the ends: " My Font! " gives "my-font". Inner runs aren't merged,
        // so "a  b" gives "a--b".
        string slug = new string((value ?? string.Empty).Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        return slug.Trim('-');
    }

    private static string GuessMime(string fileName)
    {
        // Only these extensions are recognised; anything else stays application/octet-stream.
        switch (Path.GetExtension(fileName).ToLowerInvariant())
        {
            case ".png": return "image/png";
            case ".jpg":
            case ".jpeg": return "image/jpeg";
            case ".gif": return "image/gif";
            case ".mp4": return "video/mp4";
            case ".mov": return "video/quicktime";
            case ".webm": return "video/webm";
            default: return "application/octet-stream";
        }
    }
}
