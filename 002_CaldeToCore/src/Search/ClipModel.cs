namespace CaldeTo.Core.Search;

public sealed partial class ClipModel
{
    public const string FileName = "clip-vit-b32-vision-q8.onnx";
    /// <summary>
    /// The URL pins a commit, so the file it serves stays matched to Sha256 and FileSize.
    /// </summary>
    public const string DownloadUrl = "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/d15189d7028b43f1d3e65039190477f6af591c2a/onnx/vision_model_quantized.onnx";
    public const string Sha256 = "583fd1110a514667812fee7d684952aaf82a99b959760c8d7dca7e0ab9839299";
    public const long FileSize = 89117001;

    public static string ModelsDirectory => Path.Combine(SearchStorage.Directory, "models");
    /// <summary>
    /// Bundled copy ships beside the app binaries, apart from ModelsDirectory.
    /// </summary>
    private static string BundledPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Models", FileName);

    /// <summary>
    /// Null until set within this class; only it can assign the encoder.
    /// </summary>
    public ClipImageEncoder? Encoder { get; private set; }
    private ClipLabels? _labels;
}
