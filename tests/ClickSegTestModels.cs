/*
 * Builds two small ONNX models byte by byte in protobuf wire format and writes them under
 * Assets/StreamingAssets/models/clickseg; Remove deletes them again. Write puts together each
 * graph from ChannelLogits, which yields Slice, Mul and Sub nodes plus their constant
 * initializers, and Model wraps those parts, the input and output descriptions and two top-level
 * varint fields into a model message. TinyOnnx supplies the wire primitives that every message is
 * built from: base-128 varints, tag-prefixed varint and length-delimited fields, UTF-8 strings and
 * byte concatenation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static TinyOnnx;

/// <summary>
/// Tiny ClickSEG stand-in models, hand-encoded as ONNX protobuf: the coarse model gives the logit
/// 20·channel - 10 of its image input (and the image as its feature), the refine model the same
/// from its crop image.
/// </summary>
public static class ClickSegTestModels
{
    public static readonly string Folder = Path.Combine("Assets", "StreamingAssets", "models", "clickseg");
    public static readonly string CoarsePath = Path.Combine(Folder, "segformer-b0s2-comb-unity-coarse-op18.onnx");
    public static readonly string RefinePath = Path.Combine(Folder, "segformer-b0s2-comb-unity-refine-op18.onnx");

    public static void Write(int coarseChannel, int refineChannel)
    {
        Directory.CreateDirectory(Folder);
        // The coarse model also copies its image input unchanged to a feature output through an
        // Identity node.
        File.WriteAllBytes(CoarsePath, Model(
            ChannelLogits("image", coarseChannel, "instances").Concat(new[] { Node("Identity", new[] { "image" }, "feature") }),
            new[] { ValueInfo("image", 1, 4, 256, 256), ValueInfo("points", 1, 48, 3) },
            new[] { ValueInfo("instances", 1, 1, 256, 256), ValueInfo("feature", 1, 4, 256, 256) }));
        File.WriteAllBytes(RefinePath, Model(
            ChannelLogits("image", refineChannel, "instances_refined"),
            new[] { ValueInfo("image", 1, 3, 256, 256), ValueInfo("points", 1, 48, 3), ValueInfo("feature", 1, 4, 256, 256),
                ValueInfo("mask", 1, 1, 256, 256), ValueInfo("roi", 1, 5) },
            new[] { ValueInfo("instances_refined", 1, 1, 256, 256) }));
    }

    public static void Remove()
    {
        // File.Delete does not throw for a missing file, and the folder is removed only when
        // nothing else is left in it.
        if (!Directory.Exists(Folder)) return;
        File.Delete(CoarsePath);
        File.Delete(RefinePath);
        if (!Directory.EnumerateFileSystemEntries(Folder).Any()) Directory.Delete(Folder);
    }

    // Slice(channel) * 20 - 10; the constants are inlined as initializers named after the output.
    private static IEnumerable<byte[]> ChannelLogits(string input, int channel, string output)
    {
        // The Slice keeps channel index channel up to channel + 1 on axis 1, a single channel,
        // which is then scaled by 20 and shifted by -10; an input value of 1 gives 10, 0 gives -10
        // and 0.5 gives 0.
        yield return Node("Slice", new[] { input, output + "_s", output + "_e", output + "_a" }, output + "_c");
        yield return Node("Mul", new[] { output + "_c", output + "_k" }, output + "_m");
        yield return Node("Sub", new[] { output + "_m", output + "_b" }, output);
        // Each constant is an initializer named after the output plus a suffix, so two calls with
        // different outputs never share names.
        yield return Msg(5, Int64Tensor(output + "_s", channel));
        yield return Msg(5, Int64Tensor(output + "_e", channel + 1));
        yield return Msg(5, Int64Tensor(output + "_a", 1));
        yield return Msg(5, FloatTensor(output + "_k", 20f));
        yield return Msg(5, FloatTensor(output + "_b", 10f));
    }

    // Graph parts come in as ready fields (nodes as field 1, initializers as field 5).
    private static byte[] Model(IEnumerable<byte[]> parts, byte[][] inputs, byte[][] outputs)
    {
        // Inputs are wrapped as field 11 and outputs as field 12, after the ready node and
        // initializer fields and the graph name as field 2.
        byte[] graph = Cat(parts.Concat(new[] { Str(2, "g") })
            .Concat(inputs.Select(i => Msg(11, i))).Concat(outputs.Select(o => Msg(12, o))).ToArray());
        return Cat(Varint(1, 8), Msg(7, graph), Msg(8, Varint(2, 18)));
    }

    private static byte[] Node(string op, string[] inputs, string output)
    {
        // Each input name is written as field 1, the output as field 2 and the op type as field 4,
        // all inside a field 1 message.
        return Msg(1, Cat(inputs.Select(i => Str(1, i)).Concat(new[] { Str(2, output), Str(4, op) }).ToArray()));
    }

    private static byte[] Int64Tensor(string name, long value)
    {
        // The value's raw bytes go in as field 9; FloatTensor writes the same layout without the
        // field 1 entry.
        return Cat(Varint(1, 1), Varint(2, 7), Str(8, name), Msg(9, BitConverter.GetBytes(value)));
    }

    private static byte[] FloatTensor(string name, float value)
    {
        return Cat(Varint(2, 1), Str(8, name), Msg(9, BitConverter.GetBytes(value)));
    }
}

/// <summary>Hand-encoding of the few ONNX protobuf messages the tiny test models need.</summary>
internal static partial class TinyOnnx
{
    internal static byte[] ValueInfo(string name, params long[] dims)
    {
        // Every dimension becomes its own nested message holding the size as a varint.
        byte[] shape = Cat(dims.Select(d => Msg(1, Varint(1, d))).ToArray());
        return Cat(Str(1, name), Msg(2, Msg(1, Cat(Varint(1, 1), Msg(2, shape)))));
    }

    internal static byte[] Str(int field, string value) => Msg(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The tag combines the field number with wire type 2 (length-delimited), then the payload
    /// length follows as a varint.
    /// </summary>
    internal static byte[] Msg(int field, byte[] payload) => Cat(Raw((ulong)(field << 3 | 2)), Raw((ulong)payload.Length), payload);

    /// <summary>
    /// The tag uses wire type 0, so the value follows directly as a varint.
    /// </summary>
    internal static byte[] Varint(int field, long value) => Cat(Raw((ulong)(field << 3)), Raw((ulong)value));

    /// <summary>
    /// Bytes are emitted low seven bits first with the high bit set while more follow; 300 becomes
    /// 0xAC then 0x02, and 0 still yields one byte because the loop runs at least once.
    /// </summary>
    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
        return bytes.ToArray();
    }

    internal static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
