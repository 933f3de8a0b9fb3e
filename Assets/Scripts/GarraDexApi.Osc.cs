/*
 * Lets OSC messages drive project commands. The listener is configured from the project's stored
 * OSC controls, with HandleOscMessage as its callback. Each incoming message goes through the
 * mapping engine, each mapped command runs through the command dispatcher, and each command that
 * succeeds is broadcast to WebSocket clients. This code also lists the field paths each content
 * item exposes for binding. It keeps an autosave flag that NotifyOscMutation sets and that
 * FlushOscAutosave or SaveProjectAutosave clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraDex.Api.Models;
using GarraDex.Managers;
using GarraDex.WebSockets;
using Newtonsoft.Json.Linq;

public sealed partial class GarraDexApi
{
    public const string OscRuntimeValueChangedEventType = "osc.runtimeValueChanged";

    /// <summary>
    /// These fields are offered for every content item; media and text items also get the two lists
    /// below.
    /// </summary>
    private static readonly string[] OscCommonFields =
    {
        "opacity", "visible",
        "transform.x", "transform.y", "transform.widthPx", "transform.heightPx", "transform.scaleX", "transform.scaleY",
        "transform.rotationDeg", "transform.flipX", "transform.flipY",
        "hsl.hueDeg", "hsl.sat", "hsl.light"
    };

    private static readonly string[] OscMediaFields = { "media.loop", "media.speed", "media.timeSec" };
    private static readonly string[] OscTextFields = { "textStyle.fontSizePx", "textStyle.lineHeight", "textStyle.strokeWidth" };

    private readonly OscMappingEngine _oscMappingEngine = new OscMappingEngine();
    /// <summary>
    /// Set by NotifyOscMutation and cleared by FlushOscAutosave or by any SaveProjectAutosave call.
    /// </summary>
    private bool _oscAutosavePending;

    public CommandResult ControlOscGetConfig()
    {
        return CommandResult.Success(_state.GetControls().osc);
    }

    public CommandResult ControlOscSetConfig(OscConfigDto config)
    {
        if (config == null) return CommandResult.Fail("Missing OSC config.");
        var controls = _state.GetControls();
        // The new config replaces the stored one and the listener is reconfigured at once; the
        // response reads the config back from state.
        controls.osc = config;
        _state.SetControls(controls);
        ConfigureOscFromState();
        return CommandResult.Success(_state.GetControls().osc);
    }

    public CommandResult ControlOscGetBindableTargets()
    {
        var targets = new List<object>();
        foreach (var mask in _state.GetMasks())
        {
            // Masks without a contents list contribute no targets.
            foreach (var content in mask.contents ?? new List<ContentItemDto>())
            {
                var fields = OscCommonFields.AsEnumerable();
                if (content is MediaItemDto) fields = fields.Concat(OscMediaFields);
                if (content is TextItemDto) fields = fields.Concat(OscTextFields);
                // Effect parameters become bindable as "params." plus the key. An effect with keys
                // speed and color gets the 14 common paths plus params.speed and params.color.
                if (content is EffectItemDto effect && effect.parameters != null) fields = fields.Concat(effect.parameters.Keys.Select(k => "params." + k));
                targets.Add(new { contentId = content.id, name = content.name, kind = content.kind, maskId = mask.id, fieldPaths = fields.ToList() });
            }
        }

        return CommandResult.Success(targets);
    }

    public CommandResult ControlOscTestInject(OscTestInjectRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.path)) return CommandResult.Fail("Missing OSC path.");
        // The message is handed to the OSC server's Inject method; a null values list is passed on
        // as null.
        OscServerManager.EnsureCreated().Inject(request.path, request.values?.ToArray());
        return CommandResult.Success(new { injected = true, request.path });
    }

    public void NotifyOscMutation()
    {
        _oscAutosavePending = true;
    }

    /// <summary>
    /// (Re)starts or stops the OSC listener from the project's controls.
    /// </summary>
    public void ConfigureOscFromState()
    {
        OscServerManager.EnsureCreated().Configure(_state.GetControls().osc, HandleOscMessage);
    }

    /// <summary>
    /// Runs one OSC message through the project's mappings; execute carries out each mapped
    /// command, and each one that succeeds is broadcast.
    /// </summary>
    public void ApplyOscMessage(string path, object[] values, Func<string, JObject, CommandResult> execute)
    {
        _oscMappingEngine.ApplyMessage(_state.GetControls().osc, path, values, _state.GetContent, (command, data) =>
        {
            var result = execute(command, data);
            // Only commands that succeed are broadcast. The broadcast task is not awaited, so the
            // result returns without waiting for clients.
            if (result.ok)
            {
                _ = GarraDexWebSocketModule.BroadcastAsync(OscRuntimeValueChangedEventType, new OscRuntimeValueChangedEvent
                {
                    command = command,
                    data = data,
                    atUtc = DateTime.UtcNow.ToString("o")
                });
            }

            return result;
        });
    }

    /// <summary>
    /// Writes the autosave that OSC changes left pending (called on quit).
    /// </summary>
    public void FlushOscAutosave()
    {
        if (!_oscAutosavePending) return;
        // The flag is cleared before saving, and SaveProjectAutosave clears it as well.
        _oscAutosavePending = false;
        SaveProjectAutosave();
    }

    private void HandleOscMessage(string path, object[] values)
    {
        // Commands driven by OSC carry transport "osc" in their context.
        ApplyOscMessage(path, values, (command, data) =>
            GarraDexCommandDispatcher.Execute(command, data, new CommandContext { transport = "osc" }));
    }
}
