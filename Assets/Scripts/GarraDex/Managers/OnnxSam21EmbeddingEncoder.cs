/*
 * Turns an encoded scan image into a serialized image-embedding blob by running a SAM 2.1 image
 * encoder through ONNX Runtime. ComputeEmbedding first picks a model folder from the model id and
 * finds the encoder file in it. It then fetches a cached session, builds a normalized
 * 1×3×1024×1024 tensor with OpenCV, runs the session, and packs every output whose name starts
 * with image_embeddings into a length-prefixed JSON header followed by raw float bytes. Sessions
 * are shared across calls in a dictionary keyed by file path, guarded by one lock, and stay open
 * until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using UnityEngine;

namespace GarraDex.Managers
{
    public sealed class OnnxSam21EmbeddingEncoder : IEmbeddingEncoder, IDisposable
    {
        /// <summary>
        /// Side length in pixels of the square model input; every image is stretched to this size
        /// regardless of its aspect ratio.
        /// </summary>
        private const int InputSize = 1024;
        /// <summary>
        /// Folder names searched for under each model root; ResolveModelFolder picks one of them
        /// from keywords in the model id.
        /// </summary>
        private const string SmallSlug = "onnx-community__sam2.1-hiera-small-ONNX";
        private const string TinySlug = "onnx-community__sam2.1-hiera-tiny-ONNX";
        private const string BasePlusSlug = "onnx-community__sam2.1-hiera-base-plus-ONNX";
        private const string LargeSlug = "onnx-community__sam2.1-hiera-large-ONNX";

        /// <summary>
        /// Per-channel mean and standard deviation in R, G, B order, applied after bytes are scaled
        /// to the 0..1 range.
        /// </summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        /// <summary>
        /// Guards _sessions for both lookup and creation, so concurrent callers with the same path
        /// share a single session instead of each loading the model.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, InferenceSession> _sessions = new Dictionary<string, InferenceSession>();

        /// <summary>
        /// Throws on empty input, on a missing model folder or encoder file, on session creation
        /// failure, on an undecodable image, and when no embedding output is produced. The outputs
        /// collection is disposed only after SerializeEmbeddings has copied the tensor data into
        /// its own arrays.
        /// </summary>
        public byte[] ComputeEmbedding(byte[] scanImageBytes, string modelId, string modelVersion)
        {
            if (scanImageBytes == null || scanImageBytes.Length == 0)
            {
                throw new InvalidOperationException("Scan image bytes are empty.");
            }

            var modelFolder = ResolveModelFolder(modelId);
            var onnxPath = ResolveEncoderPath(modelFolder);
            var session = GetOrCreateSession(onnxPath);
            // Uses the model's first declared input; pixel_values is only a fallback name for when
            // the session reports none.
            var inputName = session.InputNames.FirstOrDefault() ?? "pixel_values";
            var inputTensor = BuildInputTensor(scanImageBytes);
            var runInputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) };
            using var outputs = session.Run(runInputs);
            return SerializeEmbeddings(outputs, modelId, modelVersion);
        }

        /// <summary>
        /// Releases every cached session; a later ComputeEmbedding call loads the model again into
        /// a fresh session.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var session in _sessions.Values)
                {
                    session?.Dispose();
                }
                _sessions.Clear();
            }
        }

        /// <summary>
        /// The model is loaded inside the lock, so a slow load blocks other callers. A failed load
        /// stores nothing, so the next call retries.
        /// </summary>
        private InferenceSession GetOrCreateSession(string onnxPath)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(onnxPath, out var existing))
                {
                    return existing;
                }

                InferenceSession session;
                try
                {
                    // Intra-op threads use half the logical processors and never fewer than one: 8
                    // processors give 4 threads, while 1 processor gives 0, which is raised to 1.
                    var options = new SessionOptions
                    {
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
                        IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2)
                    };
                    session = new InferenceSession(onnxPath, options);
                }
                catch (Exception ex)
                {
                    // Wraps the failure with the model path and the flattened exception chain,
                    // keeping the original exception as InnerException.
                    throw new InvalidOperationException(
                        $"Failed to initialize ONNX Runtime for SAM encoder. Model='{onnxPath}'. Details: {FlattenException(ex)}",
                        ex);
                }

                _sessions[onnxPath] = session;
                return session;
            }
        }

        /// <summary>
        /// Joins the type and message of the exception and its inner exceptions with " | ",
        /// stopping after eight entries. If any text mentions NativeMethods, DllNotFound or
        /// EntryPointNotFound, a note about the native plugin is appended.
        /// </summary>
        private static string FlattenException(Exception ex)
        {
            if (ex == null)
            {
                return "Unknown error.";
            }

            var chain = new List<string>();
            var current = ex;
            for (var depth = 0; current != null && depth < 8; depth++)
            {
                chain.Add($"{current.GetType().Name}: {current.Message}");
                current = current.InnerException;
            }

            var flattened = string.Join(" | ", chain);
            if (flattened.IndexOf("NativeMethods", StringComparison.OrdinalIgnoreCase) >= 0 ||
                flattened.IndexOf("DllNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                flattened.IndexOf("EntryPointNotFound", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                flattened +=
                    " | Hint: ONNX Runtime native plugin may be missing or wrong architecture for this build.";
            }

            return flattened;
        }

        /// <summary>
        /// Produces a planar (NCHW) float tensor in RGB order from OpenCV's interleaved BGR bytes.
        /// </summary>
        private static DenseTensor<float> BuildInputTensor(byte[] scanImageBytes)
        {
            using var src = new MatOfByte(scanImageBytes);
            // IMREAD_COLOR yields three 8-bit channels in B, G, R order, which the per-pixel loop
            // relies on; grayscale or alpha sources are converted to that layout.
            using var decoded = Imgcodecs.imdecode(src, Imgcodecs.IMREAD_COLOR);
            if (decoded == null || decoded.empty())
            {
                throw new InvalidOperationException("Failed to decode scan image.");
            }

            using var resized = new Mat();
            Imgproc.resize(decoded, resized, new Size(InputSize, InputSize), 0, 0, Imgproc.INTER_LINEAR);
            var pixelCount = InputSize * InputSize;
            var buffer = new float[pixelCount * 3];
            // Each get call copies one row of 1024 pixels × 3 bytes, so the loop reads interleaved
            // BGR and writes into three separate planes.
            var row = new byte[InputSize * 3];
            for (var y = 0; y < InputSize; y++)
            {
                resized.get(y, 0, row);
                for (var x = 0; x < InputSize; x++)
                {
                    var pixelOffset = x * 3;
                    var b = row[pixelOffset] / 255f;
                    var g = row[pixelOffset + 1] / 255f;
                    var r = row[pixelOffset + 2] / 255f;
                    // Planes are laid out back to back. For pixel x=2, y=1 the index is 1026, so
                    // red goes to 1026, green to 1048576+1026 and blue to 2097152+1026. A red byte
                    // of 255 becomes (1.0-0.485)/0.229 ≈ 2.249.
                    var index = y * InputSize + x;
                    var rn = (r - Mean[0]) / Std[0];
                    var gn = (g - Mean[1]) / Std[1];
                    var bn = (b - Mean[2]) / Std[2];
                    buffer[index] = rn;
                    buffer[pixelCount + index] = gn;
                    buffer[pixelCount * 2 + index] = bn;
                }
            }

            return new DenseTensor<float>(buffer, new[] { 1, 3, InputSize, InputSize });
        }

        /// <summary>
        /// The blob starts with a 4-byte header length (a uint in BitConverter's platform byte
        /// order), followed by the UTF-8 JSON manifest and then each tensor's float32 bytes back to
        /// back. Manifest offsets count from the start of that data region, not from the start of
        /// the whole blob.
        /// </summary>
        private static byte[] SerializeEmbeddings(
            IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs,
            string modelId,
            string modelVersion)
        {
            var tensors = new List<TensorEntry>();
            foreach (var output in outputs)
            {
                // Only outputs whose names start with image_embeddings are kept; other encoder
                // outputs are skipped.
                if (!output.Name.StartsWith("image_embeddings", StringComparison.Ordinal))
                {
                    continue;
                }
                var tensor = output.AsTensor<float>();
                if (tensor == null)
                {
                    continue;
                }
                // Copying to an array here lets the data outlive the output values, which the
                // caller disposes afterward.
                var data = tensor.ToArray();
                var bytes = new byte[data.Length * sizeof(float)];
                Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
                tensors.Add(new TensorEntry
                {
                    name = output.Name,
                    dims = tensor.Dimensions.ToArray(),
                    type = "float32",
                    byteLength = bytes.Length,
                    data = bytes
                });
            }

            if (tensors.Count == 0)
            {
                throw new InvalidOperationException("Encoder returned no image_embeddings outputs.");
            }

            // Sorting by name fixes the order of the data region no matter what order the session
            // returned the outputs in.
            tensors = tensors.OrderBy(e => e.name, StringComparer.Ordinal).ToList();
            var offset = 0;
            var tensorDescriptors = new List<object>(tensors.Count);
            foreach (var tensor in tensors)
            {
                tensorDescriptors.Add(new
                {
                    name = tensor.name,
                    dims = tensor.dims,
                    type = tensor.type,
                    offset,
                    length = tensor.byteLength
                });
                // Offsets accumulate: tensors of 1000 and 500 bytes get offsets 0 and 1000, and
                // the data region totals 1500 bytes.
                offset += tensor.byteLength;
            }

            // A blank model id or version falls back to a fixed default; the blank-id default
            // matches the small folder that ResolveModelFolder picks for a blank id.
            var manifest = new
            {
                format = "garradex.sam2.1.embeddings.v1",
                modelId = string.IsNullOrWhiteSpace(modelId) ? "sam2.1-hiera-small" : modelId,
                modelVersion = string.IsNullOrWhiteSpace(modelVersion) ? "v1" : modelVersion,
                tensors = tensorDescriptors
            };

            var headerJson = JsonConvert.SerializeObject(manifest);
            var headerBytes = System.Text.Encoding.UTF8.GetBytes(headerJson);
            // Total size is the 4-byte prefix plus the header plus the summed tensor bytes held in
            // offset.
            var result = new byte[4 + headerBytes.Length + offset];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)headerBytes.Length), 0, result, 0, 4);
            Buffer.BlockCopy(headerBytes, 0, result, 4, headerBytes.Length);

            var writeOffset = 4 + headerBytes.Length;
            foreach (var tensor in tensors)
            {
                Buffer.BlockCopy(tensor.data, 0, result, writeOffset, tensor.data.Length);
                writeOffset += tensor.data.Length;
            }

            return result;
        }

        /// <summary>
        /// Keyword checks run in order, so an id containing both large and tiny picks large, and
        /// any id containing base, including base-plus, picks the base-plus folder. Ids that match
        /// nothing, and null, use the small folder. The first candidate root that holds the chosen
        /// folder wins.
        /// </summary>
        private static string ResolveModelFolder(string modelId)
        {
            var normalized = (modelId ?? string.Empty).Trim().ToLowerInvariant();
            string folder;
            if (normalized.Contains("large"))
            {
                folder = LargeSlug;
            }
            else if (normalized.Contains("base-plus") || normalized.Contains("baseplus") || normalized.Contains("base"))
            {
                folder = BasePlusSlug;
            }
            else if (normalized.Contains("tiny"))
            {
                folder = TinySlug;
            }
            else
            {
                folder = SmallSlug;
            }

            foreach (var root in CandidateModelRoots())
            {
                var path = Path.Combine(root, folder);
                if (Directory.Exists(path))
                {
                    return path;
                }
            }

            // The message lists every searched root, so a missing model can be placed in any of
            // them.
            throw new FileNotFoundException(
                $"SAM model folder '{folder}' was not found. Expected under one of: {string.Join(", ", CandidateModelRoots())}");
        }

        /// <summary>
        /// image_encoder.onnx is preferred; vision_encoder.onnx is used only when the first file is
        /// absent.
        /// </summary>
        private static string ResolveEncoderPath(string modelFolder)
        {
            var candidates = new[]
            {
                Path.Combine(modelFolder, "image_encoder.onnx"),
                Path.Combine(modelFolder, "vision_encoder.onnx")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException($"No encoder ONNX found in '{modelFolder}'.");
        }

        /// <summary>
        /// Roots are yielded in search order. Sibling project folders relative to the Unity project
        /// root (the parent of Application.dataPath) come first, then locations under
        /// StreamingAssets.
        /// </summary>
        private static IEnumerable<string> CandidateModelRoots()
        {
            var projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            yield return Path.Combine(projectRoot, "..", "..", "garradex-web-creator", "public", "models", "sam21");
            yield return Path.Combine(projectRoot, "..", "garradex-web-creator", "public", "models", "sam21");
            yield return Path.Combine(projectRoot, "..", "web-content-creation-v2", "public", "models", "sam21");
            yield return Path.Combine(projectRoot, "web-content-creation-v2", "public", "models", "sam21");
            yield return Path.Combine(Application.streamingAssetsPath, "WebRoot", "models", "sam21");
            yield return Path.Combine(Application.streamingAssetsPath, "models", "sam21");
            yield return Path.Combine(Application.streamingAssetsPath, "sam21");
        }

        /// <summary>
        /// Holds one copied output until the blob layout is written; byteLength always equals
        /// data.Length.
        /// </summary>
        private sealed class TensorEntry
        {
            public string name;
            public int[] dims;
            public string type;
            public int byteLength;
            public byte[] data;
        }
    }
}
