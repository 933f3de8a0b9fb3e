/*
 * Turns user clicks and strokes into a binary segmentation mask using ONNX Runtime models. Prompts
 * are gathered and numbered, the scan image is resampled into a 256x256 tensor with an optional
 * previous mask as a fourth plane, and the coarse model returns 256x256 logits. Those logits are
 * bilinearly upsampled to the caller's size and thresholded. When refinement is requested and a
 * refine model was found, a crop around the mask and prompts is run through a second model
 * together with the coarse feature and logits, and its logits replace the coarse ones inside that
 * crop. Sessions are built lazily under a lock and reused while the resolved model paths stay the
 * same, and the result is returned as a four-channel PNG plus its bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using GarraDex.Api.Models;
using GarraDex.Logging;
using UnityEngine;

namespace GarraDex.Managers
{
    /// <summary>
    /// Owns up to two ONNX inference sessions, coarse and optional refine, and turns prompt
    /// requests into a PNG mask; Dispose releases both sessions.
    /// </summary>
    public sealed class ClickSegOnnxMaskSegmenter : IDisposable
    {
        /// <summary>
        /// Side length of every square tensor the models read and write; each model output must
        /// hold exactly 256 * 256 = 65536 values or the pass fails.
        /// </summary>
        private const int ModelSize = 256;
        /// <summary>
        /// Per-class prompt capacity of the points tensor: 24 positive rows plus 24 negative rows
        /// give its 48 rows. Older prompts beyond this are dropped per class.
        /// </summary>
        private const int MaxPointsPerClass = 24;
        /// <summary>
        /// Cut-off on the sigmoid probability, not on the raw logit; 0.52 corresponds to a logit of
        /// about 0.08, so a logit of exactly 0 gives probability 0.5 and is background.
        /// </summary>
        private const float MaskProbabilityThreshold = 0.52f;
        /// <summary>
        /// Factor applied to the width and height of the combined mask and prompt box around its
        /// centre, e.g. a 40x20 box grows to 54x27.
        /// </summary>
        private const float FocusRefineExpandRatio = 1.35f;
        /// <summary>
        /// Smallest side, in caller pixels, that the focus crop is grown to before clamping to the
        /// image.
        /// </summary>
        private const int FocusRefineMinCropSizePx = 64;
        /// <summary>
        /// A crop covering this share of the image or more is rejected, so refinement is skipped
        /// when the crop is almost the whole frame.
        /// </summary>
        private const float FocusRefineMaxAreaFraction = 0.98f;

        /// <summary>
        /// Taken only by EnsureSessions and Dispose, so session creation, replacement and disposal
        /// do not interleave; the Run calls in the passes happen outside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Created from the first existing coarse candidate path and rebuilt when that path
        /// changes.
        /// </summary>
        private InferenceSession _coarseSession;
        private InferenceSession _refineSession;
        /// <summary>
        /// Paths the current sessions were loaded from; EnsureSessions compares freshly resolved
        /// paths with these to decide whether to reuse the sessions.
        /// </summary>
        private string _coarseModelPath;
        private string _refineModelPath;
        /// <summary>
        /// Input and output names are read from model metadata by tensor rank or by name, with
        /// fixed fallbacks when nothing matches.
        /// </summary>
        private string _coarseImageInputName;
        private string _coarsePointsInputName;
        private string _coarseOutputName;
        /// <summary>
        /// Stays null when the coarse model has no output named "feature" and no other
        /// four-dimensional output; coarseFeature is then null and refinement is skipped.
        /// </summary>
        private string _coarseFeatureOutputName;
        private string _refineImageInputName;
        private string _refinePointsInputName;
        private string _refineFeatureInputName;
        private string _refineMaskInputName;
        private string _refineRoiInputName;
        private string _refineOutputName;
        /// <summary>
        /// True only after a refine session was created in EnsureSessions; TrySegment and
        /// TryRunRefinePass both require it.
        /// </summary>
        private bool _refineAvailable;

        /// <summary>
        /// Runs the coarse pass, optionally the refine pass, then encodes the mask. Returns false
        /// with a message in error on any failure; exceptions are caught and logged rather than
        /// thrown. Prompt coordinates are read in the caller's imageWidth x imageHeight space,
        /// which is also the output mask size.
        /// </summary>
        public bool TrySegment(
            byte[] scanImageBytes,
            int imageWidth,
            int imageHeight,
            byte[] previousMaskPngBytes,
            bool enableRefinement,
            IReadOnlyList<MaskSegmentPointRequest> points,
            IReadOnlyList<MaskSegmentBoxRequest> boxes,
            IReadOnlyList<MaskSegmentStrokeRequest> strokes,
            out byte[] maskPngBytes,
            out (int X, int Y, int Width, int Height) bbox,
            out string error)
        {
            // Outputs are reset first so every false return leaves a null PNG and an all-zero box.
            maskPngBytes = null;
            bbox = (0, 0, 0, 0);
            error = null;

            if (scanImageBytes == null || scanImageBytes.Length == 0)
            {
                error = "Scan image is missing.";
                return false;
            }

            // Widths or heights of 0 or 1 are rejected before any model work.
            if (imageWidth <= 1 || imageHeight <= 1)
            {
                error = "Invalid segmentation image size.";
                return false;
            }

            // Points come first, then stroke samples, each numbered in that order; an empty list
            // means nothing to segment, so no session is loaded.
            var prompts = BuildPrompts(points, strokes);
            if (prompts.Count == 0)
            {
                error = "No segmentation prompts provided.";
                return false;
            }

            try
            {
                // Can throw FileNotFoundException when no coarse model exists; the catch below
                // reports it through error.
                EnsureSessions();

                if (!TryRunCoarseSegmentationPass(
                        scanImageBytes,
                        previousMaskPngBytes,
                        prompts,
                        imageWidth,
                        imageHeight,
                        out var coarseLogitsSmall,
                        out var coarseFeature,
                        out var coarseLogitsFull,
                        out var maskValues,
                        out error))
                {
                    return false;
                }

                // Refinement needs the caller's request, a loaded refine session, a feature tensor
                // from the coarse model and a usable focus crop; if any is missing the coarse mask
                // is kept without a warning.
                if (enableRefinement
                    && _refineAvailable
                    && coarseFeature != null
                    && TryComputeFocusCropRect(maskValues, imageWidth, imageHeight, prompts, out var focusCrop))
                {
                    if (TryRunRefinePass(
                            scanImageBytes,
                            prompts,
                            coarseFeature,
                            coarseLogitsSmall,
                            coarseLogitsFull,
                            imageWidth,
                            imageHeight,
                            focusCrop,
                            out var refinedLogitsFull,
                            out var refineError))
                    {
                        // The refined full-size logits replace the coarse ones and the mask is
                        // re-thresholded from them, so pixels outside the crop keep their coarse
                        // result.
                        coarseLogitsFull = refinedLogitsFull;
                        maskValues = ThresholdLogitsToMask(coarseLogitsFull, imageWidth, imageHeight);
                        LogManager.Log(LogLevel.Info, $"[ClickSeg] Focus refinement applied crop=({focusCrop.x},{focusCrop.y},{focusCrop.width},{focusCrop.height})");
                    }
                    else
                    {
                        // A failed refine pass is not fatal: the coarse mask computed above is
                        // still encoded and returned.
                        LogManager.Log(LogLevel.Warn, "[ClickSeg] Focus refinement skipped due to pass failure: " + refineError);
                    }
                }

                // The box is taken from the final mask, after any refinement, and is (0,0,0,0)
                // when no pixel is set.
                bbox = ComputeBounds(maskValues, imageWidth, imageHeight);
                maskPngBytes = EncodeMaskToPng(maskValues, imageWidth, imageHeight);
                if (maskPngBytes == null || maskPngBytes.Length == 0)
                {
                    error = "Failed to encode segmentation mask.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                LogManager.Log(LogLevel.Error, "[ClickSeg] TrySegment failed: " + error);
                return false;
            }
        }

        /// <summary>
        /// Safe to call more than once since both fields are nulled; a later TrySegment would load
        /// the sessions again through EnsureSessions.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _coarseSession?.Dispose();
                _coarseSession = null;
                _refineSession?.Dispose();
                _refineSession = null;
            }
        }

        /// <summary>
        /// Resolves both model paths on every call, which checks the file system, and reloads the
        /// sessions only when the reuse test below fails.
        /// </summary>
        private void EnsureSessions()
        {
            lock (_lock)
            {
                var coarseModelPath = ResolveCoarseModelPath();
                var refineModelPath = ResolveRefineModelPath();
                // Reuse holds when the coarse session exists with the same path and either the
                // refine session exists with the same path or no refine model was loaded at all.
                if (_coarseSession != null
                    && string.Equals(coarseModelPath, _coarseModelPath, StringComparison.Ordinal)
                    && ((_refineSession != null
                        && string.Equals(refineModelPath, _refineModelPath, StringComparison.Ordinal))
                        || (!_refineAvailable && _refineSession == null)))
                {
                    return;
                }

                // Both sessions are dropped and the refine flag cleared before rebuilding, so an
                // exception while loading leaves no half-set refine state.
                _coarseSession?.Dispose();
                _coarseSession = null;

                _refineSession?.Dispose();
                _refineSession = null;
                _refineAvailable = false;

                // Uses half the logical processors for intra-op work, at least one, e.g. 8
                // processors give 4 threads.
                var options = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
                    IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
                };

                _coarseSession = new InferenceSession(coarseModelPath, options);
                _coarseModelPath = coarseModelPath;

                var coarseInputNames = _coarseSession.InputMetadata.Keys.ToList();
                // The image input is the first rank-4 input, else the first input of any rank,
                // else a fixed name.
                _coarseImageInputName = coarseInputNames.FirstOrDefault(name =>
                {
                    var dims = _coarseSession.InputMetadata[name].Dimensions;
                    return dims != null && dims.Count() == 4;
                }) ?? coarseInputNames.FirstOrDefault() ?? "image4";
                // The points input is the first rank-3 input, matching the [1, 48, 3] tensor from
                // BuildPointsTensor.
                _coarsePointsInputName = coarseInputNames.FirstOrDefault(name =>
                {
                    var dims = _coarseSession.InputMetadata[name].Dimensions;
                    return dims != null && dims.Count() == 3;
                }) ?? "points";

                var coarseOutputNames = _coarseSession.OutputMetadata.Keys.ToList();
                // Prefers an output named "instances" in any letter case, otherwise takes the
                // first output.
                _coarseOutputName = coarseOutputNames.FirstOrDefault(name =>
                        string.Equals(name, "instances", StringComparison.OrdinalIgnoreCase))
                    ?? coarseOutputNames.FirstOrDefault()
                    ?? "instances";
                // Looks for an output named "feature" first, then any other rank-4 output that is
                // not the logits output; null if neither exists.
                _coarseFeatureOutputName = coarseOutputNames.FirstOrDefault(name =>
                        string.Equals(name, "feature", StringComparison.OrdinalIgnoreCase))
                    ?? coarseOutputNames.FirstOrDefault(name =>
                    {
                        if (string.Equals(name, _coarseOutputName, StringComparison.Ordinal))
                        {
                            return false;
                        }

                        var dims = _coarseSession.OutputMetadata[name].Dimensions;
                        return dims != null && dims.Count() == 4;
                    });

                LogManager.Log(
                    LogLevel.Info,
                    "[ClickSeg] Coarse session ready model='"
                    + _coarseModelPath
                    + "' imageInput='" + _coarseImageInputName
                    + "' pointsInput='" + _coarsePointsInputName
                    + "' output='" + _coarseOutputName
                    + "' feature='" + (_coarseFeatureOutputName ?? "none") + "'");

                // ResolveRefineModelPath already returns null unless a file exists, so a null path
                // takes the coarse-only branch and logs a warning.
                if (!string.IsNullOrWhiteSpace(refineModelPath) && File.Exists(refineModelPath))
                {
                    _refineSession = new InferenceSession(refineModelPath, options);
                    _refineModelPath = refineModelPath;
                    _refineAvailable = true;

                    var refineInputNames = _refineSession.InputMetadata.Keys.ToList();
                    // The refine image input is the rank-4 input whose second dimension is 3,
                    // matching the three-plane tensor from TryBuildRefineImageTensor.
                    _refineImageInputName = refineInputNames.FirstOrDefault(name =>
                    {
                        var dims = _refineSession.InputMetadata[name].Dimensions;
                        return dims != null && dims.Count() == 4 && dims.ElementAtOrDefault(1) == 3;
                    }) ?? "image";
                    _refinePointsInputName = refineInputNames.FirstOrDefault(name =>
                    {
                        var dims = _refineSession.InputMetadata[name].Dimensions;
                        return dims != null && dims.Count() == 3;
                    }) ?? "points";
                    // Name-only match, falling back to the literal "feature".
                    _refineFeatureInputName = refineInputNames.FirstOrDefault(name =>
                            string.Equals(name, "feature", StringComparison.OrdinalIgnoreCase))
                        ?? "feature";
                    // The mask input is a rank-4 input with one channel that is neither the image
                    // nor the feature input, matching the [1, 1, 256, 256] coarse logits.
                    _refineMaskInputName = refineInputNames.FirstOrDefault(name =>
                    {
                        if (string.Equals(name, _refineImageInputName, StringComparison.Ordinal)
                            || string.Equals(name, _refineFeatureInputName, StringComparison.Ordinal))
                        {
                            return false;
                        }

                        var dims = _refineSession.InputMetadata[name].Dimensions;
                        return dims != null && dims.Count() == 4 && dims.ElementAtOrDefault(1) == 1;
                    }) ?? "mask";
                    // The ROI input is the first rank-2 input, matching the [1, 5] box from
                    // BuildRefineRoiTensor.
                    _refineRoiInputName = refineInputNames.FirstOrDefault(name =>
                    {
                        var dims = _refineSession.InputMetadata[name].Dimensions;
                        return dims != null && dims.Count() == 2;
                    }) ?? "roi";

                    var refineOutputNames = _refineSession.OutputMetadata.Keys.ToList();
                    // Prefers an output named "instances_refined", otherwise the first output.
                    _refineOutputName = refineOutputNames.FirstOrDefault(name =>
                            string.Equals(name, "instances_refined", StringComparison.OrdinalIgnoreCase))
                        ?? refineOutputNames.FirstOrDefault()
                        ?? "instances_refined";

                    LogManager.Log(
                        LogLevel.Info,
                        "[ClickSeg] Refine session ready model='"
                        + _refineModelPath
                        + "' imageInput='" + _refineImageInputName
                        + "' pointsInput='" + _refinePointsInputName
                        + "' featureInput='" + _refineFeatureInputName
                        + "' maskInput='" + _refineMaskInputName
                        + "' roiInput='" + _refineRoiInputName
                        + "' output='" + _refineOutputName + "'");
                }
                else
                {
                    LogManager.Log(LogLevel.Warn, "[ClickSeg] Refine ONNX model not found at '" + refineModelPath + "'. Running coarse-only.");
                }
            }
        }

        /// <summary>
        /// Builds a [1, 4, 256, 256] planar tensor of R, G, B and previous-mask planes, each scaled
        /// to 0..1. The model grid size comes from ModelSize, not from the decoded image, so any
        /// source resolution is resampled with align-corners bilinear sampling.
        /// </summary>
        private static DenseTensor<float> BuildImageTensor(byte[] scanImageBytes, byte[] previousMaskPngBytes)
        {
            var scanBuffer = new MatOfByte(scanImageBytes);
            var mat = Imgcodecs.imdecode(scanBuffer, Imgcodecs.IMREAD_COLOR);
            // Decoding failure disposes what was allocated before throwing; the exception reaches
            // TrySegment's catch.
            if (mat == null || mat.empty())
            {
                scanBuffer.Dispose();
                mat?.Dispose();
                throw new InvalidOperationException("Failed to decode scan image.");
            }

            // A previous mask is decoded as single-channel grayscale; if it is absent or fails to
            // decode, the fourth plane stays all zeros.
            Mat previousMask = null;
            if (previousMaskPngBytes != null && previousMaskPngBytes.Length > 0)
            {
                var maskBuffer = new MatOfByte(previousMaskPngBytes);
                previousMask = Imgcodecs.imdecode(maskBuffer, Imgcodecs.IMREAD_GRAYSCALE);
                maskBuffer.Dispose();
            }

            // 65536 pixels per plane, 262144 floats in total, laid out plane after plane.
            var pixelCount = ModelSize * ModelSize;
            var data = new float[pixelCount * 4];
            var sourceWidth = mat.cols();
            var sourceHeight = mat.rows();
            // IMREAD_COLOR yields 3-byte BGR pixels, so this buffer holds width * height * 3 bytes
            // for the full copy below.
            var bgr = new byte[sourceWidth * sourceHeight * 3];
            mat.get(0, 0, bgr);

            byte[] previousMaskPixels = null;
            var maskWidth = 0;
            var maskHeight = 0;
            if (previousMask != null && !previousMask.empty())
            {
                maskWidth = previousMask.cols();
                maskHeight = previousMask.rows();
                previousMaskPixels = new byte[maskWidth * maskHeight];
                previousMask.get(0, 0, previousMaskPixels);
            }

            try
            {
                for (var y = 0; y < ModelSize; y++)
                {
                    for (var x = 0; x < ModelSize; x++)
                    {
                        var dstIndex = y * ModelSize + x;

                        var (r, g, b) = SampleRgbAlignCorners(bgr, sourceWidth, sourceHeight, x, y, ModelSize, ModelSize);
                        data[dstIndex] = r;
                        data[pixelCount + dstIndex] = g;
                        data[pixelCount * 2 + dstIndex] = b;

                        // The mask is sampled with its own width and height, so it need not match
                        // the scan's resolution.
                        var prevMask = previousMaskPixels == null
                            ? 0f
                            : SampleMaskAlignCorners(previousMaskPixels, maskWidth, maskHeight, x, y, ModelSize, ModelSize);
                        data[pixelCount * 3 + dstIndex] = prevMask;
                    }
                }
            }
            finally
            {
                scanBuffer.Dispose();
                mat.Dispose();
                previousMask?.Dispose();
            }

            return new DenseTensor<float>(data, new[] { 1, 4, ModelSize, ModelSize });
        }

        /// <summary>
        /// Runs the coarse model and returns its raw 256x256 logits, an optional copied feature
        /// tensor, logits upsampled to the output size and the thresholded mask; the refine pass
        /// consumes all four.
        /// </summary>
        private bool TryRunCoarseSegmentationPass(
            byte[] imageBytes,
            byte[] previousMaskPngBytes,
            IReadOnlyList<Prompt> prompts,
            int outputWidth,
            int outputHeight,
            out float[] coarseLogitsSmall,
            out DenseTensor<float> coarseFeature,
            out float[] coarseLogitsFull,
            out byte[] maskValues,
            out string error)
        {
            coarseLogitsSmall = null;
            coarseFeature = null;
            coarseLogitsFull = null;
            maskValues = null;
            error = null;

            if (imageBytes == null || imageBytes.Length == 0)
            {
                error = "Segmentation image bytes are empty.";
                return false;
            }

            var imageTensor = BuildImageTensor(imageBytes, previousMaskPngBytes);
            // Prompt coordinates are scaled by the caller's size, not the decoded image size, so
            // the two are assumed to describe the same frame.
            var pointsTensor = BuildPointsTensor(prompts, outputWidth, outputHeight);

            var onnxInputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(_coarseImageInputName, imageTensor),
                NamedOnnxValue.CreateFromTensor(_coarsePointsInputName, pointsTensor),
            };

            using (var results = _coarseSession.Run(onnxInputs))
            {
                // Chooses the output resolved in EnsureSessions, falling back to the first result
                // if that name is absent.
                var primaryOutput = results.FirstOrDefault(v =>
                    string.Equals(v.Name, _coarseOutputName, StringComparison.Ordinal))
                    ?? results.FirstOrDefault();
                if (primaryOutput == null)
                {
                    error = "Coarse model returned no outputs.";
                    return false;
                }

                var outputTensor = primaryOutput.AsTensor<float>();
                coarseLogitsSmall = outputTensor.ToArray();
                // Only the element count is checked, so any output shape holding 65536 values is
                // accepted as a 256x256 map.
                if (coarseLogitsSmall.Length != ModelSize * ModelSize)
                {
                    error = $"Unexpected coarse output size: {coarseLogitsSmall.Length}.";
                    return false;
                }

                // The feature is copied into a fresh DenseTensor because the result collection is
                // disposed when this using block ends.
                var featureOutput = string.IsNullOrWhiteSpace(_coarseFeatureOutputName)
                    ? null
                    : results.FirstOrDefault(v =>
                        string.Equals(v.Name, _coarseFeatureOutputName, StringComparison.Ordinal));
                if (featureOutput != null)
                {
                    var featureTensor = featureOutput.AsTensor<float>();
                    coarseFeature = new DenseTensor<float>(
                        featureTensor.ToArray(),
                        featureTensor.Dimensions.ToArray());
                }
            }

            // Bilinear align-corners upsampling from 256x256 to the caller's size, e.g. 256 to
            // 1024 maps output column 1023 onto source column 255.
            coarseLogitsFull = ResizeFloatMapAlignCorners(coarseLogitsSmall, ModelSize, ModelSize, outputWidth, outputHeight);
            if (coarseLogitsFull == null || coarseLogitsFull.Length != outputWidth * outputHeight)
            {
                error = "Failed to upsample coarse logits.";
                return false;
            }

            maskValues = ThresholdLogitsToMask(coarseLogitsFull, outputWidth, outputHeight);
            return true;
        }

        /// <summary>
        /// Refines one crop of the image. The crop is cut from the full image and resampled to
        /// 256x256, prompts are moved into crop coordinates, and the coarse full-image logits and
        /// feature are passed with a ROI box. The 256x256 result is resized to the crop and pasted
        /// into a copy of the full-size coarse logits.
        /// </summary>
        private bool TryRunRefinePass(
            byte[] fullImageBytes,
            IReadOnlyList<Prompt> prompts,
            DenseTensor<float> coarseFeature,
            float[] coarseLogitsSmall,
            float[] coarseLogitsFull,
            int fullWidth,
            int fullHeight,
            (int x, int y, int width, int height) focusCrop,
            out float[] refinedLogitsFull,
            out string error)
        {
            refinedLogitsFull = null;
            error = null;

            if (_refineSession == null || !_refineAvailable)
            {
                error = "Refine session unavailable.";
                return false;
            }

            if (!TryBuildRefineImageTensor(fullImageBytes, focusCrop, out var refineImageTensor))
            {
                error = "Failed to build refine image tensor.";
                return false;
            }

            // Prompts outside the crop are dropped; if none remain the pass fails and the coarse
            // mask is kept.
            var cropPrompts = RemapPromptsToCrop(prompts, focusCrop);
            if (cropPrompts.Count == 0)
            {
                error = "No prompts in refine crop.";
                return false;
            }

            // Crop prompts are scaled by the crop's size, so positions are relative to the 256x256
            // crop image rather than the full frame.
            var refinePointsTensor = BuildPointsTensor(cropPrompts, focusCrop.width, focusCrop.height);
            // The mask input is the full-frame coarse logits at 256x256, not a crop of them; the
            // ROI tensor tells the model where the crop lies in that grid.
            var refineMaskInput = new DenseTensor<float>(
                coarseLogitsSmall,
                new[] { 1, 1, ModelSize, ModelSize });
            var refineRoiTensor = BuildRefineRoiTensor(focusCrop, fullWidth, fullHeight);

            var refineInputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(_refineImageInputName, refineImageTensor),
                NamedOnnxValue.CreateFromTensor(_refinePointsInputName, refinePointsTensor),
                NamedOnnxValue.CreateFromTensor(_refineFeatureInputName, coarseFeature),
                NamedOnnxValue.CreateFromTensor(_refineMaskInputName, refineMaskInput),
                NamedOnnxValue.CreateFromTensor(_refineRoiInputName, refineRoiTensor),
            };

            float[] refinedCrop;
            using (var refineResults = _refineSession.Run(refineInputs))
            {
                var refinedOutput = refineResults.FirstOrDefault(v =>
                    string.Equals(v.Name, _refineOutputName, StringComparison.Ordinal))
                    ?? refineResults.FirstOrDefault();
                if (refinedOutput == null)
                {
                    error = "Refine model returned no outputs.";
                    return false;
                }

                var refinedTensor = refinedOutput.AsTensor<float>();
                var refinedSmall = refinedTensor.ToArray();
                if (refinedSmall.Length != ModelSize * ModelSize)
                {
                    error = $"Unexpected refine output size: {refinedSmall.Length}.";
                    return false;
                }

                // Resized to the crop's own pixel size so it can be copied row by row into the
                // full-size array.
                refinedCrop = ResizeFloatMapAlignCorners(
                    refinedSmall,
                    ModelSize,
                    ModelSize,
                    focusCrop.width,
                    focusCrop.height);
            }

            if (refinedCrop == null || refinedCrop.Length != focusCrop.width * focusCrop.height)
            {
                error = "Failed to resize refined logits to focus crop.";
                return false;
            }

            // Cloned so the coarse array stays unchanged if the caller keeps it; only the crop
            // area is overwritten.
            refinedLogitsFull = (float[])coarseLogitsFull.Clone();
            PasteCropLogits(refinedLogitsFull, fullWidth, fullHeight, refinedCrop, focusCrop);
            return true;
        }

        /// <summary>
        /// Decodes the image again, clamps the crop to the decoded size and resamples that region
        /// into a [1, 3, 256, 256] R, G, B tensor with no mask plane. Returns false when decoding
        /// fails or the clamped crop is 1 pixel wide or high.
        /// </summary>
        private static bool TryBuildRefineImageTensor(
            byte[] imageBytes,
            (int x, int y, int width, int height) crop,
            out DenseTensor<float> tensor)
        {
            tensor = null;
            var imageBuffer = new MatOfByte(imageBytes);
            var mat = Imgcodecs.imdecode(imageBuffer, Imgcodecs.IMREAD_COLOR);
            if (mat == null || mat.empty())
            {
                return false;
            }

            try
            {
                var clamped = ClampCropRect(crop, mat.cols(), mat.rows());
                if (clamped.width <= 1 || clamped.height <= 1)
                {
                    return false;
                }

                var roi = new OpenCVForUnity.CoreModule.Rect(clamped.x, clamped.y, clamped.width, clamped.height);
                // A Mat built from a parent Mat and a Rect refers to that region of the parent; it
                // is disposed before the parent in the finally below.
                using (var cropMat = new Mat(mat, roi))
                {
                    var bgr = new byte[cropMat.rows() * cropMat.cols() * 3];
                    cropMat.get(0, 0, bgr);

                    var pixelCount = ModelSize * ModelSize;
                    var data = new float[pixelCount * 3];
                    for (var y = 0; y < ModelSize; y++)
                    {
                        for (var x = 0; x < ModelSize; x++)
                        {
                            var dstIndex = y * ModelSize + x;
                            var (r, g, b) = SampleRgbAlignCorners(
                                bgr,
                                cropMat.cols(),
                                cropMat.rows(),
                                x,
                                y,
                                ModelSize,
                                ModelSize);
                            data[dstIndex] = r;
                            data[pixelCount + dstIndex] = g;
                            data[pixelCount * 2 + dstIndex] = b;
                        }
                    }

                    tensor = new DenseTensor<float>(data, new[] { 1, 3, ModelSize, ModelSize });
                    return true;
                }
            }
            finally
            {
                imageBuffer.Dispose();
                mat.Dispose();
            }
        }

        /// <summary>
        /// Expresses the crop in the 256x256 grid of the full image as [batch index 0, x1, y1, x2,
        /// y2]. Example: a 1024x768 image with crop (256, 192, 512, 384) gives scales 0.25 and
        /// 0.333 and the box (64, 64, 192, 192).
        /// </summary>
        private static DenseTensor<float> BuildRefineRoiTensor((int x, int y, int width, int height) focusCrop, int fullWidth, int fullHeight)
        {
            var scaleX = (float)ModelSize / Math.Max(1, fullWidth);
            var scaleY = (float)ModelSize / Math.Max(1, fullHeight);
            var x1 = focusCrop.x * scaleX;
            var y1 = focusCrop.y * scaleY;
            var x2 = (focusCrop.x + focusCrop.width) * scaleX;
            var y2 = (focusCrop.y + focusCrop.height) * scaleY;
            return new DenseTensor<float>(
                new[] { 0f, x1, y1, x2, y2 },
                new[] { 1, 5 });
        }

        /// <summary>
        /// Copies each crop row into the full array at offset (crop.y + row) * fullWidth + crop.x.
        /// The crop must lie inside the full image, which ClampCropRect guarantees for focus crops;
        /// a wrong-sized crop array is ignored.
        /// </summary>
        private static void PasteCropLogits(
            float[] fullLogits,
            int fullWidth,
            int fullHeight,
            float[] cropLogits,
            (int x, int y, int width, int height) crop)
        {
            if (cropLogits == null || cropLogits.Length != crop.width * crop.height)
            {
                return;
            }

            for (var row = 0; row < crop.height; row++)
            {
                var srcOffset = row * crop.width;
                var dstOffset = (crop.y + row) * fullWidth + crop.x;
                Array.Copy(cropLogits, srcOffset, fullLogits, dstOffset, crop.width);
            }
        }

        /// <summary>
        /// Bilinear resize where the first and last source samples land exactly on the first and
        /// last target samples. Each output reads four neighbours; at the last row or column the
        /// second neighbour is clamped to the same index with zero weight.
        /// </summary>
        private static float[] ResizeFloatMapAlignCorners(
            float[] source,
            int sourceWidth,
            int sourceHeight,
            int targetWidth,
            int targetHeight)
        {
            var output = new float[targetWidth * targetHeight];
            for (var y = 0; y < targetHeight; y++)
            {
                var srcY = AlignCornersCoord(y, sourceHeight, targetHeight);
                var y0 = Mathf.Clamp((int)Math.Floor(srcY), 0, sourceHeight - 1);
                var y1 = Mathf.Min(y0 + 1, sourceHeight - 1);
                var dy = srcY - y0;

                for (var x = 0; x < targetWidth; x++)
                {
                    var srcX = AlignCornersCoord(x, sourceWidth, targetWidth);
                    var x0 = Mathf.Clamp((int)Math.Floor(srcX), 0, sourceWidth - 1);
                    var x1 = Mathf.Min(x0 + 1, sourceWidth - 1);
                    var dx = srcX - x0;

                    var p00 = source[y0 * sourceWidth + x0];
                    var p10 = source[y0 * sourceWidth + x1];
                    var p01 = source[y1 * sourceWidth + x0];
                    var p11 = source[y1 * sourceWidth + x1];

                    var a = Lerp(p00, p10, dx);
                    var b = Lerp(p01, p11, dx);
                    output[y * targetWidth + x] = Lerp(a, b, dy);
                }
            }

            return output;
        }

        /// <summary>
        /// Maps each logit through a sigmoid and writes 255 above MaskProbabilityThreshold, else 0.
        /// The loop stops at the shorter of the two lengths, leaving any remaining bytes 0.
        /// </summary>
        private static byte[] ThresholdLogitsToMask(float[] logits, int width, int height)
        {
            var output = new byte[width * height];
            for (var i = 0; i < output.Length && i < logits.Length; i++)
            {
                // Clamping to +-80 keeps Exp within float range; the probability is already 0 or 1
                // at that point.
                var logit = Mathf.Clamp(logits[i], -80f, 80f);
                var probability = 1f / (1f + Mathf.Exp(-logit));
                output[i] = probability > MaskProbabilityThreshold ? (byte)255 : (byte)0;
            }

            return output;
        }

        /// <summary>
        /// Writes the 0/255 bytes into a height x width single-channel Mat and encodes a PNG;
        /// maskValues must hold width * height bytes.
        /// </summary>
        private static byte[] EncodeMaskToPng(byte[] maskValues, int width, int height)
        {
            var gray = new Mat(height, width, CvType.CV_8UC1);
            var rgba = new Mat();
            var encoded = new MatOfByte();
            try
            {
                gray.put(0, 0, maskValues);
                // The same plane is used for B, G, R and alpha, so mask pixels come out opaque
                // white and background fully transparent.
                Core.merge(new List<Mat> { gray, gray, gray, gray }, rgba);
                Imgcodecs.imencode(".png", rgba, encoded);
                return encoded.toArray();
            }
            finally
            {
                gray.Dispose();
                rgba.Dispose();
                encoded.Dispose();
            }
        }

        /// <summary>
        /// Picks the crop for refinement: the union of the mask box and prompt box, grown 1.35x,
        /// raised to at least 64 px and clamped. Example: a box (100, 100, 40, 20) becomes 54x27 at
        /// (93, 96), then 64x64 at (88, 78). Fails if nothing is set and there are no prompts, or
        /// the crop reaches 98% of the image.
        /// </summary>
        private static bool TryComputeFocusCropRect(
            byte[] maskValues,
            int width,
            int height,
            IReadOnlyList<Prompt> prompts,
            out (int x, int y, int width, int height) crop)
        {
            crop = default;
            var bbox = ComputeBounds(maskValues, width, height);
            var promptBounds = ComputePromptBounds(prompts, width, height);
            var hasMaskBounds = bbox.Width > 0 && bbox.Height > 0;
            var hasPromptBounds = promptBounds.width > 0 && promptBounds.height > 0;
            if (!hasMaskBounds && !hasPromptBounds)
            {
                return false;
            }

            var maskRect = (x: bbox.X, y: bbox.Y, width: bbox.Width, height: bbox.Height);
            // Whichever box exists is used alone; with both, the merged box covers mask and
            // prompts.
            var combined = hasMaskBounds && hasPromptBounds
                ? MergeBounds(bbox, promptBounds)
                : hasMaskBounds
                    ? maskRect
                    : promptBounds;
            var expanded = ExpandBounds(combined, width, height, FocusRefineExpandRatio);
            expanded = EnsureMinimumSize(expanded, width, height, FocusRefineMinCropSizePx);
            expanded = ClampCropRect(expanded, width, height);
            if (expanded.width <= 1 || expanded.height <= 1)
            {
                return false;
            }

            var cropArea = (float)(expanded.width * expanded.height);
            var fullArea = (float)(width * height);
            if (cropArea / fullArea >= FocusRefineMaxAreaFraction)
            {
                return false;
            }

            crop = expanded;
            return true;
        }

        /// <summary>
        /// Rounds and clamps each prompt to a pixel and returns the inclusive box around them, so a
        /// single prompt yields a 1x1 box.
        /// </summary>
        private static (int x, int y, int width, int height) ComputePromptBounds(
            IReadOnlyList<Prompt> prompts,
            int width,
            int height)
        {
            if (prompts == null || prompts.Count == 0)
            {
                return (0, 0, 0, 0);
            }

            var minX = width;
            var minY = height;
            var maxX = -1;
            var maxY = -1;
            foreach (var prompt in prompts)
            {
                var promptX = Mathf.Clamp(Mathf.RoundToInt(prompt.x), 0, width - 1);
                var promptY = Mathf.Clamp(Mathf.RoundToInt(prompt.y), 0, height - 1);
                if (promptX < minX)
                {
                    minX = promptX;
                }

                if (promptY < minY)
                {
                    minY = promptY;
                }

                if (promptX > maxX)
                {
                    maxX = promptX;
                }

                if (promptY > maxY)
                {
                    maxY = promptY;
                }
            }

            if (maxX < minX || maxY < minY)
            {
                return (0, 0, 0, 0);
            }

            return (minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Works on inclusive right and bottom edges, e.g. (0,0,10,10) and (5,5,10,10) give
        /// (0,0,15,15).
        /// </summary>
        private static (int x, int y, int width, int height) MergeBounds(
            (int X, int Y, int Width, int Height) a,
            (int x, int y, int width, int height) b)
        {
            var minX = Mathf.Min(a.X, b.x);
            var minY = Mathf.Min(a.Y, b.y);
            var maxX = Mathf.Max(a.X + a.Width - 1, b.x + b.width - 1);
            var maxY = Mathf.Max(a.Y + a.Height - 1, b.y + b.height - 1);
            return (minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Scales width and height about the original centre, keeps each at least 1 and clamps the
        /// result into the image.
        /// </summary>
        private static (int x, int y, int width, int height) ExpandBounds(
            (int x, int y, int width, int height) bounds,
            int width,
            int height,
            float ratio)
        {
            var centerX = bounds.x + (bounds.width * 0.5f);
            var centerY = bounds.y + (bounds.height * 0.5f);
            var expandedWidth = Mathf.Max(1, Mathf.RoundToInt(bounds.width * ratio));
            var expandedHeight = Mathf.Max(1, Mathf.RoundToInt(bounds.height * ratio));
            var x = Mathf.RoundToInt(centerX - (expandedWidth * 0.5f));
            var y = Mathf.RoundToInt(centerY - (expandedHeight * 0.5f));
            return ClampCropRect((x, y, expandedWidth, expandedHeight), width, height);
        }

        /// <summary>
        /// Grows a short side to minSize, shifting the start back by half the extra. Clamping
        /// afterwards pushes a negative start to 0 and trims overhang at the far edge, so near the
        /// right or bottom the result can end up smaller than minSize.
        /// </summary>
        private static (int x, int y, int width, int height) EnsureMinimumSize(
            (int x, int y, int width, int height) rect,
            int width,
            int height,
            int minSize)
        {
            var x = rect.x;
            var y = rect.y;
            var w = rect.width;
            var h = rect.height;

            if (w < minSize)
            {
                var extra = minSize - w;
                x -= extra / 2;
                w = minSize;
            }

            if (h < minSize)
            {
                var extra = minSize - h;
                y -= extra / 2;
                h = minSize;
            }

            return ClampCropRect((x, y, w, h), width, height);
        }

        /// <summary>
        /// Puts the origin in [0, width-1] x [0, height-1] and limits the size to what remains,
        /// never below 1x1, so the rectangle always lies inside the image.
        /// </summary>
        private static (int x, int y, int width, int height) ClampCropRect(
            (int x, int y, int width, int height) rect,
            int width,
            int height)
        {
            var x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, width - 1));
            var y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, height - 1));
            var maxWidth = width - x;
            var maxHeight = height - y;
            var cropWidth = Mathf.Clamp(rect.width, 1, Mathf.Max(1, maxWidth));
            var cropHeight = Mathf.Clamp(rect.height, 1, Mathf.Max(1, maxHeight));
            return (x, y, cropWidth, cropHeight);
        }

        /// <summary>
        /// Subtracts the crop origin and keeps only prompts inside the crop; the original index is
        /// kept so ordering across classes survives the remap.
        /// </summary>
        private static List<Prompt> RemapPromptsToCrop(
            IReadOnlyList<Prompt> prompts,
            (int x, int y, int width, int height) crop)
        {
            var remapped = new List<Prompt>(prompts.Count);
            foreach (var prompt in prompts)
            {
                var cropX = prompt.x - crop.x;
                var cropY = prompt.y - crop.y;
                if (cropX < 0 || cropX >= crop.width || cropY < 0 || cropY >= crop.height)
                {
                    continue;
                }

                remapped.Add(new Prompt(cropX, cropY, prompt.isPositive, prompt.index));
            }

            return remapped;
        }

        /// <summary>
        /// Fills a [1, 48, 3] tensor: rows 0 to 23 hold positive prompts, rows 24 to 47 negative
        /// ones, each as (y, x, order) in 256-grid coordinates. Unused rows stay at -1.
        /// </summary>
        private static DenseTensor<float> BuildPointsTensor(
            IReadOnlyList<Prompt> prompts,
            int width,
            int height)
        {
            // Model supports 2 classes x 24 prompts each.
            var points = new float[2 * MaxPointsPerClass * 3];
            for (var i = 0; i < points.Length; i++)
            {
                points[i] = -1f;
            }

            var positives = prompts.Where(p => p.isPositive).ToList();
            var negatives = prompts.Where(p => !p.isPositive).ToList();
            if (positives.Count > MaxPointsPerClass || negatives.Count > MaxPointsPerClass)
            {
                LogManager.Log(
                    LogLevel.Debug,
                    $"[ClickSeg] Prompt cap reached (+{positives.Count}/-{negatives.Count}); keeping most recent {MaxPointsPerClass} per class.");
            }
            // Each class is trimmed to its last 24 prompts independently before ordering.
            positives = TakeMostRecent(positives, MaxPointsPerClass);
            negatives = TakeMostRecent(negatives, MaxPointsPerClass);
            // Orders the kept prompts of both classes by their original index and renumbers them
            // 0..n-1, so gaps left by dropped prompts close; e.g. positive indices 0 and 2 with
            // negative 1 get orders 0, 2 and 1.
            var orderedPrompts = positives.Concat(negatives).OrderBy(p => p.index).ToList();
            var globalPromptIndex = new Dictionary<int, int>(orderedPrompts.Count);
            for (var i = 0; i < orderedPrompts.Count; i++)
            {
                globalPromptIndex[orderedPrompts[i].index] = i;
            }

            for (var i = 0; i < positives.Count; i++)
            {
                var p = positives[i];
                var canvasY = ScaleCoord(p.y, height);
                var canvasX = ScaleCoord(p.x, width);
                var rowOffset = i * 3;
                // Row order is y first, then x.
                points[rowOffset] = canvasY;
                points[rowOffset + 1] = canvasX;
                points[rowOffset + 2] = globalPromptIndex.TryGetValue(p.index, out var globalIdx) ? globalIdx : 0;
            }

            for (var i = 0; i < negatives.Count; i++)
            {
                var p = negatives[i];
                var canvasY = ScaleCoord(p.y, height);
                var canvasX = ScaleCoord(p.x, width);
                var rowOffset = (MaxPointsPerClass + i) * 3;
                points[rowOffset] = canvasY;
                points[rowOffset + 1] = canvasX;
                points[rowOffset + 2] = globalPromptIndex.TryGetValue(p.index, out var globalIdx) ? globalIdx : 0;
            }

            return new DenseTensor<float>(points, new[] { 1, 48, 3 });
        }

        /// <summary>
        /// Keeps the last limit entries, which are the latest in BuildPrompts numbering; e.g. 30
        /// prompts with limit 24 skip the first 6. The same list is returned when under the limit.
        /// </summary>
        private static List<Prompt> TakeMostRecent(List<Prompt> prompts, int limit)
        {
            if (prompts.Count <= limit)
            {
                return prompts;
            }

            var start = prompts.Count - limit;
            return prompts.Skip(start).ToList();
        }

        /// <summary>
        /// Scales by 256 / size and clamps to [0, 255], e.g. x = 512 in a 1024-wide image gives
        /// 128; sizes of 0 or 1 give 0.
        /// </summary>
        private static float ScaleCoord(float coord, int size)
        {
            if (size <= 1)
            {
                return 0f;
            }

            return Mathf.Clamp(coord * ((float)ModelSize / size), 0f, ModelSize - 1f);
        }

        /// <summary>
        /// Bilinearly samples the BGR buffer at the align-corners position of destination pixel (x,
        /// y) and returns R, G, B in 0..1.
        /// </summary>
        private static (float r, float g, float b) SampleRgbAlignCorners(
            byte[] sourcePixels,
            int sourceWidth,
            int sourceHeight,
            int x,
            int y,
            int destWidth,
            int destHeight)
        {
            var sx = AlignCornersCoord(x, sourceWidth, destWidth);
            var sy = AlignCornersCoord(y, sourceHeight, destHeight);

            var x0 = Mathf.Clamp((int)Math.Floor(sx), 0, sourceWidth - 1);
            var y0 = Mathf.Clamp((int)Math.Floor(sy), 0, sourceHeight - 1);
            var x1 = Mathf.Min(x0 + 1, sourceWidth - 1);
            var y1 = Mathf.Min(y0 + 1, sourceHeight - 1);
            var dx = sx - x0;
            var dy = sy - y0;

            var p00 = ReadRgb(sourcePixels, sourceWidth, x0, y0);
            var p10 = ReadRgb(sourcePixels, sourceWidth, x1, y0);
            var p01 = ReadRgb(sourcePixels, sourceWidth, x0, y1);
            var p11 = ReadRgb(sourcePixels, sourceWidth, x1, y1);

            var rA = Lerp(p00.r, p10.r, dx);
            var rB = Lerp(p01.r, p11.r, dx);
            var gA = Lerp(p00.g, p10.g, dx);
            var gB = Lerp(p01.g, p11.g, dx);
            var bA = Lerp(p00.b, p10.b, dx);
            var bB = Lerp(p01.b, p11.b, dx);

            return (Lerp(rA, rB, dy), Lerp(gA, gB, dy), Lerp(bA, bB, dy));
        }

        /// <summary>
        /// Same sampling as SampleRgbAlignCorners for a one-byte-per-pixel buffer, returning 0..1.
        /// </summary>
        private static float SampleMaskAlignCorners(
            byte[] sourcePixels,
            int sourceWidth,
            int sourceHeight,
            int x,
            int y,
            int destWidth,
            int destHeight)
        {
            var sx = AlignCornersCoord(x, sourceWidth, destWidth);
            var sy = AlignCornersCoord(y, sourceHeight, destHeight);

            var x0 = Mathf.Clamp((int)Math.Floor(sx), 0, sourceWidth - 1);
            var y0 = Mathf.Clamp((int)Math.Floor(sy), 0, sourceHeight - 1);
            var x1 = Mathf.Min(x0 + 1, sourceWidth - 1);
            var y1 = Mathf.Min(y0 + 1, sourceHeight - 1);
            var dx = sx - x0;
            var dy = sy - y0;

            var p00 = ReadMask(sourcePixels, sourceWidth, x0, y0);
            var p10 = ReadMask(sourcePixels, sourceWidth, x1, y0);
            var p01 = ReadMask(sourcePixels, sourceWidth, x0, y1);
            var p11 = ReadMask(sourcePixels, sourceWidth, x1, y1);

            var a = Lerp(p00, p10, dx);
            var b = Lerp(p01, p11, dx);
            return Lerp(a, b, dy);
        }

        /// <summary>
        /// Maps a destination index to a source position with corners aligned: destCoord *
        /// (sourceSize - 1) / (destSize - 1), e.g. 256 samples of a 1024-pixel row put index 1 at
        /// 4.01 and index 255 at 1023. Either size at 1 or below gives 0.
        /// </summary>
        private static float AlignCornersCoord(int destCoord, int sourceSize, int destSize)
        {
            if (destSize <= 1 || sourceSize <= 1)
            {
                return 0f;
            }

            return destCoord * ((sourceSize - 1f) / (destSize - 1f));
        }

        /// <summary>
        /// Reads one pixel of an interleaved 3-byte BGR buffer and returns it reordered as R, G, B
        /// in 0..1.
        /// </summary>
        private static (float r, float g, float b) ReadRgb(byte[] pixels, int width, int x, int y)
        {
            var pixelOffset = (y * width + x) * 3;
            var b = pixels[pixelOffset] / 255f;
            var g = pixels[pixelOffset + 1] / 255f;
            var r = pixels[pixelOffset + 2] / 255f;
            return (r, g, b);
        }

        private static float ReadMask(byte[] pixels, int width, int x, int y)
        {
            return pixels[y * width + x] / 255f;
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Collects prompts with one running index across points then stroke samples; skipped nulls
        /// do not consume an index. A null label counts as positive, 0 as negative, any other value
        /// as positive.
        /// </summary>
        private static List<Prompt> BuildPrompts(
            IReadOnlyList<MaskSegmentPointRequest> points,
            IReadOnlyList<MaskSegmentStrokeRequest> strokes)
        {
            var prompts = new List<Prompt>();
            var index = 0;

            if (points != null)
            {
                foreach (var p in points)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    prompts.Add(new Prompt(p.x, p.y, (p.label ?? 1) != 0, index++));
                }
            }

            if (strokes != null)
            {
                foreach (var stroke in strokes)
                {
                    if (stroke?.points == null)
                    {
                        continue;
                    }

                    var isPositive = (stroke.label ?? 1) != 0;
                    foreach (var sp in stroke.points)
                    {
                        if (sp == null)
                        {
                            continue;
                        }

                        prompts.Add(new Prompt(sp.x, sp.y, isPositive, index++));
                    }
                }
            }

            return prompts;
        }

        /// <summary>
        /// Inclusive bounding box of pixels at 128 or above; with no such pixel the loops leave max
        /// below min and (0,0,0,0) is returned.
        /// </summary>
        private static (int X, int Y, int Width, int Height) ComputeBounds(byte[] maskValues, int width, int height)
        {
            var minX = width;
            var minY = height;
            var maxX = -1;
            var maxY = -1;

            for (var y = 0; y < height; y++)
            {
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    if (maskValues[row + x] < 128)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }

            if (maxX < minX || maxY < minY)
            {
                return (0, 0, 0, 0);
            }

            return (minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// One prompt in caller coordinates with its class and its running index from BuildPrompts.
        /// </summary>
        private readonly struct Prompt
        {
            public readonly float x;
            public readonly float y;
            public readonly bool isPositive;
            public readonly int index;

            public Prompt(float x, float y, bool isPositive, int index)
            {
                this.x = x;
                this.y = y;
                this.isPositive = isPositive;
                this.index = index;
            }
        }

        /// <summary>
        /// Returns the first existing candidate in CandidateCoarseModelPaths order, or throws with
        /// every candidate listed.
        /// </summary>
        private static string ResolveCoarseModelPath()
        {
            foreach (var candidate in CandidateCoarseModelPaths())
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException(
                "ClickSEG coarse ONNX model not found. Expected one of: "
                + string.Join(", ", CandidateCoarseModelPaths()));
        }

        /// <summary>
        /// Returns the first existing refine candidate, or null when none exists.
        /// </summary>
        private static string ResolveRefineModelPath()
        {
            return CandidateRefineModelPaths().FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Yields the file with "-coarse" in its name from three places first, then the name
        /// without it from the same three places; the order decides which file wins.
        /// </summary>
        private static IEnumerable<string> CandidateCoarseModelPaths()
        {
            // Parent directory of Application.dataPath; the first candidate sits in a sibling
            // directory of this root.
            var projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));

            yield return Path.Combine(
                projectRoot,
                "..",
                "garradex-web-creator",
                "public",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-coarse-op18.onnx");

            yield return Path.Combine(
                projectRoot,
                "Assets",
                "StreamingAssets",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-coarse-op18.onnx");

            yield return Path.Combine(
                Application.streamingAssetsPath,
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-coarse-op18.onnx");

            yield return Path.Combine(
                projectRoot,
                "..",
                "garradex-web-creator",
                "public",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-op18.onnx");

            yield return Path.Combine(
                projectRoot,
                "Assets",
                "StreamingAssets",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-op18.onnx");

            yield return Path.Combine(
                Application.streamingAssetsPath,
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-op18.onnx");
        }

        /// <summary>
        /// Same three locations as the coarse candidates, with the refine file name.
        /// </summary>
        private static IEnumerable<string> CandidateRefineModelPaths()
        {
            var projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));

            yield return Path.Combine(
                projectRoot,
                "..",
                "garradex-web-creator",
                "public",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-refine-op18.onnx");

            yield return Path.Combine(
                projectRoot,
                "Assets",
                "StreamingAssets",
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-refine-op18.onnx");

            yield return Path.Combine(
                Application.streamingAssetsPath,
                "models",
                "clickseg",
                "segformer-b0s2-comb-unity-refine-op18.onnx");
        }
    }
}
