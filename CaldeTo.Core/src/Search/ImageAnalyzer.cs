using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Media.Ocr;

namespace CaldeTo.Core.Search;

/// <summary>
/// Todo lo que se le saca a una foto en un solo paso: etiquetas de CLIP,
/// vector para buscar parecidos, estética, caras, texto, nitidez y huella del
/// contenido.
/// </summary>
public sealed class ImageAnalysis
{
    /// <summary>
    /// Labels are ordered by confidence, highest first, once analysis finishes.
    /// </summary>
    public List<ContentIndexStore.Label> Labels { get; set; } = [];
    /// <summary>
    /// Only 0 or 1: it records whether any people label passed the threshold, not a count.
    /// </summary>
    public int HumanCount { get; set; }
    public string? Text { get; set; }
    public byte[]? FeaturePrint { get; set; }
    public float? AestheticsScore { get; set; }
    public List<ContentIndexStore.FaceBox> FaceBoxes { get; set; } = [];

    /// <summary>Capturas, documentos o escritura: comida para la búsqueda, no para el álbum.</summary>
    public bool IsUtility { get; set; }

    public double Sharpness { get; set; }
    public ulong DHash { get; set; }
    public byte[]? ColorGrid { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>
/// El detector de caras y el OCR se usan de a uno por vez: cada uno copia y
/// convierte la imagen completa.
/// </summary>
public static class ImageAnalyzer
{
    /// <summary>Vocabulario calibrado para CLIP: por debajo de esto las etiquetas no se emiten.</summary>
    public const float MinimumLabelConfidence = 0.3f;

    // Cuando se detecta una cara, "people" recibe al menos PeopleWithFaces.
    private static readonly string[] UtilityLabels = ["screenshot", "document", "receipt", "printed_page", "handwriting"];
    private static readonly string[] PeopleLabels = ["people", "adult", "child", "baby", "crowd", "bride"];

    /// <summary>
    /// Raises the "people" score to at least this value when a face was found, so it is emitted
    /// even if CLIP scored it low.
    /// </summary>
    private const float PeopleWithFaces = 0.85f;
    private const float UtilityConfidence = 0.45f;

    /// <summary>
    /// One permit each: the face detector and the OCR engine run one image at a time, and the gates
    /// also guard the lazy one-time creation below.
    /// </summary>
    private static readonly SemaphoreSlim FaceGate = new(1, 1), OcrGate = new(1, 1);
    private static FaceDetector? _faceDetector;
    /// <summary>
    /// Set before creation is attempted, so an unsupported machine or a failed creation is not
    /// retried on every image.
    /// </summary>
    private static bool _faceDetectorTried;
    private static OcrEngine? _ocr;
    private static bool _ocrTried;

    public static async Task<ImageAnalysis> AnalyzeAsync(PixelImage image, bool recognizeText)
    {
        ClipModel model = ClipModel.Shared;
        ClipImageEncoder encoder = model.Encoder
            ?? throw new InvalidOperationException("Modelo de análisis no cargado");
        var result = new ImageAnalysis { Width = image.Width, Height = image.Height };

        // El vector y las métricas se calculan en segundo plano con prioridad baja.
        (float[] vector, ImageMetrics metrics) = await Task.Run(() => LowPriority(
            () => (encoder.Embed(image), new ImageMetrics(image))))
            .ConfigureAwait(false);

        // Faces are detected before labels are scored because the face count raises the "people"
        // score.
        result.FaceBoxes = await DetectFacesAsync(image).ConfigureAwait(false);
        if (recognizeText)
            result.Text = await RecognizeAsync(image).ConfigureAwait(false);

        ClipLabels labels = model.Labels;
        float[] scores = labels.Scores(vector);
        // A label id missing from the vocabulary scores zero instead of failing.
        float Score(string id) { int i = labels.IndexOf(id); return i < 0 ? 0 : scores[i]; }

        if (result.FaceBoxes.Count > 0)
        {
            int people = labels.IndexOf("people");
            if (people >= 0)
                scores[people] = Math.Max(scores[people], PeopleWithFaces);
        }
        for (int i = 0; i < scores.Length; i++)
            if (labels.Labels[i].Emitted && scores[i] > MinimumLabelConfidence)
                result.Labels.Add(new ContentIndexStore.Label(labels.Labels[i].Identifier, scores[i]));
        result.Labels.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));

        // Uses scores after the face boost, so any detected face makes HumanCount 1 when the
        // vocabulary has "people".
        result.HumanCount = PeopleLabels.Any(id => Score(id) >= UtilityConfidence) ? 1 : 0;
        int textLetters = result.Text?.EnumerateRunes().Count(SearchText.IsAlphanumeric) ?? 0;
        // Forty or more alphanumeric characters mark a utility image only when no face was found,
        // so a portrait with a sign stays in the album.
        result.IsUtility = UtilityLabels.Any(id => Score(id) >= UtilityConfidence)
            || textLetters >= 40 && result.FaceBoxes.Count == 0;

        result.FeaturePrint = FeaturePrint.Encode(vector);
        result.AestheticsScore = labels.Aesthetics(vector);
        result.Sharpness = metrics.LaplacianVariance;
        result.DHash = metrics.DHash;
        result.ColorGrid = metrics.ColorGrid;
        return result;
    }

