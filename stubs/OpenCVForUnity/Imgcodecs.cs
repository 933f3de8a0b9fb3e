// Managed replacement for OpenCVForUnity's Imgcodecs (paid asset, not available): only the calls the
// project makes. Decoding is handed to StbImageSharp, PNG encoding to StbImageWriteSharp.
using System;
using System.IO;
using OpenCVForUnity.CoreModule;
using StbImageSharp;
using StbImageWriteSharp;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace OpenCVForUnity.ImgcodecsModule
{
    public static class Imgcodecs
    {
        public const int IMREAD_GRAYSCALE = 0;
        public const int IMREAD_COLOR = 1;

        // IMREAD_GRAYSCALE gives CV_8UC1; anything else CV_8UC3 in BGR order. Bytes that don't decode
        // give an empty Mat.
        public static Mat imdecode(Mat buf, int flags)
        {
            var bytes = buf?.Bytes;
            if (bytes == null || bytes.Length == 0) return new Mat();
            bool gray = flags == IMREAD_GRAYSCALE;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(bytes, gray ? ReadComponents.Grey : ReadComponents.RedGreenBlue);
            }
            catch (Exception)
            {
                return new Mat();
            }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return new Mat();
            var mat = new Mat(image.Height, image.Width, gray ? CvType.CV_8UC1 : CvType.CV_8UC3);
            Array.Copy(image.Data, mat.Bytes, mat.Bytes.Length);
            if (!gray) SwapRedBlue(mat.Bytes, 3);
            return mat;
        }

        // Only ".png", for 8-bit Mats of 1, 3 (BGR) or 4 (BGRA) channels.
        public static bool imencode(string ext, Mat img, MatOfByte buf)
        {
            if (!string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase) || img == null || img.empty() || img.Depth != CvType.CV_8U)
                return false;
            int cn = img.Channels;
            WriteComponents components;
            if (cn == 1) components = WriteComponents.Grey;
            else if (cn == 3) components = WriteComponents.RedGreenBlue;
            else if (cn == 4) components = WriteComponents.RedGreenBlueAlpha;
            else return false;
            var data = (byte[])img.Bytes.Clone();
            if (cn >= 3) SwapRedBlue(data, cn);
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, img.cols(), img.rows(), components, stream);
            buf.SetBytes(stream.ToArray());
            return true;
        }

        static void SwapRedBlue(byte[] data, int cn)
        {
            for (int i = 0; i + 2 < data.Length; i += cn)
                (data[i], data[i + 2]) = (data[i + 2], data[i]);
        }
    }
}
