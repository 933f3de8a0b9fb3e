using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EmbedIO;

/// <summary>
/// Reads a multipart/form-data request body into its parts, in the order they were sent.
/// </summary>
public static class MultipartFormHelper
{
    public sealed class MultipartFile
    {
        public string fieldName;
        public string fileName;
        public string contentType;
        public byte[] data;
    }

    public static bool TryParse(IHttpContext context, out List<MultipartFile> files, out string error)
    {
        files = new List<MultipartFile>();
        error = null;

        string contentType = context?.Request?.ContentType;
        if (string.IsNullOrWhiteSpace(contentType) || !contentType.TrimStart().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            error = "Request is not multipart/form-data.";
            return false;
        }

        string boundary = null;
        foreach (string param in contentType.Split(';'))
        {
            string p = param.Trim();
            if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
            {
                boundary = p.Substring("boundary=".Length).Trim('"');
            }
        }

        if (string.IsNullOrEmpty(boundary))
        {
            error = "Missing multipart boundary.";
            return false;
        }

        byte[] body;
        using (var ms = new MemoryStream())
        {
            context.Request.InputStream?.CopyTo(ms);
            body = ms.ToArray();
        }

        if (body.Length == 0)
        {
            error = "Request body is empty.";
            return false;
        }

        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        int pos = IndexOf(body, delimiter, 0);
        while (pos >= 0)
        {
            int start = pos + delimiter.Length;
            // "--" right after a delimiter closes the body.
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
            {
                break;
            }

            int next = IndexOf(body, delimiter, start);
            if (next < 0)
            {
                break;
            }

            int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (headerEnd < 0 || headerEnd > next)
            {
                error = "Malformed multipart part.";
                return false;
            }

            var file = new MultipartFile();
            string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
            foreach (string line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    file.contentType = value;
                }
                else if (name.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    file.fieldName = GetDispositionValue(value, "name");
                    file.fileName = GetDispositionValue(value, "filename");
                }
            }

            // The part's data ends before the CRLF that precedes the next delimiter.
            int dataStart = headerEnd + 4;
            int dataEnd = next >= 2 && body[next - 2] == '\r' && body[next - 1] == '\n' ? next - 2 : next;
            file.data = new byte[Math.Max(0, dataEnd - dataStart)];
            Buffer.BlockCopy(body, dataStart, file.data, 0, file.data.Length);
            files.Add(file);
            pos = next;
        }

        if (files.Count == 0)
        {
            error = "No multipart parts found.";
            return false;
        }

        return true;
    }

    private static string GetDispositionValue(string disposition, string key)
    {
        foreach (string param in disposition.Split(';'))
        {
            string p = param.Trim();
            if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return p.Substring(key.Length + 1).Trim('"');
            }
        }

        return null;
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i <= data.Length - pattern.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j]) j++;
            if (j == pattern.Length) return i;
        }

        return -1;
    }
}
