/*
 * Implements the scene content commands. Most of them fetch both the stored DTO from _state and
 * the live component from the scene manager through TryGetContent. They then change the component,
 * write the DTO back to _state and return it. TryGetContent requires the item to exist in both
 * places and the component to have the requested type. Creation goes through CreateContent, which
 * checks the mask, assigns or rejects the id, builds the component through ProjectApplier and
 * stores the transform read back from it. Effect params pass through TryNormalizeParam, so only
 * numbers, booleans and colour or number strings reach materials. SceneBatch runs envelopes
 * through GarraDexCommandDispatcher one by one and collects their results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using GarraDex.Assets.Public;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public sealed partial class GarraDexApi
{
    /// <summary>
    /// The source can arrive as a full AssetRefDto or only as sourceId. The library item fills in a
    /// missing name and mime, and its media type is used unless the request names one.
    /// </summary>
    public CommandResult ContentCreateMedia(ContentCreateMediaRequest request)
    {
        if (request == null) return CommandResult.Fail("Missing media request.");
        var source = request.source ?? new AssetRefDto();
        if (string.IsNullOrWhiteSpace(source.id)) source.id = request.sourceId;
        ContentLibrary.Initialize(Application.persistentDataPath);
        var item = string.IsNullOrWhiteSpace(source.id) ? null : ContentLibrary.Instance.GetMedia(source.id);
        if (item == null) return CommandResult.Fail($"Media '{source.id}' not found.");
        source.name ??= item.name;
        source.mime ??= item.mime;
        var dto = new MediaItemDto
        {
            source = source,
            mediaType = request.mediaType ?? item.mediaType,
            sampling = request.sampling,
            posterFrame = request.posterFrame
        };
        // The display name falls back to the library item's name here, and then to the id in
        // CreateContent.
        return CreateContent(dto, "media", request.id, request.maskId, request.name ?? item.name, request.visible);
    }

    public CommandResult ContentCreateText(ContentCreateTextRequest request)
    {
        if (request == null) return CommandResult.Fail("Missing text request.");
        // Font size defaults to 64 px, and bold and italic default to false. The other style
        // fields pass through as sent, possibly null.
        var dto = new TextItemDto
        {
            text = request.text ?? string.Empty,
            fontFamily = request.fontFamily,
            fontSizePx = request.fontSizePx ?? 64f,
            bold = request.bold ?? false,
            italic = request.italic ?? false,
            fill = request.fill,
            stroke = request.stroke,
            strokeWidth = request.strokeWidth,
            alignText = request.alignText,
            lineHeight = request.lineHeight
        };
        return CreateContent(dto, "text", request.id, request.maskId, request.name, request.visible);
    }

    public CommandResult ContentCreateEffect(ContentCreateEffectRequest request)
    {
        if (request == null) return CommandResult.Fail("Missing effect request.");
        // Both the effect and its params are checked before anything is created, so a bad value
        // leaves the scene unchanged.
        var effectRef = ResolveEffectRef(request.effectRef, request.effectId, out var error);
        if (effectRef == null) return error;
        if (!TryNormalizeParams(request.parameters, out var parameters, out error)) return error;
        var dto = new EffectItemDto { effectRef = effectRef, parameters = parameters };
        return CreateContent(dto, "effect", request.id, request.maskId, request.name, request.visible);
    }

    public CommandResult ContentRemove(string id)
    {
        // TryGetContent requires the item in both the scene and _state, so a removal always clears
        // both.
        if (!TryGetContent<ContentBase>(id, out _, out _, out var error)) return error;
        ProjectApplier.GetOrCreateSceneManager().RemoveContent(id);
        _state.RemoveContent(id);
        return CommandResult.Success(new { id, removed = true });
    }

    public CommandResult ContentGet(string id)
    {
        // Reads _state only and does not touch the scene.
        var dto = _state.GetContent(id);
        return dto == null ? CommandResult.Fail($"Content '{id}' not found.") : CommandResult.Success(dto);
    }

    public CommandResult ContentList(string maskId)
    {
        // A blank maskId skips the mask check and is passed to GetContents as it is.
        if (!string.IsNullOrWhiteSpace(maskId) && _state.GetMask(maskId) == null) return CommandResult.Fail($"Mask '{maskId}' not found.");
        return CommandResult.Success(_state.GetContents(maskId));
    }

    public CommandResult ContentMoveToMask(ContentMoveRequest request)
    {
        if (!TryGetContent<ContentBase>(request?.id, out _, out _, out var error)) return error;
        var scene = ProjectApplier.GetOrCreateSceneManager();
        // The target mask must be known to both _state and the scene manager.
        if (_state.GetMask(request.maskId) == null || !scene.TryGetMask(request.maskId ?? string.Empty, out _))
            return CommandResult.Fail($"Mask '{request.maskId}' not found.");
        // A missing siblingIndex becomes -1 for the scene but stays null for _state. The reply
        // lists the target mask's content ids in their new order.
        scene.MoveContentToMask(request.id, request.maskId, request.siblingIndex ?? -1);
        _state.MoveContentToMask(request.id, request.maskId, request.siblingIndex);
        return CommandResult.Success(_state.GetContents(request.maskId).Select(c => c.id).ToList());
    }

    public CommandResult ContentReorder(ContentReorderRequest request)
    {
        if (!TryGetContent<ContentBase>(request?.id, out _, out var content, out var error)) return error;
        // The scene and _state are reordered with the same index. The reply lists the ids in the
        // mask read from the component's MaskRef, or with no mask when MaskRef is null.
        ProjectApplier.GetOrCreateSceneManager().MoveContentWithinMask(request.id, request.siblingIndex);
        _state.ReorderContent(request.id, request.siblingIndex);
        return CommandResult.Success(_state.GetContents(content.MaskRef != null ? content.MaskRef.id : null).Select(c => c.id).ToList());
    }

    public CommandResult ContentSetVisible(string id, bool visible)
    {
        return UpdateCommon(id, dto => { dto.visible = visible; });
    }

    public CommandResult ContentSetOpacity(string id, float opacity)
    {
        // Opacity is clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        return UpdateCommon(id, dto => { dto.transform.opacity = Mathf.Clamp01(opacity); });
    }

    public CommandResult ContentSetBlendMode(string id, string blendMode)
    {
        // Matching ignores case and surrounding spaces, and the matched name is stored lowercased.
        string name = Enum.GetNames(typeof(BlendMode)).FirstOrDefault(n => string.Equals(n, blendMode?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (name == null) return CommandResult.Fail($"Unknown blend mode '{blendMode}'. Use one of: {string.Join(", ", BlendModeNames())}.");
        return UpdateCommon(id, dto => { dto.blendMode = name.ToLowerInvariant(); });
    }

    public CommandResult ContentListBlendModes()
    {
        return CommandResult.Success(BlendModeNames());
    }

    public CommandResult ContentSetTransform(string id, TransformDto transform)
    {
        if (transform == null) return CommandResult.Fail("Missing transform.");
        // Replaces the whole transform, opacity included, without merging fields.
        return UpdateCommon(id, dto => { dto.transform = transform; });
    }

    public CommandResult ContentSetHsl(string id, HslDto hsl)
    {
        if (hsl == null) return CommandResult.Fail("Missing hsl.");
        return UpdateCommon(id, dto =>
        {
            // Only the fields that were sent change, and null fields keep their current value. A
            // DTO with no hsl starts from HslDto's defaults.
            dto.hsl ??= new HslDto();
            dto.hsl.hueDeg = hsl.hueDeg ?? dto.hsl.hueDeg;
            dto.hsl.sat = hsl.sat ?? dto.hsl.sat;
            dto.hsl.light = hsl.light ?? dto.hsl.light;
            dto.hsl.colorize = hsl.colorize ?? dto.hsl.colorize;
        });
    }

    public CommandResult MediaSetSource(MediaSetSourceRequest request)
    {
        if (!TryGetContent<ContentBase>(request?.id, out var dto, out var content, out var error)) return error;
        var media = dto as MediaItemDto;
        var source = request.source ?? new AssetRefDto();
        // Resolves the source as ContentCreateMedia does: a full ref or a bare sourceId.
        if (string.IsNullOrWhiteSpace(source.id)) source.id = request.sourceId;
        ContentLibrary.Initialize(Application.persistentDataPath);
        var item = string.IsNullOrWhiteSpace(source.id) ? null : ContentLibrary.Instance.GetMedia(source.id);
        string path = item == null ? null : ContentLibrary.Instance.GetMediaPath(item.id);
        // Fails both for an unknown id and for a library entry whose file is missing on disk.
        if (item == null || !File.Exists(path)) return CommandResult.Fail($"Media '{source.id}' not found.");
        // Any mediaType other than "video", compared case-insensitively, is treated as an image.
        bool isVideo = string.Equals(item.mediaType, "video", StringComparison.OrdinalIgnoreCase);
        if (content is ContentVideo video && isVideo)
        {
            video.SetSource(path);
            video.sourceId = item.id;
        }
        else if (content is ContentImage image && !isVideo)
        {
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded image. A failed decode returns before the current image is touched.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return CommandResult.Fail($"Media '{source.id}' could not be decoded.");
            texture.filterMode = SamplingFilter(media.sampling);
            var old = image.image;
            image.SetImage(texture);
            image.sourceId = item.id;
            // The old texture is destroyed only after the new one is set, so the component never
            // holds a destroyed texture.
            if (old) Object.Destroy(old);
        }
        else
        {
            return CommandResult.Fail($"Content '{request.id}' cannot take {item.mediaType} source '{item.id}'.");
        }

        source.name ??= item.name;
        source.mime ??= item.mime;
        // The DTO changes only after the component has taken the new source.
        media.source = source;
        media.mediaType = item.mediaType;
        _state.UpdateContent(media);
        return CommandResult.Success(media);
    }

    public CommandResult MediaSetSampling(MediaSetSamplingRequest request)
    {
        if (!TryGetContent<ContentBase>(request?.id, out var dto, out var content, out var error)) return error;
        if (dto is not MediaItemDto media) return CommandResult.Fail($"Content '{request.id}' is not media content.");
        media.sampling = request.sampling;
        // Video plays from its file and keeps its own sampling, as ProjectApplier does.
        if (content is ContentImage image && image.image) image.image.filterMode = SamplingFilter(request.sampling);
        _state.UpdateContent(media);
        return CommandResult.Success(media);
    }

    public CommandResult MediaPlay(string id)
    {
        // Each video command changes the component and its DTO in one lambda. UpdateVideo then
        // saves the DTO and replies with the component's live state.
        return UpdateVideo(id, (v, m) => { v.Play(); m.playing = true; });
    }

    public CommandResult MediaPause(string id)
    {
        return UpdateVideo(id, (v, m) => { v.Pause(); m.playing = false; });
    }

    public CommandResult MediaSetSpeed(string id, float speed)
    {
        // The DTO stores the speed the component reports back, which may differ from the requested
        // value.
        return UpdateVideo(id, (v, m) => { v.SetSpeed(speed); m.speed = v.playbackSpeed; });
    }

    public CommandResult MediaSetTime(string id, float timeSec)
    {
        // The component gets the raw time, while the DTO stores negative times as 0.
        return UpdateVideo(id, (v, m) => { v.SetTime(timeSec); m.timeSec = Mathf.Max(0f, timeSec); });
    }

    public CommandResult MediaSetLoop(string id, bool loop)
    {
        return UpdateVideo(id, (v, m) => { v.SetLoop(loop); m.loop = loop; });
    }

    public CommandResult TextSetText(string id, string text)
    {
        if (!TryGetContent<ContentText>(id, out var dto, out var content, out var error)) return error;
        var textDto = (TextItemDto)dto;
        content.SetText(text);
        // The DTO copies the text from the component's state, not from the request, so it holds
        // what the component actually kept.
        textDto.text = content.state.text;
        _state.UpdateContent(textDto);
        return CommandResult.Success(textDto);
    }

    public CommandResult TextSetStyle(TextStyleRequest request)
    {
        // Each style field applies only when it is sent. Fields that are not sent keep the
        // component's current value or reach SetStyle as null.
        if (!TryGetContent<ContentText>(request?.id, out var dto, out var content, out var error)) return error;
        var text = (TextItemDto)dto;
        TMP_FontAsset font = null;
        if (!string.IsNullOrWhiteSpace(request.fontFamily))
        {
            ContentLibrary.Initialize(Application.persistentDataPath);
            // A library font is used first, and otherwise the family is tried as a Resources path.
            // An unknown font fails before the component changes.
            font = ContentLibrary.Instance.ResolveFont(request.fontFamily) ?? Resources.Load<TMP_FontAsset>(request.fontFamily);
            if (font == null) return CommandResult.Fail($"Font '{request.fontFamily}' not found.");
            text.fontFamily = request.fontFamily;
        }

        Color color = content.state.color;
        if (request.fill != null)
        {
            // Accepts any form ColorUtility parses, such as "#ff0000" or "red".
            if (!ColorUtility.TryParseHtmlString(request.fill, out color)) return CommandResult.Fail($"Invalid fill colour '{request.fill}'.");
            text.fill = request.fill;
        }

        TextAlignmentOptions alignment = content.state.alignment;
        if (request.alignText != null)
        {
            alignment = ProjectApplier.ResolveAlignment(request.alignText);
            text.alignText = request.alignText;
        }

        // The component gets a rounded size and the DTO keeps the float. Mathf.RoundToInt rounds
        // halves to even, so both 31.5 and 32.5 become 32.
        int? fontSize = request.fontSizePx.HasValue ? Mathf.RoundToInt(request.fontSizePx.Value) : (int?)null;
        content.SetStyle(font, fontSize, color, alignment, request.bold, request.italic, request.lineHeight);
        text.fontSizePx = request.fontSizePx ?? text.fontSizePx;
        text.bold = request.bold ?? text.bold;
        text.italic = request.italic ?? text.italic;
        text.lineHeight = request.lineHeight ?? text.lineHeight;
        // Stroke and stroke width are stored in the DTO only and are never passed to SetStyle.
        text.stroke = request.stroke ?? text.stroke;
        text.strokeWidth = request.strokeWidth ?? text.strokeWidth;
        _state.UpdateContent(text);
        return CommandResult.Success(text);
    }

    public CommandResult TextRedraw(string id)
    {
        if (!TryGetContent<ContentText>(id, out _, out var content, out var error)) return error;
        // Only asks the component to redraw and leaves _state unchanged.
        content.RequestRedraw();
        return CommandResult.Success(new { id, redraw = true });
    }

    public CommandResult EffectSet(EffectSetRequest request)
    {
        if (!TryGetContent<ContentEffect>(request?.id, out var dto, out var content, out var error)) return error;
        var effectRef = ResolveEffectRef(request.effectRef, request.effectId, out error);
        if (effectRef == null) return error;
        var scene = ProjectApplier.GetOrCreateSceneManager();
        // The new material is built with the scene's shared data. Ordering is refreshed
        // afterwards, as it is after creation.
        content.SetEffect(effectRef.id, scene.SceneData);
        content.SetEffectCategory(effectRef.category);
        // The new material starts from its own defaults: the old effect's params are dropped.
        var effect = (EffectItemDto)dto;
        effect.effectRef = effectRef;
        effect.parameters = new Dictionary<string, object>();
        scene.RefreshAllOrdering();
        _state.UpdateContent(effect);
        return CommandResult.Success(effect);
    }

    public CommandResult EffectSetParam(EffectSetParamRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.key)) return CommandResult.Fail("Missing param key.");
        // A single param is wrapped as a one-entry map, so it takes the same checks and merge as
        // EffectSetParams.
        return EffectSetParams(new EffectSetParamsRequest { id = request.id, parameters = new Dictionary<string, object> { [request.key] = request.value } });
    }

    public CommandResult EffectSetParams(EffectSetParamsRequest request)
    {
        if (!TryGetContent<ContentEffect>(request?.id, out var dto, out var content, out var error)) return error;
        // An empty map fails here, although creation accepts no params at all.
        if (request.parameters == null || request.parameters.Count == 0) return CommandResult.Fail("Missing params.");
        // Every value is checked before any is applied, so one bad value leaves both the material
        // and the DTO untouched.
        if (!TryNormalizeParams(request.parameters, out var parameters, out error)) return error;
        var effect = (EffectItemDto)dto;
        content.SetParams(parameters);
        effect.parameters ??= new Dictionary<string, object>();
        // Sent keys overwrite stored ones and other keys keep their stored values. The reply is
        // the merged map.
        foreach (var kv in parameters) effect.parameters[kv.Key] = kv.Value;
        _state.UpdateContent(effect);
        return CommandResult.Success(effect.parameters);
    }

    public CommandResult EffectGetParams(string id)
    {
        if (!TryGetContent<ContentEffect>(id, out var dto, out _, out var error)) return error;
        // Returns the params stored in the DTO, not values read from the material.
        return CommandResult.Success(((EffectItemDto)dto).parameters ?? new Dictionary<string, object>());
    }

    public CommandResult EffectDescribeParams(string id)
    {
        if (!TryGetContent<ContentEffect>(id, out _, out var content, out var error)) return error;
        // Reads the shared material of the MeshRenderer on the component's object. With no
        // material the loop never runs and properties is empty.
        var material = content.GetComponent<MeshRenderer>().sharedMaterial;
        var shader = material != null ? material.shader : null;
        var described = new List<object>();
        for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
        {
            string name = shader.GetPropertyName(i);
            var type = shader.GetPropertyType(i);
            // The vector is read for every property, whatever its type, but only the Vector case
            // uses it.
            Vector4 v = material.GetVector(name);
            // Colours become RGBA hex such as "#FF0000FF", and textures give their name or null.
            // Float, Range and any other type fall through to GetFloat.
            object value = type switch
            {
                ShaderPropertyType.Color => "#" + ColorUtility.ToHtmlStringRGBA(material.GetColor(name)),
                ShaderPropertyType.Vector => new[] { v.x, v.y, v.z, v.w },
                ShaderPropertyType.Texture => material.GetTexture(name)?.name,
                ShaderPropertyType.Int => material.GetInteger(name),
                _ => material.GetFloat(name)
            };
            described.Add(new { name, type = type.ToString().ToLowerInvariant(), description = shader.GetPropertyDescription(i), value });
        }

        return CommandResult.Success(new { id, effectId = content.effectId, category = content.effectCategory, material = material?.name, properties = described });
    }

    public CommandResult SceneSetTime(float timeSec)
    {
        // Only sets the scene's clock and writes nothing to _state.
        ProjectApplier.GetOrCreateSceneManager().SceneData.currentTime = timeSec;
        return CommandResult.Success(new { timeSec });
    }

    public CommandResult SceneSetGlobalParam(SceneGlobalParamRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.key)) return CommandResult.Fail("Missing param key.");
        if (!TryNormalizeParam(request.key, request.value, out var value, out var error)) return error;
        // Booleans are sent as 1 or 0, and strings that parse as colours are sent as colours.
        // Everything else is sent as a float, so "0.5" becomes 0.5f and true becomes 1.
        if (value is bool b) Shader.SetGlobalFloat(request.key, b ? 1f : 0f);
        else if (value is string s && ColorUtility.TryParseHtmlString(s, out Color color)) Shader.SetGlobalColor(request.key, color);
        else Shader.SetGlobalFloat(request.key, value is string f ? float.Parse(f, CultureInfo.InvariantCulture) : Convert.ToSingle(value));
        // _state and the reply keep the normalized value, not the value sent to the shader.
        _state.SetGlobalParam(request.key, value);
        return CommandResult.Success(new { key = request.key, value });
    }

    public CommandResult SceneBatch(List<CommandEnvelope> commands)
    {
        if (commands == null || commands.Count == 0) return CommandResult.Fail("Missing commands.");
        var results = new List<object>();
        int failed = 0;
        foreach (var envelope in commands)
        {
            // Each envelope runs on its own, and a failure does not stop the batch. Commands that
            // already succeeded stay applied.
            var result = GarraDexCommandDispatcher.Execute(envelope.command, envelope.data, null);
            if (!result.ok) failed++;
            results.Add(new { command = envelope.command, result.ok, result.error, result.errorCode, result.data });
        }

        // For example, 3 commands with 1 failure give "1 of 3 batch commands failed.", code
        // BATCH_FAILED and all three per-command results.
        return failed == 0
            ? CommandResult.Success(new { results })
            : CommandResult.Fail($"{failed} of {commands.Count} batch commands failed.", "BATCH_FAILED", new { results });
    }

    private CommandResult CreateContent(ContentItemDto dto, string kind, string id, string maskId, string name, bool? visible)
    {
        var scene = ProjectApplier.GetOrCreateSceneManager();
        // The mask must be named and known to both _state and the scene manager.
        if (string.IsNullOrWhiteSpace(maskId) || _state.GetMask(maskId) == null || !scene.TryGetMask(maskId, out var mask))
            return CommandResult.Fail($"Mask '{maskId}' not found.");
        dto.kind = kind;
        // A generated id is the kind plus the first 12 hex digits of a GUID, for example
        // "text-3f2a9c1b04de".
        dto.id = string.IsNullOrWhiteSpace(id) ? kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) : id;
        // An id already present in either _state or the scene is refused before any component is
        // built.
        if (_state.GetContent(dto.id) != null || scene.TryGetContent(dto.id, out _)) return CommandResult.Fail($"Content '{dto.id}' already exists.");
        dto.name = name ?? dto.id;
        dto.visible = visible ?? true;

        var created = ProjectApplier.CreateContent(scene, mask, dto);
        if (created == null) return CommandResult.Fail($"Content '{dto.id}' could not be created.");
        // The library source id and the effect params are pushed onto the new component after it
        // is built.
        if (created is ContentImage image) image.sourceId = ((MediaItemDto)dto).source.id;
        if (created is ContentVideo video) video.sourceId = ((MediaItemDto)dto).source.id;
        if (created is ContentEffect effect) effect.SetParams(((EffectItemDto)dto).parameters);

        // The transform is read back from the component with opacity 1, so the stored DTO matches
        // what was placed.
        dto.transform = ToTransformDto(created, 1f);
        scene.RefreshAllOrdering();
        _state.AddContent(dto, maskId);
        // The reply is the DTO as _state now holds it.
        return CommandResult.Success(_state.GetContent(dto.id));
    }

    // Applies the change to the DTO, then the DTO's common settings to the component.
    private CommandResult UpdateCommon(string id, Action<ContentItemDto> change)
    {
        if (!TryGetContent<ContentBase>(id, out var dto, out var content, out var error)) return error;
        // A DTO without a transform gets one built from the component and its current opacity, so
        // change can write transform fields without a null check.
        dto.transform ??= ToTransformDto(content, content.opacity);
        change(dto);
        ProjectApplier.ApplyCommonContentSettings(content, dto);
        _state.UpdateContent(dto);
        return CommandResult.Success(dto);
    }

    private CommandResult UpdateVideo(string id, Action<ContentVideo, MediaItemDto> change)
    {
        if (!TryGetContent<ContentVideo>(id, out var dto, out var video, out var error)) return error;
        var media = (MediaItemDto)dto;
        change(video, media);
        _state.UpdateContent(media);
        // The reply shows the component's live playback state, not the DTO's fields.
        return CommandResult.Success(new { id, playing = video.IsPlaying, speed = video.Speed, timeSec = video.TimeSec, loop = video.IsLooping });
    }

    private bool TryGetContent<T>(string id, out ContentItemDto dto, out T content, out CommandResult error) where T : ContentBase
    {
        dto = string.IsNullOrWhiteSpace(id) ? null : _state.GetContent(id);
        content = null;
        error = null;
        // Both the _state DTO and a non-null scene component must exist.
        if (dto == null || !ProjectApplier.GetOrCreateSceneManager().TryGetContent(id, out var found) || found == null)
        {
            error = CommandResult.Fail($"Content '{id}' not found.");
            return false;
        }

        content = found as T;
        // The type word comes from the class name without its "Content" prefix. For example, T =
        // ContentText gives "Content 'x' is not text content."
        if (content == null) error = CommandResult.Fail($"Content '{id}' is not {typeof(T).Name.Substring("Content".Length).ToLowerInvariant()} content.");
        return content != null;
    }

    private static EffectRefDto ResolveEffectRef(EffectRefDto effectRef, string effectId, out CommandResult error)
    {
        effectRef ??= new EffectRefDto { type = "effect" };
        if (string.IsNullOrWhiteSpace(effectRef.id)) effectRef.id = effectId;
        error = null;
        // Loading the material proves the effect exists, and this probe copy is destroyed right
        // away.
        var probe = string.IsNullOrWhiteSpace(effectRef.id) ? null : EffectAssetLoader.LoadEffectMaterial(effectRef.id);
        if (probe == null)
        {
            error = CommandResult.Fail($"Effect '{effectRef.id}' not found.");
            return null;
        }

        Object.Destroy(probe);
        // A blank category is filled from the library.
        if (string.IsNullOrWhiteSpace(effectRef.category)) effectRef.category = ContentLibrary.Instance.GetEffectCategory(effectRef.id);
        return effectRef;
    }

    // Numbers, booleans and strings that are a colour or a number, as ContentEffect.SetParam reads them.
    private static bool TryNormalizeParam(string key, object raw, out object value, out CommandResult error)
    {
        // JSON values arrive as JTokens. Integers come out as long and are widened to double, so 3
        // becomes 3.0.
        value = raw is JToken token ? token.ToObject<object>() : raw;
        if (value is long l) value = (double)l;
        error = null;
        // A string passes only if it parses as a colour or as an invariant-culture float.
        // "#00ff00" and "1.5" pass, while "1,5" fails. Null, arrays and objects also fail.
        bool ok = !string.IsNullOrWhiteSpace(key) && (value is bool || value is double || value is float || value is int
                  || value is string s && (ColorUtility.TryParseHtmlString(s, out _) || float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)));
        if (!ok) error = CommandResult.Fail($"Unsupported value for param '{key}': use a number, a boolean or a colour string.");
        return ok;
    }

    private static bool TryNormalizeParams(Dictionary<string, object> raw, out Dictionary<string, object> parameters, out CommandResult error)
    {
        parameters = new Dictionary<string, object>();
        error = null;
        // A null map counts as empty and succeeds. The first bad entry stops the loop and its
        // error is returned.
        foreach (var kv in raw ?? new Dictionary<string, object>())
        {
            if (!TryNormalizeParam(kv.Key, kv.Value, out var value, out error)) return false;
            parameters[kv.Key] = value;
        }

        return true;
    }

    private static TransformDto ToTransformDto(ContentBase content, float opacity)
    {
        var t = content.transformData;
        // Content placed by no transform covers its mask's box.
        if (ReferenceEquals(t, null) && content.TryGetMaskPixelRect(out var pos, out var size))
            t = new ContentTransformData { x = pos.x, y = pos.y, widthPx = size.x, heightPx = size.y };
        // With no transform data and no mask box, an all-default ContentTransformData is used.
        t ??= new ContentTransformData();
        return new TransformDto
        {
            x = t.x, y = t.y, widthPx = t.widthPx, heightPx = t.heightPx, rotationDeg = t.rotationDeg,
            scaleX = t.scaleX, scaleY = t.scaleY, flipX = t.flipX, flipY = t.flipY, opacity = opacity
        };
    }

    /// <summary>
    /// Names are lowercased to match how ContentSetBlendMode stores them.
    /// </summary>
    private static List<string> BlendModeNames() => Enum.GetNames(typeof(BlendMode)).Select(n => n.ToLowerInvariant()).ToList();

    /// <summary>
    /// Only "nearest", in any case, gives point filtering. Anything else, null included, gives
    /// bilinear.
    /// </summary>
    private static FilterMode SamplingFilter(string sampling) =>
        string.Equals(sampling, "nearest", StringComparison.OrdinalIgnoreCase) ? FilterMode.Point : FilterMode.Bilinear;
}
