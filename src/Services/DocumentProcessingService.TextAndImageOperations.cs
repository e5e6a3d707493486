/*
 * Replaces rule matches in a Word document's text with width-fitted text and adds seeded noise to
 * its embedded images, recording each change as a DiffOperation in the payload. The restore
 * methods read those records back to undo the changes. Text replacement walks every paragraph
 * target of every text part, applies each rule in list order, and adds the root of any part it
 * changed to the caller's touchedRoots set. Text restore replays the recorded text operations
 * newest first, locating each paragraph by exact key and then by scope fallback, and saves the
 * part root after every rewrite. Image processing caches results by relation key, so an image part
 * referenced several times is transformed once. Image restore skips relation keys it has already
 * written.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;
#nullable enable
namespace SELVOTEC.Core.Services;
public partial class DocumentProcessingService : IDocumentProcessingService
{
    /// <summary>
    /// Rules run in list order on each paragraph, so a later rule matches against text already
    /// changed by earlier rules. Operation ids restart at T000001 on every call and do not count
    /// text operations already in the payload.
    /// </summary>
    private static void ProcessTextReplacements(WordprocessingDocument document, IList<RuleDefinition> rules, DiffPayload payload, ISet<OpenXmlPartRootElement> touchedRoots, IProgress<FileProcessProgress>? progress, string filePath, CancellationToken cancellationToken)
    {
        var operationIndex = 1;
        foreach (var part in EnumerateTextParts(document))
        {
            var paragraphTargets = EnumerateTextTargets(part).ToList();
            for (var paragraphIndex = 0; paragraphIndex < paragraphTargets.Count; paragraphIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = paragraphTargets[paragraphIndex];
                var changed = false;
                for (var ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
                {
                    var rule = rules[ruleIndex];
                    // The percentage follows the rule index and is capped at 99. For example, with
                    // 3 rules the reports read 0, 33 and 66 for each paragraph, and only the final
                    // report reaches 100. Both text counts are the number of text operations
                    // recorded so far.
                    progress?.Report(new FileProcessProgress
                    {
                        FilePath = filePath,
                        FilePercent = rules.Count == 0 ? 100 : Math.Min(99, ruleIndex * 100 / rules.Count),
                        CurrentRuleId = rule.Id,
                        CurrentRuleName = rule.Name,
                        CurrentFileTextCount = payload.Operations.Count(item => string.Equals(item.Type, "text", StringComparison.Ordinal)),
                        TotalTextCount = payload.Operations.Count(item => string.Equals(item.Type, "text", StringComparison.Ordinal)),
                        Message = "正在替换规则 " + (rule.Name ?? rule.Id ?? "-")
                    });
                    // The state is rebuilt for every rule so that matching sees the paragraph as
                    // left by the previous rule's rewrites. Empty paragraphs produce no matches
                    // and no operations.
                    var state = BuildParagraphState(target);
                    if (string.IsNullOrEmpty(state.Text))
                    {
                        continue;
                    }
                    var matches = FindMatches(state, rule);
                    if (matches.Count == 0)
                    {
                        continue;
                    }
                    // Hits are rewritten from last to first. With matches ordered by start, a
                    // rewrite then cannot shift the offsets of hits not yet handled, because all
                    // those hits come earlier in the paragraph.
                    for (var hitIndex = matches.Count - 1; hitIndex >= 0; hitIndex--)
                    {
                        var match = matches[hitIndex];
                        // The position is taken from the state before this hit is rewritten, so it
                        // describes where the original text sat.
                        var position = BuildTextPosition(state, match);
                        var originalWidth = DisplayWidthUtility.Measure(match.OriginalText);
                        // The written text keeps the display width of the matched text: a longer
                        // replacement is cut and a shorter one is padded. For example, if the
                        // match measures 4 and the replacement measures 6, the replacement is
                        // truncated to width 4 and Truncated is true; if the replacement measures
                        // 2, it is padded to 4 and PaddingApplied is true.
                        var writtenText = DisplayWidthUtility.PadToWidth(DisplayWidthUtility.TruncateToWidth(match.ReplacementTemplateResult, originalWidth, out var truncated), originalWidth, out var paddingApplied);
                        RewriteRange(state, match.StartIndex, match.Length, writtenText, true);
                        // The paragraph is read again after this single hit, so the recorded
                        // length and hash describe the text right after this operation. They do
                        // not describe the paragraph's final text.
                        var updatedState = BuildParagraphState(target);
                        position.ParagraphTextLength = updatedState.Text?.Length ?? 0;
                        position.ParagraphTextHash = BuildParagraphContentHash(updatedState.Text);
                        payload.Operations.Add(new DiffOperation
                        {
                            OperationId = "T" + operationIndex.ToString("000000"),
                            Type = "text",
                            ObjectType = DetermineTextObjectType(target, state, match, position),
                            Position = position,
                            Rule = new DiffRuleHitInfo
                            {
                                Id = rule.Id,
                                Name = rule.Name,
                                MatchMode = rule.MatchMode == RuleMatchMode.RegularExpression ? "regex" : "plain",
                                Pattern = rule.SearchText,
                                HitIndex = matches.Count - hitIndex
                            },
                            OriginalText = match.OriginalText,
                            ReplacementTemplateResult = match.ReplacementTemplateResult,
                            WrittenText = writtenText,
                            DisplayWidthOriginal = originalWidth,
                            DisplayWidthWritten = DisplayWidthUtility.Measure(writtenText),
                            Truncated = truncated,
                            PaddingApplied = paddingApplied
                        });
                        // The counter advances per hit, not per rule or paragraph, so every text
                        // operation in one call gets a distinct id.
                        operationIndex++;
                        changed = true;
                    }
                }
                // Parts are only added to touchedRoots when some rule actually rewrote one of
                // their paragraphs; adding the same root again leaves the set unchanged.
                if (changed)
                {
                    touchedRoots.Add(part.Root);
                }
            }
        }
        // A final report at 100 percent is sent even when no paragraphs or rules produced
        // anything.
        progress?.Report(new FileProcessProgress
        {
            FilePath = filePath,
            FilePercent = 100,
            TotalTextCount = payload.Operations.Count(item => string.Equals(item.Type, "text", StringComparison.Ordinal)),
            CurrentFileTextCount = payload.Operations.Count(item => string.Equals(item.Type, "text", StringComparison.Ordinal)),
            Message = "文本替换完成"
        });
    }

    /// <summary>
    /// Undoes text operations newest first, so each record is applied to text in the state it had
    /// just after that operation was written. Any operation that cannot be located throws
    /// InvalidDataException, and operations already restored in this call stay written.
    /// </summary>
    private static void RestoreText(WordprocessingDocument document, DiffPayload payload, IProgress<FileProcessProgress>? progress, string filePath, CancellationToken cancellationToken)
    {
        var paragraphTargets = EnumerateTextParts(document).SelectMany(EnumerateTextTargets).ToList();
        // ToDictionary throws if two paragraph targets produce the same lookup key, with keys
        // compared case-insensitively.
        var targetLookup = paragraphTargets.ToDictionary(target => BuildParagraphLookupKey(target.StoryType, target.ContainerPath, target.ParagraphIndex), target => target, StringComparer.OrdinalIgnoreCase);
        // Targets are grouped by scope (story type plus container path) so that the fallback can
        // search the other paragraphs of the same container when the exact paragraph index no
        // longer fits.
        var targetsByScope = paragraphTargets.GroupBy(target => BuildParagraphScopeKey(target.StoryType, target.ContainerPath), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        // Reverse gives the opposite of the order in which the operations were recorded.
        var operations = payload.Operations.Where(item => string.Equals(item.Type, "text", StringComparison.Ordinal)).Reverse().ToList();
        for (var operationIndex = 0; operationIndex < operations.Count; operationIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var operation = operations[operationIndex];
            var exactKey = BuildParagraphLookupKey(operation.Position.StoryType, operation.Position.ContainerPath, operation.Position.ParagraphIndex);
            var scopeKey = BuildParagraphScopeKey(operation.Position.StoryType, operation.Position.ContainerPath);
            ParagraphTarget? target = null;
            ParagraphState? state = null;
            TextRange? range = null;
            string? actualWritten = null;
            ParagraphState? exactState = null;
            // The paragraph at the recorded index is used only when the operation resolves inside
            // it and ShouldTrustExactRestoreCandidate accepts the resolved range; otherwise the
            // scope fallback is tried.
            if (targetLookup.TryGetValue(exactKey, out var exactTarget))
            {
                exactState = BuildParagraphState(exactTarget);
                if (TryResolveOperationInParagraph(exactState, operation, out range, out actualWritten) && ShouldTrustExactRestoreCandidate(operation, exactState, range))
                {
                    target = exactTarget;
                    state = exactState;
                }
            }
            if (target == null || state == null)
            {
                // The fallback failure is reported in one of three ways: several candidate
                // paragraphs in the scope, no paragraph at the exact key, or the exact paragraph's
                // text not matching the record.
                if (!TryResolveRestoreTargetFallback(targetsByScope, scopeKey, operation, out target, out state, out range, out actualWritten, out var hasMultipleCandidates))
                {
                    if (hasMultipleCandidates)
                    {
                        throw new InvalidDataException("恢复失败：同一容器内定位到多个候选段落。 " + BuildRestoreOperationContext(operation, exactKey, exactState));
                    }
                    if (exactState == null)
                    {
                        throw new InvalidDataException("恢复失败：未找到匹配的文本位置。 " + BuildRestoreOperationContext(operation, exactKey, null));
                    }
                    throw new InvalidDataException("恢复失败：当前位置文本与记录不匹配，且未找到可回退段落。 " + BuildRestoreOperationContext(operation, exactKey, exactState) + "; 记录写入文本=" + operation.WrittenText + "; 当前文本=" + ExtractTextRange(exactState, TryCreateDiagnosticRange(exactState, operation)));
                }
            }
            // The resolved range is overwritten with the recorded original text, and a null
            // original restores as an empty string. Either the exact branch or a successful
            // fallback has set target, state and range at this point.
            RewriteRange(state!, range!.StartIndex, range.Length, operation.OriginalText ?? string.Empty, false);
            // The part root is saved after every single operation, not once at the end.
            target!.PartContext.Root.Save();
            // Progress follows completed operations; for example, with 4 operations the reports
            // read 25, 50, 75 and 100.
            progress?.Report(new FileProcessProgress
            {
                FilePath = filePath,
                FilePercent = operations.Count == 0 ? 100 : Math.Min(100, (operationIndex + 1) * 100 / operations.Count),
                CurrentRuleId = operation.Rule?.Id,
                CurrentRuleName = operation.Rule?.Name,
                CurrentFileTextCount = operationIndex + 1,
                TotalTextCount = operations.Count,
                Message = "正在恢复文本操作 " + operation.OperationId
            });
        }
    }

    /// <summary>
    /// Image operation ids continue after the image operations already in the payload, so a payload
    /// holding 2 of them starts this call at I000003. Images whose extension is in neither
    /// supported list are skipped and get no operation.
    /// </summary>
    private static void ProcessImageReplacements(WordprocessingDocument document, DiffPayload payload, int? fixedImageSeed, CancellationToken cancellationToken)
    {
        var operationIndex = payload.Operations.Count(item => string.Equals(item.Type, "image", StringComparison.Ordinal)) + 1;
        var processedImages = new Dictionary<string, ProcessedImageResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in EnumerateImageParts(document))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The extension is lower-cased, and a null from GetExtension becomes empty, which
            // matches neither supported list.
            var extension = (Path.GetExtension(image.PartUri) ?? string.Empty).ToLowerInvariant();
            var supportedRasterImage = SupportedRasterExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            var supportedNonBitmapImage = SupportedNonBitmapExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
            if (!supportedRasterImage && !supportedNonBitmapImage)
            {
                continue;
            }
            // Each relation key is processed once. Later occurrences reuse the cached result, so
            // they record the same seed and image data without writing the part again.
            if (!processedImages.TryGetValue(image.RelationKey, out var processed))
            {
                processed = supportedRasterImage
                    ? ProcessBitmapImage(image, extension, fixedImageSeed)
                    : ProcessNonBitmapImage(image, extension, fixedImageSeed);
                processedImages[image.RelationKey] = processed;
            }
            payload.Operations.Add(new DiffOperation
            {
                OperationId = "I" + operationIndex.ToString("000000"),
                Type = "image",
                ObjectType = image.ObjectType,
                ContainerKind = image.ContainerKind,
                EmbeddedProgramId = image.EmbeddedProgramId,
                EmbeddedPackageExtension = image.EmbeddedPackageExtension,
                Position = new DiffPosition
                {
                    StoryType = image.StoryType,
                    ContainerPath = image.ContainerPath,
                    ParagraphIndex = 0,
                    StartRunIndex = 0,
                    StartCharOffset = 0,
                    EndRunIndex = 0,
                    EndCharOffset = 0,
                    ObjectIndex = image.ObjectIndex
                },
                SourceKind = processed.SourceKind,
                OriginalImage = processed.OriginalImage,
                ConvertedBitmapImage = processed.ConvertedBitmapImage,
                NewImage = processed.NewImage,
                Seed = processed.Seed,
                NoiseSummary = new DiffNoiseSummary { ModifiedPixelRatio = processed.ModifiedPixelRatio },
                Layout = image.Layout
            });
            operationIndex++;
        }
    }

    /// <summary>
    /// Decodes the original bytes, adds seeded noise, re-encodes the result in the format named by
    /// the original extension, and writes it back into the image part. The original bytes are kept
    /// in the returned result for restore.
    /// </summary>
    private static ProcessedImageResult ProcessBitmapImage(ImageContext image, string extension, int? fixedImageSeed)
    {
        var originalBytes = ReadImageBytes(image.ImagePart);
        var containerIdentity = image.ContainerPath ?? image.PartUri ?? image.RelationKey;
        // A fixed seed is combined with the container identity, so images in different containers
        // get different but repeatable seeds. The identity is the container path, else the part
        // URI, else the relation key; with no fixed seed a random one is used.
        var imageSeed = fixedImageSeed.HasValue ? DeriveFixedSeed(fixedImageSeed.Value, containerIdentity) : CreateRandomSeed();
        using var originalStream = new MemoryStream(originalBytes);
        using var sourceImage = System.Drawing.Image.FromStream(originalStream, useEmbeddedColorManagement: true, validateImageData: true);
        using var bitmap = new System.Drawing.Bitmap(sourceImage);
        var ratio = ApplyNoise(bitmap, imageSeed);
        var newImageData = CreateBitmapImageData(bitmap, extension);
        // The original record keeps the untouched bytes, labelled with the dimensions of the
        // decoded bitmap.
        var originalImageData = CreateDiffImageData(extension, bitmap.Width, bitmap.Height, originalBytes);
        WriteImageData(image, Convert.FromBase64String(newImageData.Data), newImageData.Format);
        return new ProcessedImageResult
        {
            SourceKind = "bitmap",
            OriginalImage = originalImageData,
            NewImage = newImageData,
            ModifiedPixelRatio = ratio,
            Seed = imageSeed
        };
    }

    /// <summary>
    /// Non-bitmap images are first rasterized into a target format, and noise is applied to that
    /// raster. The noisy raster replaces the part content, while the original bytes and the clean
    /// raster are both kept in the result.
    /// </summary>
    private static ProcessedImageResult ProcessNonBitmapImage(ImageContext image, string extension, int? fixedImageSeed)
    {
        var originalBytes = ReadImageBytes(image.ImagePart);
        var containerIdentity = image.ContainerPath ?? image.PartUri ?? image.RelationKey;
        var imageSeed = fixedImageSeed.HasValue ? DeriveFixedSeed(fixedImageSeed.Value, containerIdentity) : CreateRandomSeed();
        var targetFormat = GetNonBitmapTargetFormat(image);
        var convertedBitmap = RasterizeNonBitmapImage(image, extension, originalBytes, targetFormat);
        using var convertedStream = new MemoryStream(Convert.FromBase64String(convertedBitmap.Data));
        using var bitmapSource = System.Drawing.Image.FromStream(convertedStream, useEmbeddedColorManagement: true, validateImageData: true);
        using var bitmap = new System.Drawing.Bitmap(bitmapSource);
        var ratio = ApplyNoise(bitmap, imageSeed);
        var newImageData = CreateBitmapImageData(bitmap, targetFormat);
        WriteImageData(image, Convert.FromBase64String(newImageData.Data), newImageData.Format);
        return new ProcessedImageResult
        {
            SourceKind = "nonBitmap",
            OriginalImage = CreateDiffImageData(extension, convertedBitmap.WidthPx, convertedBitmap.HeightPx, originalBytes),
            ConvertedBitmapImage = convertedBitmap,
            NewImage = newImageData,
            ModifiedPixelRatio = ratio,
            Seed = imageSeed
        };
    }

    /// <summary>
    /// Restores recorded image operations newest first, writing each relation key at most once. It
    /// throws on a missing position, an unresolved image, a layout mismatch, a content mismatch
    /// unless verification was waived, or missing source data.
    /// </summary>
    private static void RestoreImages(WordprocessingDocument document, DiffPayload payload, CancellationToken cancellationToken)
    {
        var images = EnumerateImageParts(document).ToList();
        var imageBase64Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var processedRelations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var operation in payload.Operations.Where(item => string.Equals(item.Type, "image", StringComparison.Ordinal)).Reverse().ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (operation.Position == null || string.IsNullOrWhiteSpace(operation.Position.ContainerPath))
            {
                throw new InvalidDataException("图像恢复缺少位置。");
            }
            // Restored relation keys and the base64 cache are passed along so that candidate
            // scoring can take earlier restores into account.
            var candidate = ResolveImageRestoreTarget(images, operation, imageBase64Cache, processedRelations);
            if (candidate == null || candidate.Image == null)
            {
                throw new InvalidDataException("未找到可恢复的图像容器。 " + BuildImageRestoreContext(operation, null, images.Count));
            }
            var image = candidate.Image;
            // A shared image part referenced by several operations is written only for the first
            // of them reached, which is the newest recorded.
            if (processedRelations.Contains(image.RelationKey))
            {
                continue;
            }
            if (operation.Layout != null && !candidate.LayoutMatches)
            {
                throw new InvalidDataException("图像恢复失败：当前图像布局与记录不匹配。 " + BuildImageRestoreContext(operation, candidate, images.Count));
            }
            // The current part content, as base64, must equal the recorded noisy image exactly,
            // unless the structural fallback waived the check. The cache avoids encoding the same
            // image more than once.
            if (operation.NewImage != null && !candidate.SkipContentVerification && !string.Equals(GetImageDataBase64(image, imageBase64Cache), operation.NewImage.Data, StringComparison.Ordinal))
            {
                throw new InvalidDataException("图像恢复失败：当前图像内容与记录不匹配。 " + BuildImageRestoreContext(operation, candidate, images.Count));
            }
            // For non-bitmap sources, restore writes the clean rasterized image, not the original
            // non-bitmap bytes. The part therefore still holds a bitmap afterwards.
            var imageData = string.Equals(operation.SourceKind, "nonBitmap", StringComparison.OrdinalIgnoreCase)
                ? operation.ConvertedBitmapImage
                : operation.OriginalImage;
            if (imageData == null || string.IsNullOrWhiteSpace(imageData.Data))
            {
                throw new InvalidDataException("图像恢复缺少原始图像数据。");
            }
            WriteImageData(image, Convert.FromBase64String(imageData.Data), imageData.Format);
            processedRelations.Add(image.RelationKey);
        }
    }

    /// <summary>
    /// Returns null for empty inputs. Otherwise it tries the best candidate in the recorded story
    /// and container first, then the structural fallback for that candidate, then a ranking over
    /// all images whose Rank is negative, and finally the structural search.
    /// </summary>
    private static ImageRestoreCandidate? ResolveImageRestoreTarget(IList<ImageContext> images, DiffOperation operation, IDictionary<string, string> imageBase64Cache, ISet<string> processedRelations)
    {
        if (images == null || images.Count == 0 || operation == null || operation.Position == null)
        {
            return null;
        }
        // Candidates that share story type and container path are scored first, with content match
        // ranked above layout, signature, policy, container path and object index.
        var exactScored = images
            .Where(image => string.Equals(image.StoryType, operation.Position.StoryType, StringComparison.OrdinalIgnoreCase)
                && string.Equals(image.ContainerPath, operation.Position.ContainerPath, StringComparison.OrdinalIgnoreCase))
            .Select(image => BuildImageRestoreCandidate(image, operation, imageBase64Cache, processedRelations))
            .OrderByDescending(item => item.ContentMatches)
            .ThenByDescending(item => item.LayoutMatches)
            .ThenByDescending(item => item.SignatureMatches)
            .ThenByDescending(item => item.PolicyMatches)
            .ThenByDescending(item => item.ContainerPathMatches)
            .ThenByDescending(item => item.ObjectIndexMatches)
            .FirstOrDefault();
        if (exactScored != null && exactScored.ContentMatches)
        {
            return exactScored;
        }
        if (CanUseStructuralImageRestoreFallback(exactScored, operation, true))
        {
            // Accepting the candidate on structure alone sets SkipContentVerification, so
            // RestoreImages does not reject it for content that differs from the recorded new
            // image.
            exactScored!.SkipContentVerification = true;
            return exactScored;
        }
        // Among the ranked candidates, ObjectIndex and then container path are only late
        // tie-breakers after the match flags and Rank.
        var ranked = images
            .Select(image => BuildImageRestoreCandidate(image, operation, imageBase64Cache, processedRelations))
            .Where(candidate => candidate.Rank < 0)
            .OrderByDescending(item => item.ContentMatches)
            .ThenByDescending(item => item.LayoutMatches)
            .ThenByDescending(item => item.SignatureMatches)
            .ThenByDescending(item => item.PolicyMatches)
            .ThenByDescending(item => item.Rank)
            .ThenBy(item => item.Image.ObjectIndex)
            .ThenBy(item => item.Image.ContainerPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no ranked candidate, the structural search is tried, and if it finds nothing the
        // best exact-scope candidate is returned even though its content did not match.
        if (ranked.Count == 0)
        {
            return ResolveStructuralImageRestoreTarget(images, operation, imageBase64Cache, processedRelations) ?? exactScored;
        }
        var top = ranked[0];
        // Two candidates that are equal on the match flags and Rank count as ambiguous and throw,
        // even though the ObjectIndex and container path ordering would have placed one of them
        // first.
        if (ranked.Any(item => !ReferenceEquals(item, top)
            && item.ContentMatches == top.ContentMatches
            && item.LayoutMatches == top.LayoutMatches
            && item.SignatureMatches == top.SignatureMatches
            && item.PolicyMatches == top.PolicyMatches
            && item.Rank == top.Rank))
        {
            throw new InvalidDataException("图像恢复失败：存在多个等价候选图像，无法唯一定位。 " + BuildImageRestoreContext(operation, top, images.Count));
        }
        return top;
    }
}
