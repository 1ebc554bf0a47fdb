using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace CaldeTo.Core.Search;

/// <summary>The CLIP vision tower: 224×224 RGB in, a 512-d embedding out.</summary>
public sealed class ClipImageEncoder : IDisposable
{
    public const int InputSide = 224;
    public const int Dimensions = 512;
    /// <summary>
    /// Per-channel RGB mean and standard deviation for CLIP input, applied after scaling pixels to
    /// 0..1, in R, G, B order.
    /// </summary>
    private static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
    private static readonly float[] Std = [0.26862954f, 0.26130258f, 0.27577711f];

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string _outputName;

    public ClipImageEncoder(string modelPath, int intraOpThreads = 1)
    {
        var options = new SessionOptions
        {
            IntraOpNumThreads = intraOpThreads,
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _session = new InferenceSession(modelPath, options);
        // Only the first declared input is fed; a model with several inputs receives just this
        // one.
        _inputName = _session.InputMetadata.Keys.First();
        /* image_embeds when the model names it; otherwise the first output whose last dimension
           is the 512-d embedding. A model with neither is refused. */
        _outputName = _session.OutputMetadata.ContainsKey("image_embeds")
            ? "image_embeds"
            : _session.OutputMetadata.First(o => o.Value.Dimensions.LastOrDefault() == Dimensions).Key;
    }

    public void Dispose() => _session.Dispose();

    /// <summary>L2-normalized embedding for one image: the shorter side is resampled to 224 and
    /// the square is center-cropped.</summary>
    public float[] Embed(PixelImage image)
    {
        var tensor = new DenseTensor<float>(Preprocess(image), [1, 3, InputSide, InputSide]);
        using var result = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, tensor)], [_outputName]);
        // Take caps the result at 512 values, so an output with a batch or token axis yields only
        // the first 512 floats.
        var vector = result.First().AsEnumerable<float>().Take(Dimensions).ToArray();
        Normalize(vector);
        return vector;
    }

    public static void Normalize(float[] v)
    {
        double sum = 0;
        foreach (var f in v) sum += f * f;
        sum = Math.Sqrt(sum);
        // A zero vector has no direction and is left unchanged rather than divided by zero.
        if (sum <= 0) return;
        for (int i = 0; i < v.Length; i++) v[i] = (float)(v[i] / sum);
    }

    /// <summary>BGRA thumbnail to a 3×224×224 float tensor, CLIP-normalized, center-cropped after
    /// the resize rather than squashed.</summary>
    public static float[] Preprocess(PixelImage image)
    {
        // Scale so the shorter side becomes 224; e.g. 640×480 gives 224/480, about 0.467, resizing
        // to 299×224.
        double scale = InputSide / (double)Math.Min(image.Width, image.Height);
        // Max guards against rounding leaving a side at 223, which would push the crop outside the
        // resized plane.
        int w = Math.Max(InputSide, (int)Math.Round(image.Width * scale));
        int h = Math.Max(InputSide, (int)Math.Round(image.Height * scale));
        // Centering offsets; for 299×224 the crop starts at x = 37, y = 0.
        int offX = (w - InputSide) / 2, offY = (h - InputSide) / 2;
        var tensor = new float[3 * InputSide * InputSide];
        /* CHW; the source is BGRA, CLIP wants RGB */
        var planes = new float[3][];
        for (int c = 0; c < 3; c++)
        {
            var plane = new float[image.Width * image.Height];
            // Channel c of the tensor is R, G, B for c = 0, 1, 2, read from BGRA bytes 2, 1, 0;
            // alpha at byte 3 is never read.
            int srcChannel = 2 - c;
            for (int i = 0; i < plane.Length; i++) plane[i] = image.Bgra[i * 4 + srcChannel];
            planes[c] = PixelImage.Resample(plane, image.Width, image.Height, w, h);
        }
        for (int c = 0; c < 3; c++)
        {
            var plane = planes[c];
            for (int y = 0; y < InputSide; y++)
                for (int x = 0; x < InputSide; x++)
                {
                    // Clamp absorbs resampling overshoot outside 0..255 before normalization.
                    float value = Math.Clamp(plane[(y + offY) * w + (x + offX)], 0, 255) / 255f;
                    tensor[c * InputSide * InputSide + y * InputSide + x] = (value - Mean[c]) / Std[c];
                }
        }
        return tensor;
    }
}
