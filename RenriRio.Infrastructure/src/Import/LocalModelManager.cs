/*
 * Reports which local document-analysis model sets are installed, installs model packs from a
 * folder and verifies model files against SHA-256 hashes listed in a manifest.json. The
 * availability flags look only at file presence and sizes under ModelRoot, while
 * VerifyModelPackAsync and VerifyComponentAsync hash the files the manifest names.
 * InstallPackAsync verifies the source, copies it into a fresh staging folder and verifies that
 * copy. It then swaps the copy in as Root/Models and resets ModelRoot and the hash cache that
 * VerifyComponentAsync fills.
 */
namespace RenriRio.Infrastructure.Import;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class LocalModelManager
{
    public string Root { get; }
    private string _modelRoot = "";
    /// <summary>
    /// The getter prefers Root/Models whenever its manifest.json exists, so a value set by the
    /// constructor or by an install takes effect only while that manifest is absent.
    /// </summary>
    public string ModelRoot { get => File.Exists(Path.Combine(Root, "Models", "manifest.json")) ? Path.Combine(Root, "Models") : _modelRoot; private set => _modelRoot = value; }
    public string WorkerPath { get; } = Path.Combine(AppContext.BaseDirectory, "DocumentEngine", "DocumentWorker.exe");
    public string WorkerScript { get; } = "";
    /// <summary>
    /// Maps a full file path to the signature it last passed verification with; keys compare
    /// without case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _verifiedFiles = new(StringComparer.OrdinalIgnoreCase);

    public LocalModelManager(string appRoot)
    {
        Root = Path.Combine(appRoot, "DocumentEngine");
        ModelRoot = Path.Combine(Root, "Models");
        var bundledModels = Path.Combine(AppContext.BaseDirectory, "DocumentEngine", "Models");
        // Falls back to the bundled models beside the executable only when the app-data set has no
        // manifest and the bundled set has one.
        if (!File.Exists(Path.Combine(ModelRoot, "manifest.json")) && File.Exists(Path.Combine(bundledModels, "manifest.json"))) ModelRoot = bundledModels;
    }

    /// <summary>
    /// Both flags need the worker executable and every listed model folder to pass HasModel; they
    /// check presence and size, not hashes.
    /// </summary>
    public bool HasOcr => File.Exists(WorkerPath) && new[] { "PP-OCRv5_mobile_det", "en_PP-OCRv5_mobile_rec", "arabic_PP-OCRv5_mobile_rec", "PP-LCNet_x1_0_doc_ori" }.All(HasModel);
    public bool HasLayout => File.Exists(WorkerPath) && new[] { "PP-DocLayoutV3", "PaddleOCR-VL-1.5" }.All(HasModel);
    private bool HasModel(string name)
    {
        var path = Path.Combine(ModelRoot, "official_models", name);
        // Ordinary model folders need all three inference files to be non-empty; names starting
        // with PaddleOCR-VL instead need config.json and a model.safetensors larger than
        // 1,000,000,000 bytes.
        if (!name.StartsWith("PaddleOCR-VL", StringComparison.Ordinal)) return new[] { "inference.json", "inference.pdiparams", "inference.yml" }.All(file => File.Exists(Path.Combine(path, file)) && new FileInfo(Path.Combine(path, file)).Length > 0);
        return File.Exists(Path.Combine(path, "config.json")) && new FileInfo(Path.Combine(path, "model.safetensors")).Exists && new FileInfo(Path.Combine(path, "model.safetensors")).Length > 1000000000;
    }

    private string QwenRoot => Path.Combine(ModelRoot, "qwen");
    public string QwenExecutable => Path.Combine(AppContext.BaseDirectory, "DocumentEngine", "Qwen", "llama-mtmd-cli.exe");
    public string QwenWeights => Path.Combine(QwenRoot, "Qwen3VL-4B-Instruct-Q4_K_M.gguf");
    public string QwenProjector => Path.Combine(QwenRoot, "mmproj-Qwen3VL-4B-Instruct-Q8_0.gguf");
    /// <summary>
    /// Both weight files must have exact byte sizes, so a partially copied or different file reads
    /// as not installed.
    /// </summary>
    public bool HasQwen => File.Exists(QwenExecutable) && File.Exists(QwenWeights) && File.Exists(QwenProjector) && new FileInfo(QwenWeights).Length == 2497281664L && new FileInfo(QwenProjector).Length == 453974304L;
    /// <summary>
    /// Produces strings such as ocrTrue-layoutFalse-qwenTrue-v6, so the key changes whenever any of
    /// the three flags changes.
    /// </summary>
    public string CapabilityKey => $"ocr{HasOcr}-layout{HasLayout}-qwen{HasQwen}-v6";

