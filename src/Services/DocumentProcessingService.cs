/*
 * Turns a Word document into a replaced copy plus a diff record, and turns a replaced copy back
 * into the original using that record. Both Replace and Restore follow the same path. Each
 * validates its inputs, copies or converts the source into a private .docx working file in the
 * system temp folder, edits that file through the Open XML SDK, refreshes fields, and rejects
 * results that contain broken field markers. It then writes the output to a temp file beside the
 * destination and moves it into place. The diff record carries SHA-256 fingerprints and version
 * stamps that Restore checks before it changes anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace SELVOTEC.Core.Services;

public partial class DocumentProcessingService : IDocumentProcessingService
{
    /// <summary>
    /// Restore accepts a diff only when its recorded diff and BMP codec versions match these values
    /// exactly, compared as ordinal strings.
    /// </summary>
    private const string SupportedDiffVersion = "1.0";
    private const string SupportedBmpCodecVersion = "1.0";
    /// <summary>
    /// Opening the working copy is tried up to five times, with a delay that grows on each attempt.
    /// </summary>
    private const int WorkingDocumentOpenRetryCount = 5;
    private const int WorkingDocumentOpenRetryDelayMilliseconds = 150;
    private const double NoiseTargetPixelRatio = 0.55d;
    private const int NoiseCellSize = 16;
    /// <summary>
    /// Writes, loads and stamps diff records, and maps a diff path to the BMP path stored beside
    /// it.
    /// </summary>
    private readonly DiffSerializationService _diffSerializationService;
    /// <summary>
    /// May be null. In that case only .docx input and output are accepted; see
    /// EnsureDocConversionService.
    /// </summary>
    private readonly IDocConversionService _docConversionService;
    /// <summary>
    /// Optional. When null, UpdateDynamicContent does nothing, so fields are left as the edits
    /// produced them.
    /// </summary>
    private readonly IDocumentFieldUpdateService _documentFieldUpdateService;
    private readonly IFontValidationService _fontValidationService;

    /// <summary>
    /// Uses an office-based converter, no field updater and the default font validator.
    /// </summary>
    public DocumentProcessingService(DiffSerializationService diffSerializationService)
        : this(diffSerializationService, new OfficeDocConversionService(null), null, new FontValidationService())
    {
    }

    /// <summary>
    /// The field updater is the conversion service itself when that service also implements
    /// IDocumentFieldUpdateService, and null otherwise.
    /// </summary>
    public DocumentProcessingService(
        DiffSerializationService diffSerializationService,
        IDocConversionService docConversionService)
        : this(diffSerializationService, docConversionService, docConversionService as IDocumentFieldUpdateService, new FontValidationService())
    {
    }

    public DocumentProcessingService(
        DiffSerializationService diffSerializationService,
        IDocConversionService docConversionService,
        IDocumentFieldUpdateService? documentFieldUpdateService)
        : this(diffSerializationService, docConversionService, documentFieldUpdateService, new FontValidationService())
    {
    }

    public DocumentProcessingService(
        DiffSerializationService diffSerializationService,
        IDocConversionService docConversionService,
        IDocumentFieldUpdateService? documentFieldUpdateService,
        IFontValidationService? fontValidationService)
    {
        // The diff serializer and the font validator are required, while the converter and field
        // updater may be absent, so only these two are null-checked.
        _diffSerializationService = diffSerializationService ?? throw new ArgumentNullException(nameof(diffSerializationService));
        _fontValidationService = fontValidationService ?? throw new ArgumentNullException(nameof(fontValidationService));
        _docConversionService = docConversionService;
        _documentFieldUpdateService = documentFieldUpdateService;
    }

    /// <summary>
    /// Produces the replaced document and its diff in one call. Final files appear only after every
    /// step has succeeded. Any failure removes the temp output, diff and BMP, and the working copy
    /// is deleted in every case.
    /// </summary>
    public FileProcessResult Replace(
        ReplaceFileRequest request,
        IProgress<FileProcessProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Both paths must end in .doc or .docx, so an unsupported type fails here before any file
        // is created.
        var sourceExtension = NormalizeWordExtension(request.SourcePath);
        var outputExtension = NormalizeWordExtension(request.OutputPath);
        EnsureDirectoryForFile(request.OutputPath);
        EnsureDirectoryForFile(request.DiffPath);
        // The output, diff and BMP names share one numeric suffix, so the three files of one run
        // always belong together.
        var uniqueReplacementOutputPaths = GetUniqueReplacementOutputPaths(request.OutputPath, request.DiffPath);
        var finalOutputPath = uniqueReplacementOutputPaths.OutputPath;
        var finalDiffPath = uniqueReplacementOutputPaths.DiffPath;
        var finalBmpPath = uniqueReplacementOutputPaths.BmpPath;
        // Temp files sit in the destination folders, so the final File.Move calls are renames
        // within the same folder.
        var tempOutputPath = CreateTempPath(finalOutputPath);
        var tempDiffPath = CreateTempPath(finalDiffPath);
        var tempBmpPath = _diffSerializationService.GetBmpPath(tempDiffPath);
        var workingDocxPath = CreateWorkingDocxPath("replace");

        // Clears leftovers under these names before work starts; errors during the delete are
        // ignored.
        SafeDelete(tempOutputPath);
        SafeDelete(tempDiffPath);
        SafeDelete(tempBmpPath);
        SafeDelete(workingDocxPath);

        try
        {
            PrepareWorkingDocx(request.SourcePath, workingDocxPath, sourceExtension);
            var fontValidationResult = _fontValidationService.EnsureFontsAvailable(workingDocxPath);
            ReportFontFallback(progress, request.SourcePath, fontValidationResult);

            // A rule applies only if it is non-null, enabled, has non-empty search text and
            // targets document content. A missing rule file gives an empty list, so only image
            // replacement, when enabled, can change the content.
            var rules = request.RuleFile == null
                ? new List<RuleDefinition>()
                : request.RuleFile.Rules
                    .Where(rule => rule != null &&
                                   rule.IsEnabled &&
                                   !string.IsNullOrEmpty(rule.SearchText) &&
                                   rule.Target == RuleTarget.DocumentContent)
                    .ToList();

            var diff = _diffSerializationService.CreateBaseDocument();
            diff.SourceDocument = BuildDocumentInfo(request.SourcePath, request.SourceRootDirectory);
            // The rule fingerprint stored here is what ValidateRestoreCompatibility compares
            // against later.
            diff.RuleFile = BuildRuleFileInfo(request.RuleFilePath, request.RuleFile, rules);
            diff.Payload = new DiffPayload();

            // Collects the part roots that the replacement steps modified, so that only those are
            // saved back.
            var touchedRoots = new HashSet<OpenXmlPartRootElement>();
            using (var document = OpenEditableWorkingDocument(request.SourcePath, workingDocxPath, "replace"))
            {
                // Cancellation is checked after the document opens and is passed into each editing
                // pass. Cancelling leads to the catch block, which cleans up the temp files.
                cancellationToken.ThrowIfCancellationRequested();
                ProcessTextReplacements(document, rules, diff.Payload, touchedRoots, progress, request.SourcePath, cancellationToken);
                if (request.EnableImageReplacement)
                {
                    ProcessImageReplacements(document, diff.Payload, request.FixedImageSeed, cancellationToken);
                }

                // The roots must be saved before the using block disposes the package, or the
                // edits would not reach the working file.
                SaveTouchedRoots(touchedRoots, document);
            }

            // Fields are refreshed on the closed file, after all text edits, and the result is
            // validated only after that refresh.
            UpdateDynamicContent(workingDocxPath);
            ValidateNoBrokenFieldResults(workingDocxPath, request.SourcePath, "替换");
            CommitWorkingDocument(workingDocxPath, tempOutputPath, outputExtension);

            // The fingerprint is taken from the temp output, which the later move renames without
            // changing its bytes. The file name and relative path come from the final name, so
            // Restore can match the file that the user later supplies.
            diff.ReplacedDocument = BuildDocumentInfo(tempOutputPath, Path.GetDirectoryName(finalOutputPath) ?? string.Empty, finalOutputPath);
            RecordFileNameChangeOperation(diff);
            // Counts are taken by operation type, so the fileName entry added just above is not
            // counted as a text replacement.
            diff.Payload.Statistics.TextReplaceCount = diff.Payload.Operations.Count(item => string.Equals(item.Type, "text", StringComparison.Ordinal));
            diff.Payload.Statistics.ImageReplaceCount = diff.Payload.Operations.Count(item => string.Equals(item.Type, "image", StringComparison.Ordinal));

            // The diff is written last, so it describes the output that was actually committed.
            _diffSerializationService.Write(diff, tempDiffPath, request.EncryptDiff);

            // The three moves assume the diff writer created the BMP at the path derived from the
            // temp diff path.
            File.Move(tempOutputPath, finalOutputPath);
            File.Move(tempDiffPath, finalDiffPath);
            File.Move(tempBmpPath, finalBmpPath);

            return new FileProcessResult
            {
                OutputPath = finalOutputPath,
                DiffPath = finalDiffPath,
                BmpPath = finalBmpPath,
                TextOperationCount = diff.Payload.Statistics.TextReplaceCount,
                ImageOperationCount = diff.Payload.Statistics.ImageReplaceCount
            };
        }
        catch
        {
            SafeDelete(tempOutputPath);
            SafeDelete(tempDiffPath);
            SafeDelete(tempBmpPath);
            throw;
        }
        finally
        {
            SafeDelete(workingDocxPath);
        }
    }

    /// <summary>
    /// Reverses a Replace run. It checks that the supplied document is byte-identical to the
    /// recorded replaced output and that the diff is compatible, then applies the recorded payload
    /// to a working copy.
    /// </summary>
    public FileProcessResult Restore(
        RestoreFileRequest request,
        IProgress<FileProcessProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var replacedExtension = NormalizeWordExtension(request.ReplacedPath);
        var restoredExtension = NormalizeWordExtension(request.OutputPath);
        var loadedDiff = _diffSerializationService.Load(request.DiffPath);
        // A diff without a document or payload is rejected before any file is touched.
        if (loadedDiff.Document == null || loadedDiff.Document.Payload == null)
        {
            throw new InvalidDataException("差异文件缺少有效载荷。");
        }
        var currentReplacedFingerprint = HashUtility.ComputeFileSha256Base64(request.ReplacedPath);
        // Any change to the replaced file after Replace, even a re-save with no visible edits,
        // changes its SHA-256 and stops the restore here with a detailed message.
        if (!string.Equals(currentReplacedFingerprint, loadedDiff.Document.ReplacedDocument.Fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException(BuildReplacedFingerprintMismatchMessage(
                request.ReplacedPath,
                loadedDiff.Document,
                currentReplacedFingerprint));
        }

        ValidateRestoreCompatibility(request, loadedDiff.Document);
        ValidateDiffAlgorithm(loadedDiff.Document);
        EnsureDirectoryForFile(request.OutputPath);
        // Existing files are never overwritten; a taken name gets _1, _2 and so on.
        var finalOutputPath = GetUniquePath(request.OutputPath);
        var tempOutputPath = CreateTempPath(finalOutputPath);
        var workingDocxPath = CreateWorkingDocxPath("restore");

        SafeDelete(tempOutputPath);
        SafeDelete(workingDocxPath);

        try
        {
            PrepareWorkingDocx(request.ReplacedPath, workingDocxPath, replacedExtension);
            var fontValidationResult = _fontValidationService.EnsureFontsAvailable(workingDocxPath);
            ReportFontFallback(progress, request.ReplacedPath, fontValidationResult);

            using (var document = OpenEditableWorkingDocument(request.ReplacedPath, workingDocxPath, "restore"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                RestoreText(document, loadedDiff.Document.Payload, progress, request.ReplacedPath, cancellationToken);
                RestoreImages(document, loadedDiff.Document.Payload, cancellationToken);
                // No parts are passed in as touched here, unlike in Replace, where the replacement
                // passes fill the set.
                SaveTouchedRoots(new HashSet<OpenXmlPartRootElement>(), document);
            }

            UpdateDynamicContent(workingDocxPath);
            ValidateNoBrokenFieldResults(workingDocxPath, request.ReplacedPath, "恢复");
            CommitWorkingDocument(workingDocxPath, tempOutputPath, restoredExtension);

            File.Move(tempOutputPath, finalOutputPath);

            return new FileProcessResult
            {
                OutputPath = finalOutputPath,
                DiffPath = request.DiffPath,
                BmpPath = Path.GetExtension(request.DiffPath).Equals(".bmp", StringComparison.OrdinalIgnoreCase)
                    ? request.DiffPath
                    : _diffSerializationService.GetBmpPath(request.DiffPath),
                TextOperationCount = loadedDiff.Document.Payload.Statistics.TextReplaceCount,
                ImageOperationCount = loadedDiff.Document.Payload.Statistics.ImageReplaceCount
            };
        }
        catch
        {
            SafeDelete(tempOutputPath);
            throw;
        }
        finally
        {
            SafeDelete(workingDocxPath);
        }
    }

    /// <summary>
    /// Rejects a diff made by another application name or version. It also requires the current
    /// rule file to hash to the recorded rule fingerprint, but only when a fingerprint was recorded
    /// and the diff holds text operations.
    /// </summary>
    private void ValidateRestoreCompatibility(RestoreFileRequest request, DiffDocument diff)
    {
        if (diff == null)
        {
            throw new ArgumentNullException(nameof(diff));
        }

        if (diff.App == null ||
            !string.Equals(diff.App.Name, "SELVOTEC", StringComparison.Ordinal) ||
            !string.Equals(diff.App.Version, _diffSerializationService.AppVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("差异文件程序版本与当前程序不兼容。");
        }

        // An empty fingerprint is recorded when there were no rules, and image-only diffs do not
        // depend on rules, so both cases skip the rule check.
        if (diff.RuleFile != null &&
            !string.IsNullOrWhiteSpace(diff.RuleFile.Fingerprint) &&
            DiffContainsTextOperations(diff))
        {
            if (string.IsNullOrWhiteSpace(request.CurrentRuleFilePath) || !File.Exists(request.CurrentRuleFilePath))
            {
                throw new InvalidDataException("恢复时必须提供与差异文件匹配的规则文件。");
            }

            var currentRuleFingerprint = HashUtility.ComputeFileSha256Base64(request.CurrentRuleFilePath);
            if (!string.Equals(currentRuleFingerprint, diff.RuleFile.Fingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException("当前规则文件与差异文件记录的规则指纹不匹配。");
            }
        }
    }

    /// <summary>
    /// Records a change of file name, for example when the output received a numeric suffix or a
    /// different name, as the first operation. Nothing is recorded when either name is blank or the
    /// two names are equal under ordinal comparison.
    /// </summary>
    private static void RecordFileNameChangeOperation(DiffDocument diff)
    {
        if (diff == null || diff.Payload == null)
        {
            return;
        }

        diff.Payload.Operations ??= new List<DiffOperation>();
        var sourceFileName = diff.SourceDocument == null ? null : diff.SourceDocument.FileName;
        var replacedFileName = diff.ReplacedDocument == null ? null : diff.ReplacedDocument.FileName;
        if (string.IsNullOrWhiteSpace(sourceFileName) ||
            string.IsNullOrWhiteSpace(replacedFileName) ||
            string.Equals(sourceFileName, replacedFileName, StringComparison.Ordinal))
        {
            return;
        }

        // ParagraphIndex -1 together with the "file" story shows that the operation is not located
        // inside the document body.
        diff.Payload.Operations.Insert(0, new DiffOperation
        {
            OperationId = "F000001",
            Type = "fileName",
            ObjectType = "documentFileName",
            Position = new DiffPosition
            {
                StoryType = "file",
                ContainerPath = "fileName",
                ParagraphIndex = -1
            },
            OriginalText = sourceFileName,
            WrittenText = replacedFileName
        });
    }

    private static bool DiffContainsTextOperations(DiffDocument diff)
        => diff != null && diff.Payload != null && diff.Payload.Operations != null &&
           diff.Payload.Operations.Any(item => item != null && string.Equals(item.Type, "text", StringComparison.Ordinal));

    /// <summary>
    /// Builds the mismatch message from both sides. When the diff has no replaced-document info,
    /// the expected values are empty and the algorithm defaults to SHA-256.
    /// </summary>
    private static string BuildReplacedFingerprintMismatchMessage(string replacedPath, DiffDocument diff, string currentFingerprint)
    {
        var expected = diff == null ? null : diff.ReplacedDocument;
        return string.Format(
            CultureInfo.InvariantCulture,
            "恢复输入文档与差异文件记录的替换后文档指纹不匹配。 当前文件={0}; 差异记录文件名={1}; 差异记录相对路径={2}; 指纹算法={3}; 当前指纹={4}; 期望指纹={5}",
            replacedPath ?? string.Empty,
            expected == null ? string.Empty : expected.FileName ?? string.Empty,
            expected == null ? string.Empty : expected.RelativePath ?? string.Empty,
            expected == null ? "SHA-256" : expected.FingerprintAlgorithm ?? "SHA-256",
            currentFingerprint ?? string.Empty,
            expected == null ? string.Empty : expected.Fingerprint ?? string.Empty);
    }

    private static void ValidateDiffAlgorithm(DiffDocument diff)
    {
        if (diff.Algorithm == null ||
            !string.Equals(diff.Algorithm.DiffVersion, SupportedDiffVersion, StringComparison.Ordinal) ||
            !string.Equals(diff.Algorithm.BmpCodecVersion, SupportedBmpCodecVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("差异文件算法版本不受支持。");
        }
    }

    /// <summary>
    /// Produces a writable .docx working copy. A .docx source is copied byte for byte, and a .doc
    /// source goes through the converter.
    /// </summary>
    private void PrepareWorkingDocx(string sourcePath, string workingDocxPath, string sourceExtension)
    {
        EnsureDocConversionService(sourceExtension);
        EnsureDirectoryForFile(workingDocxPath);
        if (string.Equals(sourceExtension, ".docx", StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(sourcePath, workingDocxPath, true);
        }
        else
        {
            _docConversionService.Convert(sourcePath, workingDocxPath);
        }

        EnsureWritableFile(workingDocxPath);
    }

    /// <summary>
    /// Retries only for access and I/O errors, which cover a file still locked by a converter or
    /// scanner. Attempts 1 to 4 are followed by sleeps of 150, 300, 450 and 600 ms, about 1.5 s in
    /// total, and attempt 5 has no sleep after it. Any other exception type propagates at once.
    /// </summary>
    private static WordprocessingDocument OpenEditableWorkingDocument(string sourcePath, string workingDocxPath, string stage)
    {
        Exception? lastException = null;
        for (var attempt = 1; attempt <= WorkingDocumentOpenRetryCount; attempt++)
        {
            try
            {
                EnsureWritableFile(workingDocxPath);
                return WordprocessingDocument.Open(workingDocxPath, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastException = ex;
            }
            catch (IOException ex)
            {
                lastException = ex;
            }

            if (attempt < WorkingDocumentOpenRetryCount)
            {
                Thread.Sleep(WorkingDocumentOpenRetryDelayMilliseconds * attempt);
            }
        }

        // The final error wraps the last failure and adds file snapshots, so the diagnostics do
        // not depend on a debugger.
        throw new IOException(BuildWorkingDocumentOpenFailureMessage(sourcePath, workingDocxPath, stage, lastException), lastException);
    }

    /// <summary>
    /// Mirrors PrepareWorkingDocx. A .docx target gets a plain copy, and a .doc target is converted
    /// from the working file.
    /// </summary>
    private void CommitWorkingDocument(string workingDocxPath, string targetPath, string targetExtension)
    {
        EnsureDocConversionService(targetExtension);
        EnsureDirectoryForFile(targetPath);
        if (string.Equals(targetExtension, ".docx", StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(workingDocxPath, targetPath, true);
            return;
        }

        _docConversionService.Convert(workingDocxPath, targetPath);
    }

    /// <summary>
    /// Only .doc needs the converter, so a missing converter stays harmless as long as every path
    /// is .docx.
    /// </summary>
    private void EnsureDocConversionService(string extension)
    {
        if (string.Equals(extension, ".doc", StringComparison.OrdinalIgnoreCase) && _docConversionService == null)
        {
            throw new NotSupportedException("当前配置未提供 .doc 转换能力。");
        }
    }

    /// <summary>
    /// A bare file name has an empty directory and is left alone, because CreateDirectory with an
    /// empty string would throw.
    /// </summary>
    private static void EnsureDirectoryForFile(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private void UpdateDynamicContent(string workingDocxPath)
    {
        if (_documentFieldUpdateService == null || string.IsNullOrWhiteSpace(workingDocxPath))
        {
            return;
        }

        _documentFieldUpdateService.UpdateDynamicContent(workingDocxPath);
    }

    /// <summary>
    /// Sends a warning progress event that lists the fonts the validator found missing. It reports
    /// nothing when there is no progress sink or when no fonts are missing.
    /// </summary>
    private static void ReportFontFallback(
        IProgress<FileProcessProgress>? progress,
        string filePath,
        FontValidationResult? result)
    {
        if (progress == null || result == null || result.MissingFonts == null || result.MissingFonts.Count == 0)
        {
            return;
        }

        progress.Report(new FileProcessProgress
        {
            FilePath = filePath,
            FilePercent = 0,
            Message = "检测到缺失字体: " + string.Join(", ", result.MissingFonts) +
                      "。已使用默认字体继续处理：中文/东亚=宋体，英文和数字=Times New Roman。",
            IsWarning = true
        });
    }

    /// <summary>
    /// Fails the whole operation when any paragraph text contains one of the broken-field markers,
    /// and stops collecting after 20 hits. The search is case-insensitive and does not overlap, and
    /// a missing working file skips the check.
    /// </summary>
    private static void ValidateNoBrokenFieldResults(string workingDocxPath, string sourcePath, string operationName)
    {
        if (string.IsNullOrWhiteSpace(workingDocxPath) || !File.Exists(workingDocxPath))
        {
            return;
        }

        var matches = new List<string>();
        using (var document = WordprocessingDocument.Open(workingDocxPath, false))
        {
            foreach (var part in EnumerateTextParts(document))
            {
                foreach (var target in EnumerateTextTargets(part))
                {
                    // Works on each paragraph's combined text, so a marker split across several
                    // runs is still found.
                    var state = BuildParagraphState(target);
                    if (string.IsNullOrEmpty(state.Text))
                    {
                        continue;
                    }

                    foreach (var marker in BrokenFieldResultMarkers)
                    {
                        var searchStart = 0;
                        while (searchStart < state.Text.Length)
                        {
                            var matchIndex = state.Text.IndexOf(marker, searchStart, StringComparison.OrdinalIgnoreCase);
                            if (matchIndex < 0)
                            {
                                break;
                            }

                            matches.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "[{0}] Story={1}; Container={2}; Paragraph={3}; Marker={4}; Excerpt={5}",
                                matches.Count + 1,
                                target.StoryType ?? string.Empty,
                                target.ContainerPath ?? string.Empty,
                                target.ParagraphIndex,
                                marker,
                                CreateValidationExcerpt(state.Text, matchIndex, marker.Length)));

                            // Advancing by at least one character guarantees progress even when a
                            // marker is empty, since IndexOf returns the start position for an
                            // empty string.
                            searchStart = matchIndex + Math.Max(marker.Length, 1);
                            // The 20-hit cap is checked at every loop level, so the scan stops
                            // completely rather than only leaving the innermost loop.
                            if (matches.Count >= 20)
                            {
                                break;
                            }
                        }

                        if (matches.Count >= 20)
                        {
                            break;
                        }
                    }

                    if (matches.Count >= 20)
                    {
                        break;
                    }
                }

                if (matches.Count >= 20)
                {
                    break;
                }
            }
        }

        if (matches.Count == 0)
        {
            return;
        }

        throw new InvalidDataException(string.Format(
            CultureInfo.InvariantCulture,
            "文档验证失败：检测到交叉引用/域结果错误，禁止输出当前{0}结果。源文件={1}; 工作文件={2}; 命中数={3}; 位置={4}",
            operationName ?? string.Empty,
            sourcePath ?? string.Empty,
            workingDocxPath,
            matches.Count,
            string.Join(" | ", matches)));
    }

    /// <summary>
    /// Returns up to 40 characters on each side of the match, with line breaks and tabs flattened
    /// to spaces. For example, in 200 characters of text a 5-character match at index 100 gives
    /// characters 60 to 144 with "..." on both ends. A match at index 10 starts at 0 and gets no
    /// leading "...".
    /// </summary>
    private static string CreateValidationExcerpt(string text, int index, int length)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var start = Math.Max(0, index - 40);
        var end = Math.Min(text.Length, index + length + 40);
        var excerpt = text.Substring(start, end - start)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\t", " ", StringComparison.Ordinal);
        if (start > 0)
        {
            excerpt = "..." + excerpt;
        }

        if (end < text.Length)
        {
            excerpt += "...";
        }

        return excerpt;
    }

    /// <summary>
    /// Returns the extension in its original casing, so every later comparison on it must be
    /// case-insensitive, as they are.
    /// </summary>
    private static string NormalizeWordExtension(string path)
    {
        var extension = Path.GetExtension(path) ?? string.Empty;
        if (!extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("当前版本仅支持 .doc 与 .docx 文档。");
        }

        return extension;
    }

    private static DiffDocumentInfo BuildDocumentInfo(string filePath, string rootDirectory)
    {
        return BuildDocumentInfo(filePath, rootDirectory, filePath);
    }

    /// <summary>
    /// The fingerprint path and the logical path can differ, so a temp file can be hashed while the
    /// diff records the final name. A blank logical path falls back to the fingerprint path.
    /// </summary>
    private static DiffDocumentInfo BuildDocumentInfo(string fingerprintSourcePath, string rootDirectory, string logicalPath)
    {
        var actualPath = string.IsNullOrWhiteSpace(logicalPath) ? fingerprintSourcePath : logicalPath;
        var relativePath = actualPath;
        // A relative path is computed only when the root folder exists. If that computation
        // throws, the file name alone is used; if there is no usable root, the full path is kept.
        if (!string.IsNullOrWhiteSpace(rootDirectory) && Directory.Exists(rootDirectory))
        {
            try
            {
                relativePath = PathUtility.GetRelativePath(rootDirectory, actualPath);
            }
            catch
            {
                relativePath = Path.GetFileName(actualPath);
            }
        }

        return new DiffDocumentInfo
        {
            FileName = Path.GetFileName(actualPath),
            RelativePath = relativePath,
            Extension = Path.GetExtension(actualPath),
            FingerprintAlgorithm = "SHA-256",
            Fingerprint = HashUtility.ComputeFileSha256Base64(fingerprintSourcePath)
        };
    }

    /// <summary>
    /// Chooses the rule fingerprint in three ways. A saved rule file hashes its bytes. With no file
    /// and no effective rules, both name and fingerprint are empty, which later turns off the
    /// restore rule check. With no file but some rules, the compact JSON of the whole rule file is
    /// hashed, including rules that were filtered out.
    /// </summary>
    private static DiffRuleFileInfo BuildRuleFileInfo(string ruleFilePath, RuleFile ruleFile, IList<RuleDefinition> effectiveRules)
    {
        var fileName = string.IsNullOrWhiteSpace(ruleFilePath) ? "unsaved.rule" : Path.GetFileName(ruleFilePath);
        string fingerprint;
        if (!string.IsNullOrWhiteSpace(ruleFilePath) && File.Exists(ruleFilePath))
        {
            fingerprint = HashUtility.ComputeFileSha256Base64(ruleFilePath);
        }
        else if (effectiveRules == null || effectiveRules.Count == 0)
        {
            fileName = string.Empty;
            fingerprint = string.Empty;
        }
        else
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(ruleFile ?? new RuleFile(), Newtonsoft.Json.Formatting.None);
            fingerprint = HashUtility.ComputeSha256Base64(json);
        }

        return new DiffRuleFileInfo
        {
            FileName = fileName,
            Version = ruleFile == null ? "1.0" : ruleFile.Version ?? "1.0",
            FingerprintAlgorithm = "SHA-256",
            Fingerprint = fingerprint
        };
    }

    /// <summary>
    /// Yields names such as report.tmp-&lt;32 hex digits&gt;.docx. The original extension is kept
    /// at the end, and the folder is created when needed.
    /// </summary>
    private static string CreateTempPath(string finalPath)
    {
        var directory = Path.GetDirectoryName(finalPath) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var baseName = Path.GetFileNameWithoutExtension(finalPath);
        var extension = Path.GetExtension(finalPath);
        return Path.Combine(directory, string.Format("{0}.tmp-{1}{2}", baseName, Guid.NewGuid().ToString("N"), extension));
    }

    /// <summary>
    /// Each call gets a fresh GUID file under a per-operation subfolder of the system temp path, so
    /// parallel runs never share a working file.
    /// </summary>
    private static string CreateWorkingDocxPath(string prefix)
    {
        var workingRoot = Path.Combine(Path.GetTempPath(), "SELVOTEC", "processing", prefix ?? "document");
        Directory.CreateDirectory(workingRoot);
        return Path.Combine(workingRoot, Guid.NewGuid().ToString("N") + ".docx");
    }

    /// <summary>
    /// Clears only the read-only flag and keeps all other attributes. A missing file is ignored,
    /// because the caller decides when the file must exist.
    /// </summary>
    private static void EnsureWritableFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Tries numbered suffixes from _1 upward until a name is free. For example, if report.docx and
    /// report_1.docx exist, the result is report_2.docx. Only this one path is checked.
    /// </summary>
    private static string GetUniquePath(string requestedPath)
    {
        if (!File.Exists(requestedPath))
        {
            return requestedPath;
        }

        var directory = Path.GetDirectoryName(requestedPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(requestedPath);
        var extension = Path.GetExtension(requestedPath);
        var index = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(directory, string.Format("{0}_{1}{2}", baseName, index, extension));
            index++;
        }
        while (File.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Increments one suffix until the output, diff and derived BMP names are all free together.
    /// For example, if only out.diff exists, all three move to _1, even though out.docx was free.
    /// </summary>
    private ReplacementOutputPaths GetUniqueReplacementOutputPaths(string requestedOutputPath, string requestedDiffPath)
    {
        var outputDirectory = Path.GetDirectoryName(requestedOutputPath) ?? string.Empty;
        var diffDirectory = Path.GetDirectoryName(requestedDiffPath) ?? string.Empty;
        var outputBaseName = Path.GetFileNameWithoutExtension(requestedOutputPath);
        var diffBaseName = Path.GetFileNameWithoutExtension(requestedDiffPath);
        var outputExtension = Path.GetExtension(requestedOutputPath);
        var diffExtension = Path.GetExtension(requestedDiffPath);

        var suffixIndex = 0;
        while (true)
        {
            var suffix = suffixIndex == 0
                ? string.Empty
                : "_" + suffixIndex.ToString(CultureInfo.InvariantCulture);
            var outputPath = Path.Combine(outputDirectory, outputBaseName + suffix + outputExtension);
            var diffPath = Path.Combine(diffDirectory, diffBaseName + suffix + diffExtension);
            var bmpPath = _diffSerializationService.GetBmpPath(diffPath);

            if (!File.Exists(outputPath) && !File.Exists(diffPath) && !File.Exists(bmpPath))
            {
                return new ReplacementOutputPaths
                {
                    OutputPath = outputPath,
                    DiffPath = diffPath,
                    BmpPath = bmpPath
                };
            }

            suffixIndex++;
        }
    }

    /// <summary>
    /// Swallows every error, so cleanup in catch and finally blocks never hides the exception that
    /// triggered it.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one line of stage, paths, attempt count, file snapshots and the last exception, for
    /// the IOException raised after all retries fail.
    /// </summary>
    private static string BuildWorkingDocumentOpenFailureMessage(
        string sourcePath,
        string workingDocxPath,
        string stage,
        Exception? exception)
    {
        var builder = new StringBuilder();
        builder.Append("无法以可编辑方式打开临时工作副本。");
        builder.Append(" 阶段=").Append(stage ?? string.Empty);
        builder.Append("; 源文件=").Append(sourcePath ?? string.Empty);
        builder.Append("; 临时工作文件=").Append(workingDocxPath ?? string.Empty);
        builder.Append("; 尝试次数=").Append(WorkingDocumentOpenRetryCount.ToString(CultureInfo.InvariantCulture));
        AppendFileSnapshot(builder, "源文件", sourcePath);
        AppendFileSnapshot(builder, "临时工作文件", workingDocxPath);
        if (exception != null)
        {
            builder.Append("; 最近异常=").Append(exception.GetType().FullName)
                .Append(": ").Append(exception.Message);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Appends existence, size, attributes, read-only state, last write times (local and UTC) and a
    /// SHA-256. If reading any of these fails, the values already appended stay and a failure note
    /// follows them, so the snapshot itself never throws.
    /// </summary>
    private static void AppendFileSnapshot(StringBuilder builder, string label, string path)
    {
        if (builder == null || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                builder.Append("; ").Append(label).Append("存在=否");
                return;
            }

            var info = new FileInfo(path);
            builder.Append("; ").Append(label).Append("存在=是");
            builder.Append("; ").Append(label).Append("大小=")
                .Append(info.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append("; ").Append(label).Append("属性=")
                .Append(info.Attributes.ToString());
            builder.Append("; ").Append(label).Append("只读=")
                .Append(info.IsReadOnly ? "是" : "否");
            builder.Append("; ").Append(label).Append("最后写入时间=")
                .Append(info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            builder.Append("; ").Append(label).Append("最后写入时间(UTC)=")
                .Append(info.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            builder.Append("; ").Append(label).Append("SHA256=")
                .Append(HashUtility.ComputeFileSha256Base64(path));
        }
        catch (Exception ex)
        {
            builder.Append("; ").Append(label).Append("快照失败=")
                .Append(ex.GetType().FullName)
                .Append(": ")
                .Append(ex.Message);
        }
    }

}
