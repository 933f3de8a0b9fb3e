/*
 * Tests scan upload and what follows from it: stored assets and hashes, scene textures and derived
 * aux images, the project autosave, auto masks bound to a scan, and embeddings. Uploads go through
 * the command path, which refuses them, and through the handler called by name with
 * TestData.Handle, which reaches the input checks and storage. Each test makes a fresh scan with
 * NewScan so content hashes differ, and data tied to an earlier scan is dropped. WithoutScan hides
 * the scan info file to test the no-scan paths. The last test writes a tiny encoder model built by
 * TinyOnnx, waits for the background embedding, then checks the failed and client-mode outcomes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ScanTests
{
    /// <summary>
    /// The folder where the server-side embedding looks for its encoder. The last test creates it
    /// with a test model and deletes it afterwards.
    /// </summary>
    private static readonly string ModelFolder = Path.Combine("Assets", "StreamingAssets", "models", "sam21", "onnx-community__sam2.1-hiera-small-ONNX");

    private static GarraDexApi Api
    {
        get { Harness.Start(); GarraDexApi.Instance.EnsureInitialized(); return GarraDexApi.Instance; }
    }

    /// <summary>
    /// Lower-case hex SHA-256, compared with the hashes the store reports for scans and depth.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A distinct scan each call, so hashes never repeat across tests.</summary>
    private static byte[] NewScan(Color32 color, int size = 8)
    {
        var tex = TestData.Image(size, size, (x, y) => color);
        // A random red and green value at pixel (0, 0) makes every call produce different bytes,
        // and so a different hash, even for the same colour.
        tex.SetPixel(0, 0, new Color32((byte)RandomNumberGenerator.GetInt32(256), (byte)RandomNumberGenerator.GetInt32(256), 7, 255));
        tex.Apply();
        return tex.EncodeToPNG();
    }

    /// <summary>Runs the action with no scan on disk (the store reads its file each time), then puts it back.</summary>
    private static void WithoutScan(Action action)
    {
        string info = Path.Combine(Harness.DataDir, "ScanStore", "scan_info.json");
        // The file is restored only if it existed. File.Delete does nothing when the file is
        // missing.
        string saved = File.Exists(info) ? File.ReadAllText(info) : null;
        File.Delete(info);
        try { action(); }
        finally { if (saved != null) File.WriteAllText(info, saved); }
    }

    private static string WaitForEmbeddingState(string notState)
    {
        // The loop stops once the state is no longer notState, or after 60 seconds. The state is
        // returned either way, so on a timeout the caller's assert shows the state that stuck.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            string state = Api.DefaultEmbeddingStatus().state;
            if (state != notState || DateTime.UtcNow > deadline) return state;
            // A frame is let through between polls so the background work can move on.
            Harness.Frames(1);
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void ScanUploadStoresAssetsSceneProjectAndEmbedding()
    {
        var scan = NewScan(new Color32(50, 60, 70, 255), 12);
        var depth = TestData.Image(12, 12, (x, y) => new Color32((byte)(x * 20), (byte)(x * 20), (byte)(x * 20), 255)).EncodeToPNG();
        var embedding = Encoding.UTF8.GetBytes("client embedding " + Guid.NewGuid());

        var form = TestData.Multipart(("scan", "scan.png", "image/png", scan), (null, "depth.png", "image/png", depth));
        // Posting the form to the route is refused. The parts are then parsed directly, and the
        // second part, which has no field name, still keeps its bytes in order.
        Assert.Equal(HttpStatusCode.Forbidden, TestData.PostMultipart("api/v1/scan/upload", form.contentType, form.body));
        Assert.True(TestData.Parse(form.contentType, form.body, out var parts, out _));
        Assert.Equal("scan", parts[0].fieldName);
        Assert.Equal(scan, parts[0].data);
        Assert.Equal(depth, parts[1].data);

        // Calling the handler by name with base64 fields reaches the upload logic itself.
        var result = TestData.Handle("HandleScanUpload", new
        {
            scan = Convert.ToBase64String(parts[0].data),
            depth = Convert.ToBase64String(parts[1].data),
            embedding = Convert.ToBase64String(embedding)
        });
        var data = TestData.Data(result);
        Assert.Equal(Hash(scan), data["scan"].Value<string>("hash"));

        var info = ScanStore.Instance.GetScanInfo();
        Assert.Equal(Hash(scan), info.scan.hash);
        Assert.Equal(Hash(depth), info.depth.hash);
        var sceneData = ProjectApplier.GetOrCreateSceneManager().SceneData;
        // Both scene textures take the 12×12 size of the uploaded images, and the normals aux
        // image is made from the depth.
        Assert.Equal((12, 12), (sceneData.scanTexture.width, sceneData.depthTexture.width));
        Assert.NotNull(sceneData.auxImages.NORMALS);
        var project = TestData.Data(Harness.Execute("project.get"));
        Assert.Equal(info.scan.id, project["scanImage"].Value<string>("id"));
        // The upload also writes the project autosave, which refers to the new scan's asset id.
        Assert.Contains(info.scan.id, File.ReadAllText(Path.Combine(Harness.DataDir, "ProjectAutosave", "project.json")));

        var status = TestData.Data(Harness.Execute("embedding.status"));
        // An embedding sent by the client is marked ready straight away and tied to the hash of
        // the scan.
        Assert.Equal(("ready", Hash(scan)), (status.Value<string>("state"), status.Value<string>("scanHash")));
        Assert.Equal(embedding, Convert.FromBase64String(TestData.Data(Harness.Execute("embedding.get")).Value<string>("bytesBase64")));

        Assert.Equal(scan, Harness.Get("api/v1/scan/color").body);
        // raw16 returns the stored depth bytes unchanged. Without it, the route returns a PNG
        // preview.
        Assert.Equal(depth, Harness.Get("api/v1/scan/depth?format=raw16").body);
        var preview = Harness.Get("api/v1/scan/depth");
        Assert.Equal("image/png", preview.contentType);
        // Byte 24 follows the 8-byte PNG signature, the IHDR length and type (8 bytes), then width
        // and height (8 bytes). Byte 24 is the bit depth and byte 25 the colour type, where 0
        // means grayscale.
        Assert.Equal(new byte[] { 8, 0 }, preview.body[24..26]); // IHDR: bit depth 8, colour type grayscale
        Assert.Equal(scan, Convert.FromBase64String(TestData.Data(Harness.Execute("scan.getColor")).Value<string>("bytesBase64")));
        Assert.Equal(depth, Convert.FromBase64String(TestData.Data(Harness.Execute("scan.getDepth")).Value<string>("bytesBase64")));

        WithoutScan(() =>
        {
            Assert.Equal(HttpStatusCode.NotFound, Harness.Get("api/v1/scan/color").status);
            Assert.Equal(HttpStatusCode.NotFound, Harness.Get("api/v1/scan/depth").status);
        });
    }

    [Fact]
    public void ScanUploadErrorsAreReported()
    {
        string png = Convert.ToBase64String(NewScan(new Color32(1, 1, 1, 255)));
        // The command path fails with a license error code, while the handler calls below reach
        // each input check. There, a missing or invalid scan fails first, then invalid depth, then
        // invalid embedding, then an image that will not decode.
        Assert.Equal("LICENSE_REQUIRED", Harness.Execute("scan.upload", new { scan = png }).errorCode);
        Assert.Equal("Missing scan bytes.", TestData.Handle("HandleScanUpload", new { depth = png }).error);
        Assert.Equal("Invalid scan base64.", TestData.Handle("HandleScanUpload", new { scan = "%%%" }).error);
        Assert.Equal("Invalid depth base64.", TestData.Handle("HandleScanUpload", new { scan = png, depth = "%%%" }).error);
        Assert.Equal("Invalid embedding base64.", TestData.Handle("HandleScanUpload", new { scan = png, embedding = "%%%" }).error);
        Assert.Equal("Scan image could not be decoded.", TestData.Handle("HandleScanUpload", new { scan = Convert.ToBase64String(Encoding.UTF8.GetBytes("not an image")) }).error);
    }

    [Fact]
    public void LoadDefaultPutsTheDefaultTexturesInTheScene()
    {
        Assert.True(Api.ScanLoadDefault().ok);
        var bytes = File.ReadAllBytes("Packages/com.garradex.effects/Editor/Resources/DefaultTextures/default_scan.jpg");
        Assert.Equal(Hash(bytes), ScanStore.Instance.GetScanInfo().scan.hash);
        var sceneData = ProjectApplier.GetOrCreateSceneManager().SceneData;
        // The default scan and depth load as 256×256 textures, and the edge trace image is built
        // from them.
        Assert.Equal((256, 256), (sceneData.scanTexture.width, sceneData.depthTexture.height));
        Assert.NotNull(sceneData.auxImages.EDGE_TRACE);
    }

    [Fact]
    public void AuxImagesFollowEdgesAndDepthSlope()
    {
        // Left half (100, 30, 220), right half white: one vertical edge between x = 7 and 8.
        var scan = TestData.Image(16, 8, (x, y) => x < 8 ? new Color32(100, 30, 220, 255) : new Color32(255, 255, 255, 255)).EncodeToPNG();
        var depth = TestData.Image(16, 8, (x, y) => new Color32((byte)(x * 16), (byte)(x * 16), (byte)(x * 16), 255)).EncodeToPNG();
        Assert.True(Api.ScanUpload(scan, depth, null).ok);
        var aux = ProjectApplier.GetOrCreateSceneManager().SceneData.auxImages;

        var cartoon = aux.RGB_CARTOONIZED.GetPixels32();
        // Index 3*16+2 is column 2 of row 3. Every row is the same, so the bottom-up row order
        // does not change the result. The purple half comes out as (85, 0, 255) and the white half
        // stays white.
        Assert.Equal(new byte[] { 85, 0, 255 }, new[] { cartoon[3 * 16 + 2].r, cartoon[3 * 16 + 2].g, cartoon[3 * 16 + 2].b });
        Assert.Equal(new byte[] { 255, 255, 255 }, new[] { cartoon[3 * 16 + 12].r, cartoon[3 * 16 + 12].g, cartoon[3 * 16 + 12].b });
        var edge = aux.EDGE_TRACE.GetPixels32();
        // The edge trace marks only columns 7 and 8, on each side of the colour change, with 182.
        Assert.Equal(new byte[] { 0, 0, 182, 182, 0, 0 }, new[] { 0, 6, 7, 8, 9, 15 }.Select(x => edge[4 * 16 + x].r).ToArray());
        var distance = aux.EDGE_DISTANCE.GetPixels32();
        // The value is the distance to the nearest edge column. x=0 is 7 from column 7, x=5 is 2,
        // x=9 is 1 from column 8, and x=15 is 7 from column 8.
        Assert.Equal(new byte[] { 7, 2, 0, 0, 1, 7 }, new[] { 0, 5, 7, 8, 9, 15 }.Select(x => distance[4 * 16 + x].r).ToArray());
        // Depth rises 16/255 a pixel over a 16 px image: the normal leans 45 degrees towards -x.
        var normal = aux.NORMALS.GetPixels32()[4 * 16 + 5];
        // Packing n=(-0.707, 0, 0.707) as (n+1)/2*255 gives about (37.3, 127.5, 217.6), which the
        // ranges allow for rounding.
        Assert.InRange(normal.r, 36, 38);
        Assert.InRange(normal.g, 127, 128);
        Assert.InRange(normal.b, 217, 218);
    }

    [Fact]
    public void AutoMasksBelongToTheCurrentScan()
    {
        Assert.True(Api.ScanUpload(NewScan(new Color32(9, 8, 7, 255)), null, null).ok);
        var mask = TestData.Png(8, 8, new Color32(255, 255, 255, 255));
        // Both the png and pngBase64 keys are accepted. The mask with no name is called after its
        // position, "Auto Mask 2".
        var uploaded = TestData.Data(TestData.Handle("HandleScanAutoMasksUpload", new { masks = new object[] { new { name = "Table", png = Convert.ToBase64String(mask) }, new { pngBase64 = Convert.ToBase64String(mask) } } }));
        Assert.Equal(2, uploaded["masks"].Count());

        var list = TestData.Data(Harness.Execute("scan.autoMasks.list"));
        Assert.Equal(ScanStore.Instance.GetScanInfo().scan.hash, list.Value<string>("scanHash"));
        Assert.Equal(new[] { "Table", "Auto Mask 2" }, list["masks"].Select(m => m.Value<string>("name")));
        // localUrl starts with '/', while Harness.Get takes a relative path.
        Assert.Equal(mask, Harness.Get(list["masks"][0]["rasterMask"].Value<string>("localUrl").TrimStart('/')).body);

        // Checked in order: an empty array, bad base64, and no current scan.
        Assert.Equal("Missing masks array.", TestData.Handle("HandleScanAutoMasksUpload", new { masks = new object[0] }).error);
        Assert.Equal("Invalid auto mask base64.", TestData.Handle("HandleScanAutoMasksUpload", new { masks = new[] { new { png = "%%%" } } }).error);
        WithoutScan(() => Assert.Equal("No scan uploaded.", TestData.Handle("HandleScanAutoMasksUpload", new { masks = new[] { new { png = Convert.ToBase64String(mask) } } }).error));

        Assert.True(Api.ScanUpload(NewScan(new Color32(9, 8, 7, 255)), null, null).ok);
        // Uploading a new scan leaves the auto mask list empty, because the masks belong to the
        // previous scan.
        Assert.Empty(TestData.Data(Harness.Execute("scan.autoMasks.list"))["masks"]);
    }

    [Fact]
    public void EmbeddingUploadForTheCurrentScan()
    {
        var scan = NewScan(new Color32(4, 5, 6, 255));
        Assert.True(Api.ScanUpload(scan, null, null).ok);
        var bytes = new byte[] { 1, 2, 3, 4 };
        // Embeddings are stored per model id and version, and status and get must pass the same
        // pair to find this one.
        var upload = TestData.Data(TestData.Handle("HandleEmbeddingUpload", new { scanHash = Hash(scan), modelId = "custom-model", modelVersion = "v9", bytes = Convert.ToBase64String(bytes) }));
        Assert.Equal("ready", upload["status"].Value<string>("state"));
        Assert.Equal("ready", TestData.Data(Harness.Execute("embedding.status", new { modelId = "custom-model", modelVersion = "v9" })).Value<string>("state"));
        Assert.Equal(bytes, Convert.FromBase64String(TestData.Data(Harness.Execute("embedding.get", new { modelId = "custom-model", modelVersion = "v9" })).Value<string>("bytesBase64")));

        // Checked in order: a hash other than the current scan's, empty bytes, an unknown model,
        // and no scan at all.
        Assert.Equal("Scan hash does not match current scan.", Api.EmbeddingUpload("other", null, null, bytes).error);
        Assert.Equal("Embedding bytes are empty.", Api.EmbeddingUpload(Hash(scan), null, null, new byte[0]).error);
        Assert.Equal("Embedding not found.", Harness.Execute("embedding.get", new { modelId = "unknown-model" }).error);
        WithoutScan(() => Assert.Equal("No scan uploaded.", Api.EmbeddingUpload(Hash(scan), null, null, bytes).error));

        Assert.True(Api.ScanUpload(NewScan(new Color32(4, 5, 6, 255)), null, null).ok);
        // After a new scan, the embedding for the old hash is no longer reported for that model.
        Assert.Equal("missing", TestData.Data(Harness.Execute("embedding.status", new { modelId = "custom-model", modelVersion = "v9" })).Value<string>("state"));
    }

    [Fact]
    public void ServerModeComputesEmbeddingsWithTheEncoder()
    {
        Directory.CreateDirectory(ModelFolder);
        // An encoder file in the model folder turns on server-side computing. It runs in the
        // background, so the state reads "computing" right after the upload.
        File.WriteAllBytes(Path.Combine(ModelFolder, "image_encoder.onnx"), TinyOnnx.AveragePoolEncoder());
        try
        {
            Assert.True(Api.ScanUpload(NewScan(new Color32(255, 0, 0, 255), 32), null, null).ok);
            Assert.Equal("computing", Api.DefaultEmbeddingStatus().state);
            Assert.Equal("ready", WaitForEmbeddingState("computing"));

            var packed = Convert.FromBase64String(TestData.Data(Harness.Execute("embedding.get")).Value<string>("bytesBase64"));
            // The packed result is a 4-byte header length, then a JSON header of that length, then
            // raw floats. The test reads the header length with BitConverter in the machine's byte
            // order.
            int headerLength = (int)BitConverter.ToUInt32(packed, 0);
            var tensor = JObject.Parse(Encoding.UTF8.GetString(packed, 4, headerLength))["tensors"][0];
            Assert.Equal("image_embeddings", tensor.Value<string>("name"));
            Assert.Equal(new[] { 1, 3, 16, 16 }, tensor["dims"].Select(d => (int)d));
            // 3 channels × 16×16 values × 4 bytes per float = 3072 bytes after the header.
            Assert.Equal(3 * 16 * 16 * 4, packed.Length - 4 - headerLength);
            // Red pixels normalised with SAM's mean/std, averaged over 64x64 blocks.
            Assert.Equal((1 - 0.485f) / 0.229f, BitConverter.ToSingle(packed, 4 + headerLength + 4 * 255), 2);
            Assert.Equal((0 - 0.456f) / 0.224f, BitConverter.ToSingle(packed, 4 + headerLength + 4 * 511), 2);
        }
        finally
        {
            Directory.Delete(ModelFolder, true);
        }

        Assert.True(Api.ScanUpload(NewScan(new Color32(255, 0, 0, 255)), null, null).ok);
        // With the folder deleted, the next computation ends in "failed", and the error names the
        // missing folder.
        Assert.Equal("failed", WaitForEmbeddingState("computing"));
        Assert.Contains("SAM model folder 'onnx-community__sam2.1-hiera-small-ONNX' was not found", Api.DefaultEmbeddingStatus().error);

        var policyField = typeof(EmbeddingPolicyConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
        string config = Path.Combine(Harness.DataDir, "client_embedding_config.json");
        File.WriteAllText(config, "{\"computeMode\":\"client\"}");
        Environment.SetEnvironmentVariable("GARRADEX_EMBEDDING_CONFIG", config);
        // Clearing the cached instance makes the policy read the file named in the environment
        // variable again. The finally block clears it a second time so later tests get the default
        // policy.
        policyField.SetValue(null, null);
        try
        {
            Assert.True(Api.ScanUpload(NewScan(new Color32(255, 0, 0, 255)), null, null).ok);
            // Waits briefly so that any background work would show. In client mode the server
            // computes nothing, and the state stays "missing".
            Thread.Sleep(200);
            Assert.Equal("missing", Api.DefaultEmbeddingStatus().state);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GARRADEX_EMBEDDING_CONFIG", null);
            policyField.SetValue(null, null);
        }
    }
}

/// <summary>Hand-encoded ONNX protobuf for a stand-in SAM encoder.</summary>
internal static partial class TinyOnnx
{
    /// <summary>pixel_values 1x3x1024x1024 → AveragePool 64x64/64 → image_embeddings 1x3x16x16.</summary>
    public static byte[] AveragePoolEncoder()
    {
        // A single node reads pixel_values and writes image_embeddings, pooling with a 64×64
        // kernel and a stride of 64. 1024/64 = 16 gives the 16×16 output.
        byte[] node = Cat(Str(1, "pixel_values"), Str(2, "image_embeddings"), Str(3, "pool"), Str(4, "AveragePool"),
            Msg(5, Ints("kernel_shape", 64, 64)), Msg(5, Ints("strides", 64, 64)));
        // The graph holds the node, its name, and the declared input and output shapes.
        byte[] graph = Cat(Msg(1, node), Str(2, "tiny_sam_encoder"),
            Msg(11, ValueInfo("pixel_values", 1, 3, 1024, 1024)), Msg(12, ValueInfo("image_embeddings", 1, 3, 16, 16)));
        // The model message wraps the graph along with two small varint header fields.
        return Cat(Varint(1, 8), Msg(7, graph), Msg(8, Varint(2, 13)));
    }

    /// <summary>
    /// An attribute message holding the name, a type varint and one varint entry per value.
    /// </summary>
    private static byte[] Ints(string name, params long[] values)
        => Cat(Str(1, name), Varint(20, 7), Cat(values.Select(v => Varint(8, v)).ToArray()));
}
