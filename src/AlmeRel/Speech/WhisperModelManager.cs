/*
 * Keeps the Whisper speech model: one ggml model file in the program's data folder. IsModelReady
 * says whether the file is there, and EnsureModelAsync downloads it with Whisper.net's downloader
 * when it is missing, into a temporary file that is moved into place only once complete, so a
 * broken download never looks like a model. Progress goes out as status-bar text; errors reach the
 * caller.
 */
using AlmeRel.Data;
using Whisper.net.Ggml;

namespace AlmeRel.Speech;

public static class WhisperModelManager
{
    /// <summary>
    /// The English-only base model: small enough for a quick local answer, and the answers are
    /// English words, letters and digits.
    /// </summary>
    private const GgmlType ModelType = GgmlType.BaseEn;

    public static string ModelPath => Path.Combine(DatabasePaths.DataFolder, "ggml-base.en.bin");

    /// <summary>
    /// An empty file, such as one left by a failed copy, does not count as a model.
    /// </summary>
    public static bool IsModelReady
    {
        get
        {
            var file = new FileInfo(ModelPath);
            return file.Exists && file.Length > 0;
        }
    }

    public static async Task EnsureModelAsync(IProgress<string> progress, CancellationToken cancellationToken)
    {
        if (IsModelReady)
        {
            progress.Report("SPEECH MODEL READY — Local Whisper recognition.");
            return;
        }

        Directory.CreateDirectory(DatabasePaths.DataFolder);
        var temporaryPath = ModelPath + ".download";
        progress.Report("DOWNLOADING SPEECH MODEL — one time only, please wait.");
        using (var model = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(ModelType, QuantizationType.NoQuantization, cancellationToken))
        using (var file = File.Create(temporaryPath))
        {
            var buffer = new byte[81920];
            long total = 0;
            long reportedMegabytes = 0;
            int read;
            while ((read = await model.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer, 0, read, cancellationToken);
                total += read;
                // One report per whole megabyte keeps the status bar from flickering.
                if (total / (1024 * 1024) > reportedMegabytes)
                {
                    reportedMegabytes = total / (1024 * 1024);
                    progress.Report($"DOWNLOADING SPEECH MODEL — {reportedMegabytes} MB received.");
                }
            }
        }

        // An empty file at ModelPath would block the move, so it goes first.
        if (File.Exists(ModelPath)) File.Delete(ModelPath);
        File.Move(temporaryPath, ModelPath);
        progress.Report("SPEECH MODEL READY — Local Whisper recognition.");
    }
}
