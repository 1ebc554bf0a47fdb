/*
 * Where the model files live: a models folder under search storage, and a file bundled beside the
 * app.
 */
namespace CaldeTo.Core.Search;

public sealed partial class ClipModel
{
    public static string ModelsDirectory => Path.Combine(SearchStorage.Directory, "models");
    private static string BundledPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Models", FileName);

    public ClipImageEncoder? Encoder { get; private set; }
    private ClipLabels? _labels;
}