    /// <summary>
    /// Lowers the current pool thread's priority for the work and always restores it, because pool
    /// threads are reused.
    /// </summary>
    private static T LowPriority<T>(Func<T> work)
    {
        Thread thread = Thread.CurrentThread;
        ThreadPriority previous = thread.Priority;
        // Priority is restored in finally so an exception in the work does not leave the pool
        // thread lowered.
        try { thread.Priority = ThreadPriority.BelowNormal; return work(); }
        finally { thread.Priority = previous; }
    }

    /// <summary>
    /// Caras con recuadro, normalizadas a 0..1 con origen abajo a la izquierda.
    /// </summary>
    private static async Task<List<ContentIndexStore.FaceBox>> DetectFacesAsync(PixelImage image)
    {
        var faces = new List<ContentIndexStore.FaceBox>();
        await FaceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_faceDetectorTried)
            {
                _faceDetectorTried = true;
                // The Windows face detector only exists on Windows.
                if (OperatingSystem.IsWindows() && FaceDetector.IsSupported)
                {
                    _faceDetector = await FaceDetector.CreateAsync();
                    try { _faceDetector.MinDetectableFaceSize = new BitmapSize { Width = 20, Height = 20 }; }
                    catch { /* default is fine */ }
                }
                else
                {
                    SearchLog.Info("[Index] Este equipo no tiene detector de caras");
                }
            }
            if (_faceDetector is null) return faces;

            // El bitmap gris se libera en el acto: el detector no necesita que
            // siga vivo una vez terminado.
            using var gray = SoftwareBitmap.CreateCopyFromBuffer(
                image.Gray8().AsBuffer(), BitmapPixelFormat.Gray8, image.Width, image.Height);
            var detected = await _faceDetector.DetectFacesAsync(gray);
            double w = image.Width, h = image.Height;
            foreach (var face in detected)
            {
                var b = face.FaceBox;
                // The detector's Y grows downward; flipping with 1 - (Y + Height) / h puts the
                // origin bottom-left, e.g. a box at Y 100, height 50 in a 1000 px image gives
                // 0.85.
                faces.Add(new(b.X / w, 1 - (b.Y + b.Height) / h, b.Width / w, b.Height / h));
            }
        }
        catch (Exception e) { SearchLog.Info("[Index] Caras: " + e.Message); }
        finally { FaceGate.Release(); }
        return faces;
    }

    /// <summary>
    /// Texto legible de la imagen; las líneas que no parecen texto se descartan.
    /// El motor se prueba como "es-ES" y, si ese paquete no está instalado,
    /// cae al idioma del perfil.
    /// </summary>
    private static async Task<string?> RecognizeAsync(PixelImage image)
    {
        await OcrGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_ocrTried)
            {
                _ocrTried = true;
                // Tries es-ES first and falls back to the profile languages; the log then notes
                // which language was used.
                _ocr = !OperatingSystem.IsWindows() ? null
                    : OcrEngine.TryCreateFromLanguage(new("es-ES")) ?? OcrEngine.TryCreateFromUserProfileLanguages();
                if (_ocr is null)
                    SearchLog.Info("[Index] Sin reconocimiento de texto: falta el paquete OCR de Windows (es-ES)");
                else if (_ocr.RecognizerLanguage.LanguageTag != "es-ES")
                    SearchLog.Info($"[Index] OCR en {_ocr.RecognizerLanguage.LanguageTag} (falta el paquete es-ES)");
            }
            if (_ocr is null) return null;
            // Images larger than the engine's maximum dimension get no text at all rather than
            // being scaled down.
            if (image.Width > OcrEngine.MaxImageDimension || image.Height > OcrEngine.MaxImageDimension) return null;

            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                image.Bgra.AsBuffer(), BitmapPixelFormat.Bgra8, image.Width, image.Height,
                BitmapAlphaMode.Premultiplied);
            var result = await _ocr.RecognizeAsync(bitmap);
            var lines = result.Lines.Select(l => l.Text.Trim()).Where(LooksLikeText).ToList();
            string text = string.Join("\n", lines);
            // No readable line yields null, not an empty string, so callers test Text for null
            // only.
            return text.Length == 0 ? null : text;
        }
        catch (Exception e) { SearchLog.Info("[Index] Texto: " + e.Message); return null; }
        finally { OcrGate.Release(); }
    }

    /// <summary>
    /// Una línea cuenta como texto si alguna palabra tiene al menos tres
    /// caracteres alfanuméricos o dos dígitos, y la mayoría de sus caracteres
    /// son alfanuméricos.
    /// </summary>
    public static bool LooksLikeText(string line)
    {
        int letters = 0, chars = 0;
        bool readable = false;
        foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int plain = 0, digits = 0;
            foreach (Rune r in word.EnumerateRunes())
            {
                chars++;
                if (!SearchText.IsAlphanumeric(r)) continue;
                letters++;
                if (Rune.IsDigit(r)) digits++; else plain++;
            }
            // A word is readable with three alphanumerics or two digits, e.g. "ab" fails but "12"
            // passes.
            if (plain + digits >= 3 || digits >= 2) readable = true;
        }
        // Beyond one readable word, the line needs at least two alphanumerics making up 60 % of
        // its non-space characters, e.g. "a-b-c" has 3 of 5 and passes.
        return readable && letters >= 2 && letters >= 0.6 * chars;
    }
}
