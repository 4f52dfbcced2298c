/*
 * Reduces a window of count points starting at offset to threshold points using
 * Largest-Triangle-Three-Buckets. It always keeps the window's first and last points and picks one
 * point per bucket between them. Indices inside the method are relative to offset. A window no
 * larger than threshold is copied unchanged by Slice.
 */
namespace DC100WinUI3.Models;

public static class PointDecimator
{
    public static CurrentPoint[] Decimate(
        IReadOnlyList<CurrentPoint> source,
        int offset,
        int count,
        int threshold)
    {
        // Needs room for both endpoints plus at least one bucket.
        ArgumentOutOfRangeException.ThrowIfLessThan(threshold, 3);
        if (count <= threshold)
            return Slice(source, offset, count);

        // LTTB: 按点数等分为桶，每桶保留与前一选中点和下一桶均值所成三角形面积最大的一点。
        var sampled = new CurrentPoint[threshold];
        // Inner points 1..count-2 are spread over threshold-2 buckets. For example, count 10 and
        // threshold 5 give a bucketSize of 8/3, about 2.67.
        double bucketSize = (double)(count - 2) / (threshold - 2);
        sampled[0] = source[offset];
        int previousIndex = 0;
        for (int bucket = 0; bucket < threshold - 2; bucket++)
        {
            // This is the next bucket's range, whose average becomes the triangle's third vertex.
            // For bucket 0 above it covers indices 3 to 5. The clamps make the last bucket's
            // neighbour range end at the final point.
            int rangeStart = (int)Math.Floor((bucket + 1) * bucketSize) + 1;
            int rangeEnd = (int)Math.Floor((bucket + 2) * bucketSize) + 1;
            if (rangeStart > count - 1) rangeStart = count - 1;
            if (rangeEnd > count) rangeEnd = count;

            double avgTime = 0;
            double avgValue = 0;
            // Max(1, ...) avoids dividing by zero when the clamped range is empty.
            int avgCount = Math.Max(1, rangeEnd - rangeStart);
            for (int i = rangeStart; i < rangeEnd; i++)
            {
                var point = source[offset + i];
                avgTime += point.Time;
                avgValue += point.Value;
            }

            avgTime /= avgCount;
            avgValue /= avgCount;

            // The current bucket's candidates; for bucket 0 above they are indices 1 and 2. The
            // final clamp keeps at least one candidate when floor rounding makes the range empty.
            int currentStart = (int)Math.Floor(bucket * bucketSize) + 1;
            int currentEnd = (int)Math.Floor((bucket + 1) * bucketSize) + 1;
            if (currentStart < 0) currentStart = 0;
            if (currentEnd > count - 1) currentEnd = count - 1;
            if (currentEnd <= currentStart) currentEnd = Math.Min(currentStart + 1, count - 1);

            var previous = source[offset + previousIndex];
            double maxArea = double.MinValue;
            int selectedIndex = currentStart;
            for (int i = currentStart; i < currentEnd; i++)
            {
                var point = source[offset + i];
                // Gives twice the triangle area formed by the previously chosen point, the
                // candidate and the next-bucket average. The constant factor does not change which
                // candidate wins.
                double area = Math.Abs(
                    (previous.Time - avgTime) * (point.Value - previous.Value) -
                    (previous.Time - point.Time) * (avgValue - previous.Value));
                if (area > maxArea)
                {
                    maxArea = area;
                    selectedIndex = i;
                }
            }

            // The winner becomes the fixed vertex for the next bucket.
            previousIndex = selectedIndex;
            sampled[bucket + 1] = source[offset + selectedIndex];
        }

        sampled[threshold - 1] = source[offset + count - 1];
        return sampled;
    }

    private static CurrentPoint[] Slice(IReadOnlyList<CurrentPoint> source, int offset, int count)
    {
        var result = new CurrentPoint[count];
        for (int i = 0; i < count; i++)
            result[i] = source[offset + i];
        return result;
    }
}
