// Managed replacement for OpenCVForUnity's Core (paid asset, not available): only the calls the project makes.
using System;
using System.Collections.Generic;

namespace OpenCVForUnity.CoreModule
{
    public static class Core
    {
        public static void bitwise_not(Mat src, Mat dst)
        {
            if (src.Depth != CvType.CV_8U) throw new NotSupportedException("bitwise_not: only 8-bit Mats.");
            var res = new Mat(src.rows(), src.cols(), src.Type);
            for (int i = 0; i < res.Bytes.Length; i++) res.Bytes[i] = (byte)~src.Bytes[i];
            dst.Become(res);
        }

        // Coordinates (x = column, y = row) of every nonzero pixel of a one-channel Mat, row by row.
        public static void findNonZero(Mat src, MatOfPoint idx)
        {
            if (src.Channels != 1) throw new ArgumentException("findNonZero: one-channel Mat expected.");
            var points = new List<Point>();
            int w = src.cols();
            for (int i = 0; i < src.Length; i++)
                if (src.At(i) != 0) points.Add(new Point(i % w, i / w));
            idx.SetPoints(points.ToArray());
        }

        // Interleaves the channels of same-sized Mats of one depth into dst.
        public static void merge(List<Mat> mv, Mat dst)
        {
            if (mv == null || mv.Count == 0) throw new ArgumentException("merge: no Mats.");
            int rows = mv[0].rows(), cols = mv[0].cols(), depth = mv[0].Depth, cn = 0;
            foreach (var m in mv)
            {
                if (m.rows() != rows || m.cols() != cols || m.Depth != depth) throw new ArgumentException("merge: Mats differ in size or depth.");
                cn += m.Channels;
            }
            var res = new Mat(rows, cols, CvType.Make(depth, cn));
            int n = rows * cols, c0 = 0;
            foreach (var m in mv)
            {
                int mc = m.Channels;
                for (int p = 0; p < n; p++)
                    for (int c = 0; c < mc; c++)
                        res.Set(p * cn + c0 + c, m.At(p * mc + c));
                c0 += mc;
            }
            dst.Become(res);
        }
    }
}
