/*
 * Exposes asset-store and content-library operations as commands that return a CommandResult.
 * Asset commands wrap AssetStore entries into AssetRefDto through AssetRefOf. AssetRefOf attaches
 * base64 file bytes only when a single asset's file is fetched. The library list commands merge
 * preloaded and user entries, preloaded first, and give a thumbnail URL only when the library
 * reports a thumbnail path. All three delete commands share LibraryDelete, which refuses any item
 * whose source is not "user".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;

public sealed partial class GarraDexApi
{
    public CommandResult AssetList()
    {
        return CommandResult.Success(AssetStore.Instance.ListAssets().Select(a => AssetRefOf(a)).ToList());
    }

    public CommandResult AssetUpload(byte[] bytes, string filename, string mime)
    {
        AssetInfo asset = AssetStore.Instance.SaveAsset(bytes, filename, mime);
        return asset == null ? CommandResult.Fail("Asset could not be saved.") : CommandResult.Success(AssetRefOf(asset));
    }

    public CommandResult AssetGetFile(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return CommandResult.Fail("Missing asset id.");
        }

        AssetInfo asset = AssetStore.Instance.GetAsset(id);
        // A store entry whose file has gone from disk is also reported as not found.
        if (asset == null || string.IsNullOrWhiteSpace(asset.localPath) || !File.Exists(asset.localPath))
        {
            return CommandResult.Fail($"Asset '{id}' not found.");
        }

        // The whole file is read into memory and base64-encoded, which makes it about a third
        // larger. For example, a 3 MB file becomes about 4 MB of text in the reply.
        return CommandResult.Success(AssetRefOf(asset, File.ReadAllBytes(asset.localPath)));
    }

    public CommandResult LibraryMediaList()
    {
        ContentLibrary library = ContentLibrary.Instance;
        // Preloaded items are listed before user items.
        return CommandResult.Success(library.GetPreloadedMedia().Concat(library.GetUserMedia()).Select(m => new LibraryMediaItemDto
        {
            id = m.id,
            name = m.name,
            source = m.source,
            thumbnailUrl = library.GetMediaThumbnailPath(m.id) != null ? LibraryRoutes.BuildThumbnailUrl("media", m.id) : null,
            mediaType = m.mediaType,
            mime = m.mime,
            sizeBytes = m.sizeBytes
        }).ToList());
    }

    public CommandResult LibraryMediaDelete(string id)
    {
        return LibraryDelete("Media", id, ContentLibrary.Instance.GetMedia(id)?.source, ContentLibrary.Instance.DeleteUserMedia);
    }

    public CommandResult LibraryEffectsList()
    {
        ContentLibrary library = ContentLibrary.Instance;
        return CommandResult.Success(library.GetPreloadedEffects().Concat(library.GetUserEffects()).Select(e => new LibraryEffectItemDto
        {
            id = e.id,
            name = e.name,
            source = e.source,
            thumbnailUrl = library.GetEffectThumbnailPath(e.id) != null ? LibraryRoutes.BuildThumbnailUrl("effect", e.id) : null,
            kind = e.kind,
            category = e.category
        }).ToList());
    }

    public CommandResult LibraryEffectsDelete(string id)
    {
        return LibraryDelete("Effect", id, ContentLibrary.Instance.GetEffect(id)?.source, ContentLibrary.Instance.DeleteUserEffect);
    }

    public CommandResult LibraryFontsList()
    {
        ContentLibrary library = ContentLibrary.Instance;
        // Fonts never get a thumbnail URL.
        return CommandResult.Success(library.GetPreloadedFonts().Concat(library.GetUserFonts()).Select(f => new LibraryFontItemDto
        {
            id = f.id,
            name = f.name,
            source = f.source,
            thumbnailUrl = null,
            kind = f.kind
        }).ToList());
    }

    public CommandResult LibraryFontsDelete(string id)
    {
        return LibraryDelete("Font", id, ContentLibrary.Instance.GetFont(id)?.source, ContentLibrary.Instance.DeleteUserFont);
    }

    /// <summary>
    /// Checks run in this order: blank id, then unknown item (null source), then a non-user source
    /// or a delete callback that returns false. The last two both give the "preloaded" message.
    /// Because || short-circuits, delete is only called when source is "user". For example, label
    /// "Font", id "x", source "user" and a delete that returns false gives "Font 'x' is preloaded
    /// and can't be deleted."
    /// </summary>
    private static CommandResult LibraryDelete(string label, string id, string source, Func<string, bool> delete)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return CommandResult.Fail($"Missing {label.ToLowerInvariant()} id.");
        }

        if (source == null)
        {
            return CommandResult.Fail($"{label} '{id}' not found.");
        }

        if (source != "user" || !delete(id))
        {
            return CommandResult.Fail($"{label} '{id}' is preloaded and can't be deleted.");
        }

        return CommandResult.Success(new { id, deleted = true });
    }


    /// <summary>
    /// bytesBase64 is always overwritten, so list and upload replies carry no file data even if
    /// ToAssetRef set some.
    /// </summary>
    private static AssetRefDto AssetRefOf(AssetInfo asset, byte[] bytes = null)
    {
        AssetRefDto dto = ScanStore.ToAssetRef(asset);
        dto.bytesBase64 = bytes != null ? Convert.ToBase64String(bytes) : null;
        return dto;
    }
}
