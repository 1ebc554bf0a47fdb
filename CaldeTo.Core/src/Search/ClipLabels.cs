namespace CaldeTo.Core.Search;

/// <summary>The class scoring half of the automatic tagging: each class is a prototype vector
/// and a photo is judged by its cosine to each prototype, centered on the class's median and
/// standardized by its spread.</summary>
public sealed class ClipLabels
{
    public sealed class Entry
    {
        public required string Identifier { get; init; }
        public bool Emitted { get; init; } = true;
        public float Median { get; init; }
        public float Spread { get; init; }
        /// <summary>Ancestors by entry index: a match on a leaf counts on its branch too.</summary>
        public ushort[] Parents { get; init; } = [];
        public required float[] Vector { get; init; }
    }

    /// <summary>
    /// File signature read first by Deserialize; together with FormatVersion it rejects foreign or
    /// older blobs.
    /// </summary>
    private const uint Magic = 0x424C434E;   /* "NCLB" */
    private const string ResourceName = "CaldeTo.Core.Search.clip-labels.bin";

    /// <summary>The label head shipped with the app; if it can't be read, one with no labels, no
    /// aesthetics and distances left as they are.</summary>
    public static ClipLabels Shared => _shared ??= Load();
    private static ClipLabels? _shared;

    private static ClipLabels Load()
    {
        try
        {
            using var stream = typeof(ClipLabels).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new System.IO.FileNotFoundException(ResourceName);
            using var buffer = new System.IO.MemoryStream();
            stream.CopyTo(buffer);
            return Deserialize(buffer.ToArray());
        }
        catch (System.IO.IOException e) { SearchLog.Info("❌ [Index] Etiquetas: " + e.Message); }
        catch (System.IO.InvalidDataException e) { SearchLog.Info("❌ [Index] Etiquetas: " + e.Message); }
        return new ClipLabels();
    }
    private const ushort FormatVersion = 2;
    public int Dimensions { get; init; }
    public float Slope { get; init; }
    public float Center { get; init; }
    /// <summary>Temperature of the class head: with c_i the median-centered cosine and z_i = c_i / spread_i,
    /// scores[i] = sigmoid(slope · (z_i − center)) · exp(temperature · exponent · (c_i − max c)).</summary>
    public float Temperature { get; init; }
    public float Exponent { get; init; }
    public System.Collections.Generic.List<Entry> Labels { get; init; } = [];
    /// <summary>Aesthetics head: good and bad prompt-bank vectors.</summary>
    public float[] AestheticGood { get; init; } = [];
    public float[] AestheticBad { get; init; } = [];
    public float AestheticMedian { get; init; }
    public float AestheticScale { get; init; } = 1f;

    /// <summary>Cosine-to-probability curve, monotone, ascending cosine.</summary>
    public System.Collections.Generic.List<(float Cosine, float Probability)> DistanceCurve { get; init; } = [];

    public int IndexOf(string identifier)
    {
        // Built once on first lookup and never rebuilt, so later changes to Labels are not seen.
        // Duplicate identifiers map to their first index.
        _index ??= Labels.Select((l, i) => (l.Identifier, i)).GroupBy(x => x.Identifier)
            .ToDictionary(g => g.Key, g => g.First().i);
        return _index.TryGetValue(identifier, out var i) ? i : -1;
    }
    private System.Collections.Generic.Dictionary<string, int>? _index;

    /// <summary>(identifier, probability) for every above-threshold class, best first.</summary>
    public System.Collections.Generic.List<(string Identifier, float Probability)> Classify(float[] image, float minimum)
    {
        var probabilities = Scores(image);
        var result = new System.Collections.Generic.List<(string, float)>();
        for (int index = 0; index < Labels.Count; index++)
            if (Labels[index].Emitted && probabilities[index] > minimum)
                result.Add((Labels[index].Identifier, probabilities[index]));
        // Sorted descending by probability; ties keep no guaranteed order since List.Sort is
        // unstable.
        result.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        return result;
    }