    /// <summary>
    /// The semantic entry's size is the sum of the QwenWeights and QwenProjector sizes required by
    /// HasQwen, and it is 0 when HasQwen is false.
    /// </summary>
    public IReadOnlyList<LocalModelStatus> GetStatus() => new[]
    {
        new LocalModelStatus("Document reading", HasOcr ? "Available" : "Not Installed", ModelRoot, "PP-OCRv5", 0, File.Exists(WorkerPath) ? "English and Arabic model data must be installed and verified." : "The app-local document worker is not installed."),
        new LocalModelStatus("Advanced layout", HasLayout ? "Available" : "Not Installed", ModelRoot, "PaddleOCR-VL-1.5", 0, "Local layout analysis runs only when document structure needs review."),
        new LocalModelStatus("Semantic understanding", HasQwen ? "Available" : "Not Installed", QwenRoot, "Qwen3-VL-4B Q4 / llama.cpp b10857", HasQwen ? 2951255968L : 0, "Offline CPU inference is loaded only for ambiguous documents.")
    };
    public async Task VerifyModelPackAsync(string path, CancellationToken token = default)
    {
        // Each manifest entry must resolve under the pack root and hash to its sha256 hex value,
        // compared without case; a missing file throws from File.OpenRead, and a manifest with an
        // empty files array passes.
        var root = Path.GetFullPath(path);
        var manifestText = await File.ReadAllTextAsync(Path.Combine(root, "manifest.json"), token);
        using var manifest = JsonDocument.Parse(manifestText);
        foreach (var item in manifest.RootElement.GetProperty("files").EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var target = Path.GetFullPath(Path.Combine(root, item.GetProperty("path").GetString()!));
            // Requiring the root plus a separator as the prefix rejects entries such as ../x that
            // resolve outside the pack. It also rejects a sibling folder whose name merely starts
            // with the root's name.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Model manifest contains an unsafe path.");
            await using var stream = File.OpenRead(target);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
            if (!actual.Equals(item.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Model data failed its integrity check: " + Path.GetFileName(target));
        }
    }

    public async Task InstallPackAsync(string source, IProgress<double>? progress, CancellationToken token)
    {
        var fullSource = Path.GetFullPath(source);
        if (fullSource.Equals(Path.GetFullPath(ModelRoot), StringComparison.OrdinalIgnoreCase))
        {
            // Users may select the already-installed Models folder. Verify it in place
            // without copying model data onto the same drive.
            await VerifyModelPackAsync(fullSource, token);
            return;
        }
        await VerifyModelPackAsync(fullSource, token);
        var manifest = await File.ReadAllTextAsync(Path.Combine(fullSource, "manifest.json"), token);
        using var reader = JsonDocument.Parse(manifest);
        var files = reader.RootElement.GetProperty("files").EnumerateArray().ToArray();
        // Allows between 1 and 10,000 entries.
        if (files.Length > 10_000 || files.Length == 0) throw new InvalidDataException("Invalid model pack file count.");
        long total = 0, copied = 0;
        foreach (var item in files)
        {
            var relative = item.GetProperty("path").GetString()!;
            var ext = Path.GetExtension(relative).ToLowerInvariant();
            // Extensions are checked against this list on every relative path before any copy
            // starts.
            if (!(ext is ".json" or ".pdiparams" or ".yml" or ".yaml" or ".txt" or ".md" or ".model" or ".safetensors" or ".gguf" or ".jinja" or ".tiktoken"))
                throw new InvalidDataException("Model packs may contain model data only: " + relative);
            total += new FileInfo(Path.Combine(fullSource, relative)).Length;
        }
        // The limit is 8 GiB, summed from the source file lengths.
        if (total > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Model pack exceeds the supported size.");
        Directory.CreateDirectory(Root);
        // The staging folder sits beside Models under Root, so the later Directory.Move is a
        // rename within one folder.
        var staging = Path.Combine(Root, "model-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // If any step fails, the catch below deletes the staging folder, ignores errors from that
        // delete and rethrows the original exception.
        try
        {
            foreach (var item in files)
            {
                token.ThrowIfCancellationRequested();
                var relative = item.GetProperty("path").GetString()!;
                var target = Path.GetFullPath(Path.Combine(staging, relative));
                if (!target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe model path.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = File.OpenRead(Path.Combine(fullSource, relative));
                // CreateNew makes a manifest that lists the same path twice throw instead of
                // overwriting the earlier copy.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                await input.CopyToAsync(output, token);
                copied += new FileInfo(target).Length;
                // Reports a 0-to-1 fraction by bytes; with a total of 400 bytes, a first 100-byte
                // file reports 0.25. Math.Max keeps the division defined when every file is empty.
                progress?.Report((double)copied / Math.Max(1, total));
            }
            // The manifest is copied after the data files so the staged folder can be verified
            // against its own manifest, just like the source.
            File.Copy(Path.Combine(fullSource, "manifest.json"), Path.Combine(staging, "manifest.json"));
            await VerifyModelPackAsync(staging, token);
            // A failed repair must never remove the installation that the user is trying to protect.
            // Move the current set aside, then promote the staged set.
            token.ThrowIfCancellationRequested();
            // The millisecond timestamp names the folder that keeps the previous Models set;
            // nothing here deletes it after a successful swap.
            var recovery = Path.Combine(Root, "models-previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            var modelsTarget = Path.Combine(Root, "Models");
            // Confirms that Models resolves directly under the full Root path before anything is
            // moved.
            if (!Path.GetFullPath(modelsTarget).Equals(Path.Combine(Path.GetFullPath(Root), "Models"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsafe model installation target.");
            var hadAtomicInstall = Directory.Exists(modelsTarget);
            if (hadAtomicInstall) Directory.Move(modelsTarget, recovery);
            try { Directory.Move(staging, modelsTarget); }
            catch
            {
                // Restores the previous set only if the failed move left no Models folder behind.
                if (hadAtomicInstall && !Directory.Exists(modelsTarget)) Directory.Move(recovery, modelsTarget);
                throw;
            }
            // Clearing the cache forces VerifyComponentAsync to rehash the new files, even where
            // their paths match old entries.
            ModelRoot = modelsTarget; _verifiedFiles.Clear();
        }
        catch { try { Directory.Delete(staging, true); } catch { } throw; }
    }

    /// <summary>
    /// Checks only the manifest entries for one component: "layout" and "qwen" select their own
    /// paths, and any other value selects the OCR files. Entries matching doc_ori count for both
    /// layout and OCR.
    /// </summary>
    public async Task VerifyComponentAsync(string component, CancellationToken token)
    {
        var manifestPath = Path.Combine(ModelRoot, "manifest.json");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("The model integrity manifest is missing. Install or repair the local model data pack.");
        var manifestText = await File.ReadAllTextAsync(manifestPath, token);
        using var manifest = JsonDocument.Parse(manifestText);
        int count = 0;
        foreach (var item in manifest.RootElement.GetProperty("files").EnumerateArray())
        {
            // Backslashes become forward slashes so the qwen/ prefix test works for manifests
            // written with either separator.
            var relative = item.GetProperty("path").GetString()!.Replace('\\', '/');
            bool needed = component switch
            {
                "layout" => relative.Contains("PaddleOCR-VL", StringComparison.Ordinal) || relative.Contains("PP-DocLayoutV3", StringComparison.Ordinal) || relative.Contains("doc_ori", StringComparison.Ordinal),
                "qwen" => relative.StartsWith("qwen/", StringComparison.Ordinal),
                _ => relative.Contains("OCRv5", StringComparison.Ordinal) || relative.Contains("doc_ori", StringComparison.Ordinal)
            };
            if (!needed) continue;
            count++;
            token.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(Path.Combine(ModelRoot, relative));
            if (!path.StartsWith(Path.GetFullPath(ModelRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid model manifest path.");
            var expected = item.GetProperty("sha256").GetString()!;
            var info = new FileInfo(path);
            if (!info.Exists) throw new InvalidDataException("Local model file is missing: " + relative);
            // A file whose length, last write time and expected hash all match the cached
            // signature is treated as already verified and skipped without rehashing.
            var signature = $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{expected}";
            if (_verifiedFiles.TryGetValue(path, out var verified) && verified == signature) continue;
            await using var stream = File.OpenRead(path);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Local model failed verification: " + relative + ". Repair the model data pack.");
            // The signature is recorded only after the hash matches, so a file that failed is
            // hashed again on the next call.
            _verifiedFiles[path] = signature;
        }
        // Throws when the manifest names no files for the component, so an empty selection never
        // reads as verified.
        if (count == 0) throw new InvalidDataException("The requested model component is not present in this data pack.");
    }
}
