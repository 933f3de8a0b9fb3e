/*
 * Serves the scan endpoints over HTTP. One route takes a multipart upload of a color scan with
 * optional depth and embedding parts, and two GET routes stream the stored color and depth images.
 * Upload hands the bytes to GarraDexApi.Instance.ScanUpload through UnityThreadRunner. It then
 * stamps the result with a new revision and the caller's client id, and broadcasts scanUpdated,
 * embedding.updated and state.changed over WebSockets. The GET routes read the current scan record
 * from ScanStore, resolve its asset ids through AssetStore, and write the file bytes directly to
 * the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using GarraDex.Api.Models;
using UnityEngine;
using GarraDex.WebSockets;

public partial class ScanRoutes : WebApiController
{
	/// <summary>
	/// Forwards the persistent storage root to ScanStore, whose Instance the routes below read.
	/// </summary>
	public static void Initialize(string persistentRoot)
	{
		ScanStore.Initialize(persistentRoot);
	}

	[Route(EmbedIO.HttpVerbs.Post, "/v1/scan/upload")]
	public async Task UploadScan()
	{
		// When the license check rejects the route, this handler returns without writing anything
		// further itself.
		if (!await LicenseGuard.EnsureRouteAllowed(HttpContext, "POST", "/v1/scan/upload"))
		{
			return;
		}
		GarraDex.Logging.LogManager.Log(GarraDex.Logging.LogLevel.Debug, "HTTP scan.upload");

		// An empty body is rejected with 400 before any multipart parsing is attempted.
		if (!HttpContext.Request.HasEntityBody)
		{
			HttpContext.Response.StatusCode = 400;
			var emptyResponse = ApiResponseFactory.Error("No file(s) uploaded. The request body is empty.");
			await JsonResponseHelper.SendAsync(HttpContext, emptyResponse);
			return;
		}

		List<MultipartFormHelper.MultipartFile> files;
		string parseError;
		if (!MultipartFormHelper.TryParse(HttpContext, out files, out parseError))
		{
			HttpContext.Response.StatusCode = 400;
			var parseResponse = ApiResponseFactory.Error(parseError);
			await JsonResponseHelper.SendAsync(HttpContext, parseResponse);
			return;
		}

		// Parts are matched by field name ignoring case, and the embedding part may be named
		// either embedding or embeddings. Because FirstOrDefault is used, a duplicated field name
		// keeps its first part.
		var scanFile = files.FirstOrDefault(f => string.Equals(f.fieldName, "scan", StringComparison.OrdinalIgnoreCase));
		var depthFile = files.FirstOrDefault(f => string.Equals(f.fieldName, "depth", StringComparison.OrdinalIgnoreCase));
		var embeddingFile = files.FirstOrDefault(f =>
			string.Equals(f.fieldName, "embedding", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(f.fieldName, "embeddings", StringComparison.OrdinalIgnoreCase));
		if (scanFile == null)
		{
			HttpContext.Response.StatusCode = 400;
			var missingScan = ApiResponseFactory.Error("Scan image is required.");
			await JsonResponseHelper.SendAsync(HttpContext, missingScan);
			return;
		}

		// Without a part named depth, the first part that is neither the scan nor the embedding
		// part is taken as depth. For example, parts named scan and image2 yield image2 as depth.
		// With only the scan part, depth stays null.
		if (depthFile == null && files.Count >= 2)
		{
			depthFile = files.FirstOrDefault(f => !ReferenceEquals(f, scanFile) && !ReferenceEquals(f, embeddingFile));
		}

		var scanBytes = scanFile.data;
		var depthBytes = depthFile != null ? depthFile.data : null;
		byte[] embeddingBytes = embeddingFile?.data;

		// The header is read once here so the same id tags the result, every broadcast and the
		// response.
		var originClientId = TryGetOriginClientId();
		CommandResult result;
		// Exceptions thrown during the upload become a 500 carrying the exception message, while a
		// result that reports failure becomes a 400 below.
		try
		{
			result = await UnityThreadRunner.RunAsync(() => GarraDexApi.Instance.ScanUpload(scanBytes, depthBytes, embeddingBytes));
		}
		catch (Exception ex)
		{
			HttpContext.Response.StatusCode = 500;
			var failureResponse = ApiResponseFactory.Error($"Scan upload failed: {ex.Message}");
			await JsonResponseHelper.SendAsync(HttpContext, failureResponse);
			return;
		}

		if (!result.ok)
		{
			HttpContext.Response.StatusCode = 400;
			var failureResponse = ApiResponseFactory.Error(result.error ?? "Scan upload failed.");
			await JsonResponseHelper.SendAsync(HttpContext, failureResponse);
			return;
		}

		// The revision is taken only after a successful upload, so failed uploads never consume
		// one. The same value goes into the result, all three broadcasts and the response.
		var revision = RuntimeRevisionTracker.NextRevision();
		result.revision = revision;
		result.originClientId = originClientId;

		var scanInfo = ScanStore.Instance.GetScanInfo();
		// Broadcasts are not awaited, so the HTTP response does not wait on WebSocket delivery.
		// This one logs a warning if its task faults.
		_ = GarraDexWebSocketModule.BroadcastAsync("scanUpdated", new
		{
			type = "scanUpdated",
			scan = scanInfo.scan,
			depth = scanInfo.depth,
			revision,
			originClientId
		}).ContinueWith(task =>
		{
			if (task.IsFaulted && task.Exception != null)
			{
				Debug.LogWarning("[ScanRoutes] WebSocket broadcast failed: " + task.Exception.GetBaseException().Message);
			}
		});

		// Embedding status is read after the upload so the broadcast reflects any embedding part
		// just stored. A null status is reported as state missing.
		var embeddingStatus = await UnityThreadRunner.RunAsync(() => GarraDexApi.Instance.DefaultEmbeddingStatus());
		_ = GarraDexWebSocketModule.BroadcastAsync("embedding.updated", new
		{
			type = "embedding.updated",
			state = embeddingStatus?.state ?? "missing",
			status = embeddingStatus,
			revision,
			originClientId
		});
		_ = GarraDexWebSocketModule.BroadcastAsync("state.changed", new
		{
			type = "state.changed",
			command = "scan.upload",
			revision,
			originClientId
		});

		var response = ApiResponseFactory.Success("Upload successful.", new { subscribed = true }, revision, originClientId);
		await JsonResponseHelper.SendAsync(HttpContext, response);
	}

	[Route(EmbedIO.HttpVerbs.Get, "/v1/scan/color")]
	public async Task GetScanColor()
	{
		GarraDex.Logging.LogManager.Log(GarraDex.Logging.LogLevel.Debug, "HTTP scan.getColor");
		var scanInfo = ScanStore.Instance.GetScanInfo();
		// Returns 404 when no scan exists or its record carries no asset id.
		if (scanInfo.scan == null || string.IsNullOrWhiteSpace(scanInfo.scan.id))
		{
			HttpContext.Response.StatusCode = 404;
			var error = ApiResponseFactory.Error("No scan color image found.");
			await JsonResponseHelper.SendAsync(HttpContext, error);
			return;
		}

		await StreamAssetFile(scanInfo.scan.id);
	}

	[Route(EmbedIO.HttpVerbs.Get, "/v1/scan/depth")]
	public async Task GetScanDepth()
	{
		GarraDex.Logging.LogManager.Log(GarraDex.Logging.LogLevel.Debug, "HTTP scan.getDepth");
		var scanInfo = ScanStore.Instance.GetScanInfo();
		if (scanInfo.depth == null || string.IsNullOrWhiteSpace(scanInfo.depth.id))
		{
			HttpContext.Response.StatusCode = 404;
			var error = ApiResponseFactory.Error("No scan depth image found.");
			await JsonResponseHelper.SendAsync(HttpContext, error);
			return;
		}

		// Choice order: format=raw16 (ignoring case) streams the raw depth asset. Otherwise the
		// stored depth preview asset is used, then a PNG generated from the depth asset, and
		// finally the raw depth asset if generation throws or yields no bytes.
		var query = HttpContext.Request.QueryString;
		var format = query["format"];
		var rawFormat = string.Equals(format, "raw16", StringComparison.OrdinalIgnoreCase);
		if (rawFormat)
		{
			await StreamAssetFile(scanInfo.depth.id);
			return;
		}

		if (scanInfo.depthPreview != null && !string.IsNullOrWhiteSpace(scanInfo.depthPreview.id))
		{
			await StreamAssetFile(scanInfo.depthPreview.id);
			return;
		}

		byte[] previewPng = null;
		try
		{
			// The return value of TryGetDepthPreviewPng is ignored; a null or empty output falls
			// through to the length check below.
			previewPng = await UnityThreadRunner.RunAsync(() =>
			{
				GarraDexApi.TryGetDepthPreviewPng(scanInfo.depth.id, out var pngOut);
				return pngOut;
			});
		}
		catch (Exception ex)
		{
			Debug.LogWarning($"[ScanRoutes] Failed to generate depth preview8 on main thread: {ex.Message}");
		}

		if (previewPng != null && previewPng.Length > 0)
		{
			// Status, headers and CORS are set before the first write to the output stream.
			HttpContext.Response.ContentType = "image/png";
			HttpContext.Response.StatusCode = 200;
			HttpContext.Response.Headers["Content-Disposition"] = "inline; filename=\"depth_preview.png\"";
			CorsHelper.Apply(HttpContext);
			await HttpContext.Response.OutputStream.WriteAsync(previewPng, 0, previewPng.Length);
			return;
		}

		await StreamAssetFile(scanInfo.depth.id);
	}

	/// <summary>
	/// Sends a stored asset's file as the response body, or a JSON 404 when the asset record, its
	/// local path or the file on disk is missing. The content type falls back to
	/// application/octet-stream when the asset has no mime.
	/// </summary>
	private async Task StreamAssetFile(string assetId)
	{
		var asset = AssetStore.Instance.GetAsset(assetId);
		if (asset == null || string.IsNullOrWhiteSpace(asset.localPath) || !System.IO.File.Exists(asset.localPath))
		{
			HttpContext.Response.StatusCode = 404;
			var error = ApiResponseFactory.Error("Asset not found.");
			await JsonResponseHelper.SendAsync(HttpContext, error);
			return;
		}

		HttpContext.Response.ContentType = string.IsNullOrWhiteSpace(asset.mime)
			? "application/octet-stream"
			: asset.mime;
		HttpContext.Response.StatusCode = 200;
		HttpContext.Response.Headers["Content-Disposition"] = $"inline; filename=\"{asset.name}\"";
		CorsHelper.Apply(HttpContext);

		using (var fs = System.IO.File.OpenRead(asset.localPath))
		{
			await fs.CopyToAsync(HttpContext.Response.OutputStream);
		}
	}

	/// <summary>
	/// Returns the trimmed X-GarraDex-Client-Id header, or null when it is absent or blank.
	/// </summary>
	private string TryGetOriginClientId()
	{
		var raw = HttpContext?.Request?.Headers?["X-GarraDex-Client-Id"];
		if (!string.IsNullOrWhiteSpace(raw))
		{
			return raw.Trim();
		}

		return null;
	}
}