    /// <summary>Every class's score after leaf-implies-ancestor: each ancestor is raised to its
    /// strongest descendant.</summary>
    public float[] Scores(float[] image)
    {
        int n = Labels.Count;
        /* cosine to each prototype, centered on the class median; the sigmoid reads it standardized */
        var centered = new float[n];
        var g = new float[n];
        float featureMax = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            var l = Labels[i];
            float cosine = Dot(image, l.Vector);
            centered[i] = cosine - l.Median;
            featureMax = MathF.Max(featureMax, centered[i]);
            // Spread is floored at 1e-4 so a zero or negative spread cannot divide by zero or flip
            // the sign.
            float z = centered[i] / MathF.Max(l.Spread, 1e-4f);
            g[i] = 1f / (1f + MathF.Exp(-Slope * (z - Center)));
        }
        /* p_i = h_i · exp(temperature·exponent·(c_i − max c)) */
        var p = new float[n];
        for (int i = 0; i < n; i++)
        {
            // The best class gets a factor of exactly 1 and the others decay; e.g.
            // temperature·exponent = 10 with a 0.1 lower centered cosine gives exp(-1), about
            // 0.37.
            float temper = MathF.Exp(Temperature * Exponent * (centered[i] - featureMax));
            p[i] = g[i] * temper;
        }
        /* every ancestor is raised to its strongest descendant */
        for (int pass = 0; pass < 3; pass++)
        {
            bool raised = false;
            for (int i = 0; i < n; i++)
                foreach (int parent in Labels[i].Parents)
                    if (p[parent] < p[i]) { p[parent] = p[i]; raised = true; }
            if (!raised) break;
        }
        return p;
    }

    /// <summary>tanh of the standardized cosine margin between the good and bad banks, in
    /// [-1, 1]: negative means the bad bank wins. Null when the labels carry no such head.</summary>
    public float? Aesthetics(float[] image)
    {
        // Vectors must match the image length; deserialized blobs always hold vectors of the
        // stored dimension, so a mismatch means a different model size.
        if (AestheticGood.Length != image.Length || AestheticBad.Length != image.Length) return null;
        float margin = Dot(image, AestheticGood) - Dot(image, AestheticBad);
        return MathF.Tanh((margin - AestheticMedian) / MathF.Max(AestheticScale, 1e-4f));
    }

    public float MapDistance(float d)
    {
        if (DistanceCurve.Count < 2) return d;
        // Below the first point, interpolate linearly from the origin to it; with a non-positive
        // first cosine, return the first probability instead. Results are never negative here.
        if (d <= DistanceCurve[0].Cosine) return MathF.Max(0f, DistanceCurve[0].Cosine > 0
            ? DistanceCurve[0].Probability * d / DistanceCurve[0].Cosine : DistanceCurve[0].Probability);
        for (int i = 1; i < DistanceCurve.Count; i++)
        {
            if (d <= DistanceCurve[i].Cosine)
            {
                // The denominator is floored at 1e-6 so duplicate cosines on the curve cannot
                // divide by zero.
                float t = (d - DistanceCurve[i - 1].Cosine) / MathF.Max(DistanceCurve[i].Cosine - DistanceCurve[i - 1].Cosine, 1e-6f);
                return DistanceCurve[i - 1].Probability + t * (DistanceCurve[i].Probability - DistanceCurve[i - 1].Probability);
            }
        }
        /* past the end: continue the last segment rather than flatten */
        var a = DistanceCurve[^2];
        var b = DistanceCurve[^1];
        // Extrapolation is unclamped, so probabilities above 1 are possible past the last point.
        return b.Probability + (d - b.Cosine) * (b.Probability - a.Probability)
            / MathF.Max(b.Cosine - a.Cosine, 1e-6f);
    }

    public static float Dot(float[] a, float[] b)
    {
        float sum = 0;
        // Runs over the shorter length, so mismatched vectors silently drop the tail instead of
        // throwing.
        for (int i = 0, n = Math.Min(a.Length, b.Length); i < n; i++) sum += a[i] * b[i];
        return sum;
    }

    public byte[] Serialize()
    {
        using var ms = new System.IO.MemoryStream();
        using var writer = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8);
        writer.Write(Magic);
        writer.Write(FormatVersion);
        // Counts and lengths are narrowed without checks: dimension and label count to ushort,
        // identifier byte length, parent count and curve points to byte. Larger values wrap and
        // corrupt the blob.
        writer.Write((ushort)Dimensions);
        writer.Write(Slope);
        writer.Write(Center);
        writer.Write(Temperature);
        writer.Write(Exponent);
        writer.Write((ushort)Labels.Count);
        void WriteVector(float[] v)
        {
            if (v.Length != Dimensions) throw new System.IO.InvalidDataException("dimensión");
            // Vectors are stored as Half, so a round trip loses precision compared with the
            // in-memory floats.
            foreach (float f in v) writer.Write((Half)f);
        }
        foreach (var l in Labels)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(l.Identifier);
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
            writer.Write(l.Emitted ? (byte)1 : (byte)0);
            writer.Write(l.Median);
            writer.Write(l.Spread);
            writer.Write((byte)l.Parents.Length);
            foreach (int p in l.Parents) writer.Write((ushort)p);
            WriteVector(l.Vector);
        }
        // Both aesthetic vectors must have exactly Dimensions entries; empty banks make
        // serialization throw.
        WriteVector(AestheticGood);
        WriteVector(AestheticBad);
        writer.Write(AestheticMedian);
        writer.Write(AestheticScale);
        writer.Write((byte)DistanceCurve.Count);
        foreach (var (cos, p) in DistanceCurve) { writer.Write(cos); writer.Write(p); }
        writer.Flush();
        return ms.ToArray();
    }

    public static ClipLabels Deserialize(byte[] data)
    {
        using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data), System.Text.Encoding.UTF8);
        // The field order here must mirror Serialize exactly, since the format has no tags.
        if (r.ReadUInt32() != Magic || r.ReadUInt16() != FormatVersion)
            throw new System.IO.InvalidDataException("ClipLabels");
        int dim = r.ReadUInt16();
        float slope = r.ReadSingle(), center = r.ReadSingle(), temperature = r.ReadSingle(), exponent = r.ReadSingle();
        int count = r.ReadUInt16();
        var labels = new System.Collections.Generic.List<Entry>(count);
        float[] ReadVector()
        {
            var v = new float[dim];
            for (int i = 0; i < dim; i++) v[i] = (float)r.ReadHalf();
            return v;
        }
        for (int i = 0; i < count; i++)
        {
            var bytes = r.ReadBytes(r.ReadByte());
            // Only byte value 1 means emitted; any other value reads as false.
            bool emitted = r.ReadByte() == 1;
            float median = r.ReadSingle(), spread = r.ReadSingle();
            var parents = new ushort[r.ReadByte()];
            for (int j = 0; j < parents.Length; j++) parents[j] = r.ReadUInt16();
            labels.Add(new Entry { Identifier = System.Text.Encoding.UTF8.GetString(bytes), Emitted = emitted,
                Median = median, Spread = spread, Parents = parents, Vector = ReadVector() });
        }
        var good = ReadVector();
        var bad = ReadVector();
        float aestheticMedian = r.ReadSingle(), aestheticScale = r.ReadSingle();
        int points = r.ReadByte();
        var curve = new System.Collections.Generic.List<(float, float)>(points);
        for (int i = 0; i < points; i++) curve.Add((r.ReadSingle(), r.ReadSingle()));
        return new ClipLabels { Dimensions = dim, Slope = slope, Center = center, Temperature = temperature,
            Exponent = exponent, Labels = labels, AestheticGood = good, AestheticBad = bad, AestheticMedian = aestheticMedian,
            AestheticScale = aestheticScale, DistanceCurve = curve };
    }
}
