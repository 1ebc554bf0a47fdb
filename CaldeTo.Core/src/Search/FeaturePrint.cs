using System;
using System.Buffers.Binary;

namespace CaldeTo.Core.Search;

/// <summary>
/// The fingerprint's format at rest.
/// Four tag bytes + raw little-endian floats; a mismatched tag or length
/// decodes as null.
/// </summary>
public static class FeaturePrint
{
    /// <summary>
    /// Changing this tag makes every stored fingerprint decode as null.
    /// </summary>
    static ReadOnlySpan<byte> Tag => "CLP1"u8;

    public static byte[] Encode(float[] vector)
    {
        // Example: a 512-float vector gives 4 + 2048 = 2052 bytes.
        var blob = new byte[4 + vector.Length * 4];
        Tag.CopyTo(blob);
        for (var i = 0; i < vector.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(blob.AsSpan(4 + i * 4), vector[i]);
        return blob;
    }

    public static float[]? Decode(byte[]? blob)
    {
        // Only 512-dimensional prints decode; any other length yields null even with a valid tag.
        if (blob == null || blob.Length != 4 + ClipImageEncoder.Dimensions * 4) return null;
        if (!blob.AsSpan(0, 4).SequenceEqual(Tag)) return null;
        var v = new float[ClipImageEncoder.Dimensions];
        for (var i = 0; i < v.Length; i++)
            v[i] = BinaryPrimitives.ReadSingleLittleEndian(blob.AsSpan(4 + i * 4));
        return v;
    }

    /// <summary>
    /// A pairwise distance (L2 between unit vectors, 0–2) rescaled through the
    /// labels' calibrated mapping.
    /// </summary>
    public static float Distance(float[] a, float[] b)
    {
        // Accumulated in double to limit rounding over 512 terms; both arrays must be the same
        // length, with b at least as long as a.
        double sq = 0;
        for (var i = 0; i < a.Length; i++)
        {
            double d = a[i] - b[i];
            sq += d * d;
        }
        return ClipModel.Shared.Labels.MapDistance((float)Math.Sqrt(sq));
    }
}
