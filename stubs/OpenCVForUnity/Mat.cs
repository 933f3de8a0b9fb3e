// Managed replacement for OpenCVForUnity (paid asset, not available): only the calls the project makes.
// Mat, its MatOfByte/MatOfPoint forms and the small value types. Pixels are kept row-major, top row
// first, channels interleaved: byte[] for 8-bit Mats, float[] for 32-bit float Mats.
using System;

namespace OpenCVForUnity.CoreModule
{
    /// <summary>
    /// Imitates OpenCV's matrix and small value types with managed arrays; only 8-bit and 32-bit
    /// float depths get a pixel buffer, and the other types carry only a header.
    /// </summary>
    public static class CvType
    {
        internal const int CV_8U = 0, CV_32S = 4, CV_32F = 5;
        public const int CV_8UC1 = 0, CV_32FC1 = 5;
        internal const int CV_8UC3 = 16, CV_8UC4 = 24, CV_32SC2 = 12;
        internal static int Make(int depth, int channels) => depth | ((channels - 1) << 3);
    }

    public class Point
    {
        public double x, y;
        public Point() { }
        public Point(double x, double y) { this.x = x; this.y = y; }
    }

    public class Size
    {
        public double width, height;
        public Size() { }
        public Size(double width, double height) { this.width = width; this.height = height; }
    }

    public class Rect
    {
        public int x, y, width, height;
        public Rect() { }
        public Rect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Mat : IDisposable
    {
        int _rows, _cols, _type;
        internal byte[] Bytes;
        internal float[] Floats;

        public Mat() { }

        public Mat(int rows, int cols, int type) { Create(rows, cols, type); }

        // A copy of the region rather than a view: the callers only read it.
        public Mat(Mat m, Rect roi)
        {
            if (roi.x < 0 || roi.y < 0 || roi.width < 0 || roi.height < 0 || roi.x + roi.width > m._cols || roi.y + roi.height > m._rows)
                throw new ArgumentOutOfRangeException(nameof(roi));
            Create(roi.height, roi.width, m._type);
            int cn = Channels, len = roi.width * cn;
            for (int y = 0; y < roi.height; y++)
            {
                int s = ((roi.y + y) * m._cols + roi.x) * cn;
                if (Bytes != null) Array.Copy(m.Bytes, s, Bytes, y * len, len);
                else Array.Copy(m.Floats, s, Floats, y * len, len);
            }
        }

        public int rows() => _rows;
        public int cols() => _cols;
        public bool empty() => _rows == 0 || _cols == 0;

        public int put(int row, int col, byte[] data) => Transfer(Bytes, Offset(row, col), data, true);
        public int put(int row, int col, float[] data) => Transfer(Floats, Offset(row, col), data, true);
        public int get(int row, int col, byte[] data) => Transfer(Bytes, Offset(row, col), data, false);
        public int get(int row, int col, float[] data) => Transfer(Floats, Offset(row, col), data, false);

        public void Dispose()
        {
            Bytes = null;
            Floats = null;
            _rows = _cols = 0;
        }

        internal int Type => _type;
        internal int Depth => _type & 7;
        internal int Channels => (_type >> 3) + 1;
        internal int Length => _rows * _cols * Channels;

        // Allocates unless the Mat already has this shape and type, as OpenCV's create does.
        internal void Create(int rows, int cols, int type)
        {
            if (rows == _rows && cols == _cols && type == _type && (Bytes != null || Floats != null)) return;
            // Any depth other than 8-bit or 32-bit float throws here, while OpenCV allocates every
            // depth it defines, CV_32S included.
            if (rows < 0 || cols < 0) throw new ArgumentOutOfRangeException(nameof(rows));
            _rows = rows; _cols = cols; _type = type;
            Bytes = null; Floats = null;
            if (Depth == CvType.CV_8U) Bytes = new byte[Length];
            else if (Depth == CvType.CV_32F) Floats = new float[Length];
            else throw new NotSupportedException("Mat depth " + Depth + " is not supported.");
        }

        // Takes over another Mat's header and data (used when an operation writes into its source).
        internal void Become(Mat other)
        {
            _rows = other._rows; _cols = other._cols; _type = other._type;
            Bytes = other.Bytes; Floats = other.Floats;
        }

        internal void SetHeader(int rows, int cols, int type)
        {
            _rows = rows; _cols = cols; _type = type;
            Bytes = null; Floats = null;
        }

        internal double At(int i) => Bytes != null ? Bytes[i] : Floats[i];

        internal void Set(int i, double v)
        {
            if (Bytes != null) Bytes[i] = (byte)Math.Clamp((int)Math.Round(v, MidpointRounding.AwayFromZero), 0, 255);
            else Floats[i] = (float)v;
        }

        int Offset(int row, int col)
        {
            if (row < 0 || col < 0 || row >= _rows || col >= _cols) throw new ArgumentOutOfRangeException(nameof(row));
            return (row * _cols + col) * Channels;
        }

        static int Transfer<T>(T[] buffer, int offset, T[] data, bool toMat)
        {
            if (buffer == null) throw new NotSupportedException("The array type does not match the Mat's depth.");
            int n = Math.Min(data.Length, buffer.Length - offset);
            if (toMat) Array.Copy(data, 0, buffer, offset, n);
            else Array.Copy(buffer, offset, data, 0, n);
            return n;
        }
    }

    // A column of bytes (n x 1, CV_8UC1).
    public class MatOfByte : Mat
    {
        public MatOfByte(params byte[] a)
        {
            if (a != null && a.Length > 0) SetBytes((byte[])a.Clone());
        }

        internal void SetBytes(byte[] a)
        {
            SetHeader(a.Length, 1, CvType.CV_8UC1);
            Bytes = a;
        }

        public byte[] toArray() => Bytes == null ? Array.Empty<byte>() : (byte[])Bytes.Clone();
    }

    // A column of integer points (n x 1, CV_32SC2), kept as Point objects.
    public class MatOfPoint : Mat
    {
        Point[] _points = Array.Empty<Point>();

        public MatOfPoint() { }

        internal void SetPoints(Point[] points)
        {
            // Only the header is set, so Bytes and Floats stay null and get or put on this Mat
            // throw, whereas in OpenCV the points are the Mat's own pixel data.
            SetHeader(points.Length, 1, CvType.CV_32SC2);
            _points = points;
        }

        public Point[] toArray() => empty() ? Array.Empty<Point>() : (Point[])_points.Clone();
    }
}
