/*
 * Translates one incoming OSC message into content commands. ApplyMessage walks the enabled
 * mappings whose path equals the address exactly and parses the message values into an OscValue
 * according to each mapping's value type. For each target it turns the fieldPath into a command
 * name and JSON payload, rescaling numbers from the target's input range to its output range. The
 * two callbacks keep it apart from storage and execution: getContent supplies the current item so
 * that a transform change carries every other transform field, and execute receives each built
 * command. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarraDex.Api.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GarraDex.Managers
{
    public sealed class OscMappingEngine
    {
        /// <summary>
        /// Every enabled mapping with a matching path is applied, so two mappings on one address
        /// both fire. A mapping whose values fail to parse is skipped without stopping the others,
        /// and the result returned by execute is ignored.
        /// </summary>
        public void ApplyMessage(
            OscConfigDto config,
            string path,
            object[] values,
            Func<string, ContentItemDto> getContent,
            Func<string, JObject, CommandResult> execute)
        {
            if (config == null || !config.enabled || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            foreach (var mapping in config.mappings ?? new List<OscMappingDto>())
            {
                // The path match is ordinal and case-sensitive, unlike the fieldPath matching
                // further down.
                if (mapping == null || !mapping.enabled || !string.Equals(mapping.path, path, StringComparison.Ordinal))
                {
                    continue;
                }

                var oscValue = ReadOscValue(mapping.valueType, values);
                if (oscValue == null)
                {
                    continue;
                }

                foreach (var target in mapping.targets ?? new List<OscTargetDto>())
                {
                    if (target == null || string.IsNullOrWhiteSpace(target.contentId) || string.IsNullOrWhiteSpace(target.fieldPath))
                    {
                        continue;
                    }

                    // getContent is called for every valid target, but its result is used only
                    // when the field is a transform field.
                    var content = getContent(target.contentId);
                    var commandAndPayload = BuildCommandPayload(target, oscValue, content);
                    // A fieldPath that matches no known form yields a null command and is dropped
                    // silently.
                    if (commandAndPayload.command != null)
                    {
                        execute(commandAndPayload.command, commandAndPayload.payload);
                    }
                }
            }
        }

        /// <summary>
        /// Prefixes are matched case-insensitively in a fixed order, and the key after the prefix
        /// is passed on exactly as written. A media key other than loop, speed or timeSec falls
        /// through to the textStyle check and then returns no command.
        /// </summary>
        private static (string command, JObject payload) BuildCommandPayload(
            OscTargetDto target,
            OscValue value,
            ContentItemDto content)
        {
            var field = target.fieldPath.Trim();
            if (string.Equals(field, "opacity", StringComparison.OrdinalIgnoreCase))
            {
                return ("content.setOpacity", new JObject
                {
                    ["id"] = target.contentId,
                    ["opacity"] = MapRange(value.AsScalar(field), target)
                });
            }

            if (string.Equals(field, "visible", StringComparison.OrdinalIgnoreCase))
            {
                // Visibility comes straight from the value's truthiness; the target's input and
                // output ranges are not applied here.
                return ("content.setVisible", new JObject
                {
                    ["id"] = target.contentId,
                    ["visible"] = value.AsBool()
                });
            }

            if (field.StartsWith("transform.", StringComparison.OrdinalIgnoreCase))
            {
                // Starts from the item's current transform so that the command, which always sends
                // the whole transform, changes only one key.
                var transform = BuildTransform(content);
                var key = field.Substring("transform.".Length);
                var mapped = MapRange(value.AsScalar(field), target);
                // Flip keys are thresholded after mapping, so a mapped 0.7 sets true and 0.3 sets
                // false. Any other key is written as a number, and an unknown key adds a new
                // property to the transform.
                transform[key] = key == "flipX" || key == "flipY" ? JToken.FromObject(mapped >= 0.5f) : JToken.FromObject(mapped);
                return ("content.setTransform", new JObject
                {
                    ["id"] = target.contentId,
                    ["transform"] = transform
                });
            }

            if (field.StartsWith("hsl.", StringComparison.OrdinalIgnoreCase))
            {
                var key = field.Substring("hsl.".Length);
                var mapped = MapRange(value.AsScalar(field), target);
                // Only the one HSL component named by the key is sent.
                return ("content.setHsl", new JObject
                {
                    ["id"] = target.contentId,
                    ["hsl"] = new JObject { [key] = mapped }
                });
            }

            if (field.StartsWith("params.", StringComparison.OrdinalIgnoreCase))
            {
                return ("effect.setParam", new JObject
                {
                    ["id"] = target.contentId,
                    ["key"] = field.Substring("params.".Length),
                    ["value"] = MapRange(value.AsScalar(field), target)
                });
            }

            if (field.StartsWith("media.", StringComparison.OrdinalIgnoreCase))
            {
                var key = field.Substring("media.".Length);
                var mapped = MapRange(value.AsScalar(field), target);
                if (string.Equals(key, "loop", StringComparison.OrdinalIgnoreCase))
                {
                    // As with flips, loop is true when the mapped value is at least 0.5.
                    return ("media.setLoop", new JObject { ["id"] = target.contentId, ["loop"] = mapped >= 0.5f });
                }

                if (string.Equals(key, "speed", StringComparison.OrdinalIgnoreCase))
                {
                    return ("media.setSpeed", new JObject { ["id"] = target.contentId, ["speed"] = mapped });
                }

                if (string.Equals(key, "timeSec", StringComparison.OrdinalIgnoreCase))
                {
                    return ("media.setTime", new JObject { ["id"] = target.contentId, ["timeSec"] = mapped });
                }
            }

            if (field.StartsWith("textStyle.", StringComparison.OrdinalIgnoreCase))
            {
                var key = field.Substring("textStyle.".Length);
                var mapped = MapRange(value.AsScalar(field), target);
                // The style key sits at the top level of the payload next to id rather than in a
                // nested object.
                return ("text.setStyle", new JObject
                {
                    ["id"] = target.contentId,
                    [key] = mapped
                });
            }

            return (null, null);
        }

        /// <summary>
        /// Null content uses a default TransformDto. A scale within epsilon of zero becomes 1,
        /// missing sizes become 0 and missing flips become false.
        /// </summary>
        private static JObject BuildTransform(ContentItemDto content)
        {
            var transform = content?.transform ?? new TransformDto();
            return new JObject
            {
                ["x"] = transform.x,
                ["y"] = transform.y,
                ["widthPx"] = transform.widthPx ?? 0,
                ["heightPx"] = transform.heightPx ?? 0,
                ["scaleX"] = Math.Abs(transform.scaleX) <= float.Epsilon ? 1f : transform.scaleX,
                ["scaleY"] = Math.Abs(transform.scaleY) <= float.Epsilon ? 1f : transform.scaleY,
                ["rotationDeg"] = transform.rotationDeg,
                ["opacity"] = transform.opacity,
                ["flipX"] = transform.flipX ?? false,
                ["flipY"] = transform.flipY ?? false
            };
        }

        /// <summary>
        /// With inputMin 0, inputMax 127, outputMin 0 and outputMax 1, a value of 63.5 gives 0.5,
        /// and 254 gives 2, or 1 when clamp is on because the clamp applies before output scaling.
        /// A zero-width input range always gives outputMin.
        /// </summary>
        private static float MapRange(float sourceValue, OscTargetDto target)
        {
            var span = target.inputMax - target.inputMin;
            float normalized = Math.Abs(span) <= float.Epsilon ? 0f : (sourceValue - target.inputMin) / span;
            if (target.clamp)
            {
                normalized = Mathf.Clamp01(normalized);
            }

            return target.outputMin + (target.outputMax - target.outputMin) * normalized;
        }

        /// <summary>
        /// A null valueType reads as float, and an unknown type also falls through to float. Only
        /// the first value is read, except for float2, which takes y from the second value or
        /// copies x when there is only one; for example, [0.2] gives (0.2, 0.2).
        /// </summary>
        private static OscValue ReadOscValue(string valueType, object[] values)
        {
            var type = (valueType ?? "float").Trim().ToLowerInvariant();
            if (values == null || values.Length == 0)
            {
                return null;
            }

            switch (type)
            {
                case "bool":
                    if (!TryReadBool(values[0], out var boolValue)) return null;
                    return OscValue.FromBool(boolValue);
                case "int":
                    if (!TryReadInt(values[0], out var intValue)) return null;
                    return OscValue.FromInt(intValue);
                case "float2":
                    if (!TryReadFloat(values[0], out var x)) return null;
                    var y = x;
                    if (values.Length > 1 && !TryReadFloat(values[1], out y)) return null;
                    return OscValue.FromVec2(x, y);
                default:
                    if (!TryReadFloat(values[0], out var floatValue)) return null;
                    return OscValue.FromFloat(floatValue);
            }
        }

        private static bool TryReadFloat(object value, out float result)
        {
            switch (value)
            {
                case float floatValue:
                    result = floatValue;
                    return true;
                case double doubleValue:
                    result = (float)doubleValue;
                    return true;
                case int intValue:
                    result = intValue;
                    return true;
                case long longValue:
                    result = longValue;
                    return true;
                case bool boolValue:
                    result = boolValue ? 1f : 0f;
                    return true;
                default:
                    // Other types go through their text form with the invariant culture, so
                    // "1,000.5" parses as 1000.5; a null value gives null text and fails.
                    return float.TryParse(value?.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
            }
        }

        private static bool TryReadInt(object value, out int result)
        {
            switch (value)
            {
                case int intValue:
                    result = intValue;
                    return true;
                case long longValue:
                    result = (int)longValue;
                    return true;
                case float floatValue:
                    result = Mathf.RoundToInt(floatValue);
                    return true;
                case double doubleValue:
                    // Math.Round uses its default midpoint rule of rounding to even, so 2.5
                    // becomes 2.
                    result = (int)Math.Round(doubleValue);
                    return true;
                case bool boolValue:
                    result = boolValue ? 1 : 0;
                    return true;
                default:
                    return int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            }
        }

        private static bool TryReadBool(object value, out bool result)
        {
            switch (value)
            {
                case bool boolValue:
                    result = boolValue;
                    return true;
                case int intValue:
                    result = intValue != 0;
                    return true;
                case long longValue:
                    result = longValue != 0;
                    return true;
                case float floatValue:
                    result = Math.Abs(floatValue) > float.Epsilon;
                    return true;
                case double doubleValue:
                    result = Math.Abs(doubleValue) > double.Epsilon;
                    return true;
                default:
                    var text = value?.ToString();
                    // Accepts "true" or "false" in any case, then integer text where any non-zero
                    // number is true; other text such as "yes" fails.
                    if (bool.TryParse(text, out result)) return true;
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
                    {
                        result = parsedInt != 0;
                        return true;
                    }

                    result = false;
                    return false;
            }
        }

        /// <summary>
        /// Carries up to two numbers and a truthiness flag. For scalar sources both numbers are
        /// equal, so only float2 values differ by field.
        /// </summary>
        private sealed class OscValue
        {
            private readonly float _x;
            private readonly float _y;
            private readonly bool _boolValue;

            private OscValue(float x, float y, bool boolValue)
            {
                _x = x;
                _y = y;
                _boolValue = boolValue;
            }

            /// <summary>
            /// Truthiness is true when any component is non-zero beyond float.Epsilon.
            /// </summary>
            public static OscValue FromFloat(float value) => new OscValue(value, value, Math.Abs(value) > float.Epsilon);
            public static OscValue FromInt(int value) => new OscValue(value, value, value != 0);
            public static OscValue FromBool(bool value) => new OscValue(value ? 1f : 0f, value ? 1f : 0f, value);
            public static OscValue FromVec2(float x, float y) => new OscValue(x, y, Math.Abs(x) > float.Epsilon || Math.Abs(y) > float.Epsilon);
            /// <summary>
            /// Fields ending in ".y" read the second component: a float2 of (0.2, 0.8) gives 0.8 to
            /// transform.y and 0.2 to transform.x.
            /// </summary>
            public float AsScalar(string fieldPath) => fieldPath.EndsWith(".y", StringComparison.OrdinalIgnoreCase) ? _y : _x;
            public bool AsBool() => _boolValue;
        }
    }
}
