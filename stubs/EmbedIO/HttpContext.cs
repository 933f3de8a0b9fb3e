// A small replacement for EmbedIO on System.Net.HttpListener: HTTP context, request and response.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO;

public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

public interface IHttpContext
{
    string Id { get; }
    IHttpRequest Request { get; }
    IHttpResponse Response { get; }
    string RequestedPath { get; }            // decoded path below the module's base route
    CancellationToken CancellationToken { get; } // cancelled when the server stops
}

public interface IHttpRequest
{
    string HttpMethod { get; }
    Uri Url { get; }
    NameValueCollection QueryString { get; }
    NameValueCollection Headers { get; }
    bool HasEntityBody { get; }
    Stream InputStream { get; }
    string ContentType { get; }
    long ContentLength64 { get; }
    IPEndPoint RemoteEndPoint { get; }
}

public interface IHttpResponse
{
    int StatusCode { get; set; }
    string ContentType { get; set; }
    WebHeaderCollection Headers { get; }
    Stream OutputStream { get; }
    long ContentLength64 { get; set; }
    Encoding ContentEncoding { get; set; }
    bool SendChunked { get; set; }
    bool Started { get; }                    // true once a byte was written: status and headers are fixed
}

public static class HttpContextExtensions
{
    public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
    {
        if (context?.Request == null || !context.Request.HasEntityBody) return string.Empty;
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8, true, 8192, leaveOpen: true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // {"ok":false,"message":...} with the status, unless the response already started.
    internal static async Task SendErrorAsync(this IHttpContext context, int statusCode, string message)
    {
        var res = context.Response;
        if (res.Started) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, message }, JsonOptions));
            res.StatusCode = statusCode;
            res.ContentType = "application/json; charset=utf-8";
            res.Headers["Access-Control-Allow-Origin"] = "*";
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }
        catch (Exception) { }
    }
}

internal sealed class ListenerHttpContext : IHttpContext, IHttpRequest, IHttpResponse
{
    private readonly HttpListenerRequest _req;
    private readonly HttpListenerResponse _res;
    private readonly TrackingStream _output;
    private int _closed;

    public ListenerHttpContext(HttpListenerContext context, string rawRelativePath, CancellationToken token)
    {
        ListenerContext = context;
        _req = context.Request;
        _res = context.Response;
        _output = new TrackingStream(_res.OutputStream);
        RawRequestedPath = rawRelativePath;
        RequestedPath = Uri.UnescapeDataString(rawRelativePath);
        CancellationToken = token;
    }

    public HttpListenerContext ListenerContext { get; }
    public bool Upgraded { get; set; }       // set once a WebSocket took the connection
    public string RawRequestedPath { get; }  // still escaped, so an escaped '/' stays in its segment

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public IHttpRequest Request => this;
    public IHttpResponse Response => this;
    public string RequestedPath { get; }
    public CancellationToken CancellationToken { get; }

    public string HttpMethod => _req.HttpMethod;
    public Uri Url => _req.Url;
    public NameValueCollection QueryString => _req.QueryString;
    NameValueCollection IHttpRequest.Headers => _req.Headers;
    public bool HasEntityBody => _req.HasEntityBody;
    public Stream InputStream => _req.InputStream;
    string IHttpRequest.ContentType => _req.ContentType;
    long IHttpRequest.ContentLength64 => _req.ContentLength64;
    public IPEndPoint RemoteEndPoint => _req.RemoteEndPoint;

    public int StatusCode { get => _res.StatusCode; set => _res.StatusCode = value; }
    string IHttpResponse.ContentType { get => _res.ContentType; set => _res.ContentType = value; }
    WebHeaderCollection IHttpResponse.Headers => _res.Headers;
    public Stream OutputStream => _output;
    long IHttpResponse.ContentLength64 { get => _res.ContentLength64; set => _res.ContentLength64 = value; }
    public Encoding ContentEncoding { get => _res.ContentEncoding; set => _res.ContentEncoding = value; }
    public bool SendChunked { get => _res.SendChunked; set => _res.SendChunked = value; }
    public bool Started => _output.Started;

    public void Close()
    {
        if (Upgraded || Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _res.Close(); }
        catch (Exception) { try { _res.Abort(); } catch (Exception) { } }
    }

    // Write-only wrapper that notes the first write.
    private sealed class TrackingStream : Stream
    {
        private readonly Stream _inner;
        public TrackingStream(Stream inner) => _inner = inner;
        public bool Started { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { if (Started) _inner.Flush(); }
        public override Task FlushAsync(CancellationToken ct) => Started ? _inner.FlushAsync(ct) : Task.CompletedTask;
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) { if (buffer.IsEmpty) return; Started = true; _inner.Write(buffer); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            if (buffer.IsEmpty) return default;
            Started = true;
            return _inner.WriteAsync(buffer, ct);
        }
    }
}
