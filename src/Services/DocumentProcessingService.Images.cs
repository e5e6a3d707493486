/*
 * Finds which image in a WordprocessingML package a diff operation refers to, turns non-bitmap
 * images into bitmaps, and writes new image bytes back into the package.
 * BuildImageRestoreCandidate scores each ImageContext against the operation on story, container
 * kind, embedded program and package, object type, layout, content, path and index.
 * ResolveStructuralImageRestoreTarget and CanUseStructuralImageRestoreFallback then decide from
 * those flags. Rasterizing runs RasterizeNonBitmapImage → CreateNonBitmapPreview →
 * CreateLayoutBitmap → CreateBitmapImageData, sized from layout EMU values. WriteImageData
 * replaces the image part when its extension doesn't fit the target format, keeping the
 * relationship id, and then overwrites the part's stream.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using SELVOTEC.Core.Models;
using Svg;
using System.Text;

namespace SELVOTEC.Core.Services
{
public partial class DocumentProcessingService : IDocumentProcessingService
{
    /// <summary>
    /// Picks the one image an operation maps to by structure alone. Candidates that pass every hard
    /// filter are ordered by closest object index, then exact object type, then longest shared
    /// container path, then lowest index and part URI. For example, a candidate at distance 0 beats
    /// one at distance 1 even if the farther one has an exact path.
    /// </summary>
    private static ImageRestoreCandidate ResolveStructuralImageRestoreTarget(
        IList<ImageContext> images,
        DiffOperation operation,
        IDictionary<string, string> imageBase64Cache,
        ISet<string> processedRelations)
    {
        // ContentMatches is left out of this filter: the candidate is picked by structure, so an
        // image whose bytes differ from the operation's new image data still qualifies.
        var candidates = images
            .Select(image => BuildImageRestoreCandidate(image, operation, imageBase64Cache, processedRelations))
            .Where(candidate =>
                !candidate.IsProcessed &&
                candidate.StoryMatches &&
                candidate.ContainerKindMatches &&
                candidate.EmbeddedProgramMatches &&
                candidate.EmbeddedPackageMatches &&
                candidate.ObjectTypeCompatible &&
                candidate.LayoutMatches)
            .OrderBy(candidate => candidate.ObjectIndexDistance)
            .ThenByDescending(candidate => candidate.ObjectTypeMatches)
            .ThenByDescending(candidate => candidate.PathSimilarity)
            .ThenBy(candidate => candidate.Image.ObjectIndex)
            .ThenBy(candidate => candidate.Image.PartUri, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When no image passes the filters, null lets the caller choose another route.
        if (candidates.Count == 0)
        {
            return null;
        }

        // Any second candidate equal to the top one on all four leading sort keys means the choice
        // would be a guess, so the method throws instead of picking one. As a result the part URI
        // key never decides which image is returned.
        var top = candidates[0];
        var second = candidates.FirstOrDefault(candidate =>
            !ReferenceEquals(candidate, top) &&
            candidate.ObjectIndexDistance == top.ObjectIndexDistance &&
            candidate.ObjectTypeMatches == top.ObjectTypeMatches &&
            candidate.PathSimilarity == top.PathSimilarity &&
            candidate.Image.ObjectIndex == top.Image.ObjectIndex);
        if (second != null)
        {
            throw new InvalidDataException(
                "图像恢复失败：存在多个结构等价候选图像，无法唯一定位。 " +
                BuildImageRestoreContext(operation, top, images.Count));
        }

        // Tells the caller not to require matching bytes, since the content flag was left out of
        // the filter.
        top.SkipContentVerification = true;
        return top;
    }

    /// <summary>
    /// Decides whether a candidate may still be used without a content match. It must be VML-like
    /// and pass all six structural flags. Then it must either come from an exact path lookup, sit
    /// within 2 objects of the expected index, or share at least four leading path segments (100
    /// points each, so 400). Example: distance 3 with similarity 300 is refused.
    /// </summary>
    private static bool CanUseStructuralImageRestoreFallback(
        ImageRestoreCandidate candidate,
        DiffOperation operation,
        bool exactPath)
    {
        if (candidate == null || candidate.Image == null || operation == null)
        {
            return false;
        }

        if (!IsVmlRestoreCandidate(candidate, operation))
        {
            return false;
        }

        if (!candidate.StoryMatches ||
            !candidate.ContainerKindMatches ||
            !candidate.EmbeddedProgramMatches ||
            !candidate.EmbeddedPackageMatches ||
            !candidate.ObjectTypeCompatible ||
            !candidate.LayoutMatches)
        {
            return false;
        }

        if (exactPath)
        {
            return true;
        }

        // With no expected index the distance is 0, so this check accepts.
        if (candidate.ObjectIndexDistance <= 2)
        {
            return true;
        }

        return candidate.PathSimilarity >= 400;
    }

    /// <summary>
    /// One hit among four tests is enough: either side's container kind is vmlPicture or
    /// embeddedObject, or either side's path contains a pict or object step.
    /// </summary>
    private static bool IsVmlRestoreCandidate(ImageRestoreCandidate candidate, DiffOperation operation)
    {
        var operationContainerPath = operation?.Position?.ContainerPath;
        if (!IsVmlImageContainerKind(candidate.Image.ContainerKind) &&
            !IsVmlImageContainerKind(operation?.ContainerKind) &&
            !IsVmlLikeContainerPath(candidate.Image.ContainerPath) &&
            !IsVmlLikeContainerPath(operationContainerPath))
        {
            return false;
        }

        return true;
    }

    private static bool IsVmlImageContainerKind(string containerKind)
    {
        return string.Equals(containerKind, "vmlPicture", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(containerKind, "embeddedObject", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes every match flag and score for one image without filtering. Empty or whitespace
    /// expected values count as a match, so a field the operation leaves unset doesn't narrow the
    /// search.
    /// </summary>
    private static ImageRestoreCandidate BuildImageRestoreCandidate(
        ImageContext image,
        DiffOperation operation,
        IDictionary<string, string> imageBase64Cache,
        ISet<string> processedRelations)
    {
        var expectedStoryType = operation.Position?.StoryType;
        var expectedObjectType = operation.ObjectType;
        var expectedLayout = operation.Layout;
        var expectedData = operation.NewImage?.Data;
        var expectedPath = operation.Position?.ContainerPath;
        int? expectedObjectIndex = operation.Position?.ObjectIndex;
        var expectedContainerKind = operation.ContainerKind;
        var expectedProgramId = operation.EmbeddedProgramId;
        // Package extensions are normalized on both sides before comparing.
        var expectedPackageExtension = NormalizePackageExtension(operation.EmbeddedPackageExtension);

        var objectTypeMatches = string.IsNullOrWhiteSpace(expectedObjectType) ||
            string.Equals(image.ObjectType ?? string.Empty, expectedObjectType ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        // Compatibility goes beyond exact equality only for the inline/floating pair on VML-like
        // paths.
        var objectTypeCompatible = objectTypeMatches || IsCompatibleImageObjectType(expectedObjectType, image.ObjectType, expectedPath, image.ContainerPath);
        // && binds tighter than ||. Layout comparison may accept differing VML wrap modes when the
        // type is only compatible (not equal), or when either side has a VML kind or VML-like
        // path.
        var treatAsVmlLike = objectTypeCompatible && !objectTypeMatches ||
            IsVmlImageContainerKind(expectedContainerKind) ||
            IsVmlImageContainerKind(image.ContainerKind) ||
            IsVmlLikeContainerPath(expectedPath) ||
            IsVmlLikeContainerPath(image.ContainerPath);
        var containerKindMatches = string.IsNullOrWhiteSpace(expectedContainerKind) ||
            string.Equals(image.ContainerKind ?? string.Empty, expectedContainerKind ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        var embeddedProgramMatches = string.IsNullOrWhiteSpace(expectedProgramId) ||
            string.Equals(image.EmbeddedProgramId ?? string.Empty, expectedProgramId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        var embeddedPackageMatches = string.IsNullOrWhiteSpace(expectedPackageExtension) ||
            string.Equals(NormalizePackageExtension(image.EmbeddedPackageExtension) ?? string.Empty, expectedPackageExtension ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        // ContentMatches reads and encodes the image bytes, through the shared cache, only when
        // the operation carries new image data. IsProcessed is true when the relation key is
        // already in processedRelations, so one image isn't restored twice.
        return new ImageRestoreCandidate
        {
            Image = image,
            IsProcessed = processedRelations != null && processedRelations.Contains(image.RelationKey),
            StoryMatches = string.IsNullOrWhiteSpace(expectedStoryType) ||
                string.Equals(image.StoryType ?? string.Empty, expectedStoryType ?? string.Empty, StringComparison.OrdinalIgnoreCase),
            ContainerKindMatches = containerKindMatches,
            EmbeddedProgramMatches = embeddedProgramMatches,
            EmbeddedPackageMatches = embeddedPackageMatches,
            ObjectTypeMatches = objectTypeMatches,
            ObjectTypeCompatible = objectTypeCompatible,
            LayoutMatches = expectedLayout == null || IsLayoutEquivalent(image.Layout, expectedLayout, treatAsVmlLike),
            ContentMatches = string.IsNullOrWhiteSpace(expectedData) ||
                string.Equals(GetImageDataBase64(image, imageBase64Cache), expectedData, StringComparison.Ordinal),
            PathSimilarity = ComputeContainerPathSimilarity(image.ContainerPath, expectedPath),
            ObjectIndexDistance = ComputeObjectIndexDistance(image.ObjectIndex, expectedObjectIndex)
        };
    }

    /// <summary>
    /// Returns the image's bytes as base64, memoized by relation key, else container path, else
    /// part URI. With none of these a fresh GUID becomes the key, so the bytes are read on every
    /// call and that entry is never found again. A null image gives an empty string.
    /// </summary>
    private static string GetImageDataBase64(ImageContext image, IDictionary<string, string> imageBase64Cache)
    {
        if (image == null)
        {
            return string.Empty;
        }

        var cacheKey = image.RelationKey ?? image.ContainerPath ?? image.PartUri ?? Guid.NewGuid().ToString("N");
        if (!imageBase64Cache.TryGetValue(cacheKey, out var data))
        {
            data = Convert.ToBase64String(ReadImageBytes(image.ImagePart));
            imageBase64Cache[cacheKey] = data;
        }

        return data;
    }

    /// <summary>
    /// Scores how far two slash-separated paths agree from the start. An exact case-insensitive
    /// match gives int.MaxValue; otherwise each leading equal segment up to the first difference
    /// adds 100. Example: "/body/p[3]/r[1]/pict[1]" against "/body/p[3]/r[2]/pict[1]" scores 200. A
    /// missing path on either side scores 0.
    /// </summary>
    private static int ComputeContainerPathSimilarity(string actualPath, string expectedPath)
    {
        if (string.IsNullOrWhiteSpace(actualPath) || string.IsNullOrWhiteSpace(expectedPath))
        {
            return 0;
        }

        if (string.Equals(actualPath, expectedPath, StringComparison.OrdinalIgnoreCase))
        {
            return int.MaxValue;
        }

        var actualSegments = actualPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        var expectedSegments = expectedPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        var prefix = Math.Min(actualSegments.Length, expectedSegments.Length);
        var score = 0;
        for (var index = 0; index < prefix; index++)
        {
            if (!string.Equals(actualSegments[index], expectedSegments[index], StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            score += 100;
        }

        return score;
    }

    /// <summary>
    /// Gives the absolute gap between the indices, e.g. 5 against an expected 2 gives 3. With no
    /// expected index the result is 0, so every image ties on this key.
    /// </summary>
    private static int ComputeObjectIndexDistance(int actualIndex, int? expectedIndex)
    {
        if (!expectedIndex.HasValue)
        {
            return 0;
        }

        return Math.Abs(actualIndex - expectedIndex.Value);
    }

    /// <summary>
    /// Builds the diagnostic text appended to the ambiguity exception. Numbers use the invariant
    /// culture, booleans print as Y/N, and an exact path score prints as Exact instead of
    /// int.MaxValue.
    /// </summary>
    private static string BuildImageRestoreContext(DiffOperation operation, ImageRestoreCandidate candidate, int imageCount)
    {
        var builder = new StringBuilder();
        builder.Append("OperationId=").Append(operation?.OperationId ?? string.Empty);
        builder.Append("; ObjectType=").Append(operation?.ObjectType ?? string.Empty);
        builder.Append("; ContainerKind=").Append(operation?.ContainerKind ?? string.Empty);
        builder.Append("; EmbeddedProgramId=").Append(operation?.EmbeddedProgramId ?? string.Empty);
        builder.Append("; EmbeddedPackageExtension=").Append(operation?.EmbeddedPackageExtension ?? string.Empty);
        builder.Append("; StoryType=").Append(operation?.Position?.StoryType ?? string.Empty);
        builder.Append("; Position=").Append(BuildDiffPositionSummary(operation?.Position));
        builder.Append("; TotalImages=").Append(imageCount.ToString(CultureInfo.InvariantCulture));
        if (candidate?.Image != null)
        {
            builder.Append("; CandidatePath=").Append(candidate.Image.ContainerPath ?? string.Empty);
            builder.Append("; CandidateRelation=").Append(candidate.Image.RelationKey ?? string.Empty);
            builder.Append("; CandidateContainerKind=").Append(candidate.Image.ContainerKind ?? string.Empty);
            builder.Append("; CandidateEmbeddedProgramId=").Append(candidate.Image.EmbeddedProgramId ?? string.Empty);
            builder.Append("; CandidateEmbeddedPackageExtension=").Append(candidate.Image.EmbeddedPackageExtension ?? string.Empty);
            builder.Append("; CandidateObjectType=").Append(candidate.Image.ObjectType ?? string.Empty);
            builder.Append("; CandidateWrapMode=").Append(candidate.Image.Layout?.WrapMode ?? string.Empty);
            builder.Append("; CandidateObjectIndex=").Append(candidate.Image.ObjectIndex.ToString(CultureInfo.InvariantCulture));
            builder.Append("; CandidateStoryMatch=").Append(candidate.StoryMatches ? "Y" : "N");
            builder.Append("; CandidateContainerKindMatch=").Append(candidate.ContainerKindMatches ? "Y" : "N");
            builder.Append("; CandidateEmbeddedProgramMatch=").Append(candidate.EmbeddedProgramMatches ? "Y" : "N");
            builder.Append("; CandidateEmbeddedPackageMatch=").Append(candidate.EmbeddedPackageMatches ? "Y" : "N");
            builder.Append("; CandidateObjectTypeMatch=").Append(candidate.ObjectTypeMatches ? "Y" : "N");
            builder.Append("; CandidateObjectTypeCompatible=").Append(candidate.ObjectTypeCompatible ? "Y" : "N");
            builder.Append("; CandidateLayoutMatch=").Append(candidate.LayoutMatches ? "Y" : "N");
            builder.Append("; CandidateContentMatch=").Append(candidate.ContentMatches ? "Y" : "N");
            builder.Append("; CandidatePathSimilarity=").Append(
                candidate.PathSimilarity == int.MaxValue
                    ? "Exact"
                    : candidate.PathSimilarity.ToString(CultureInfo.InvariantCulture));
            builder.Append("; CandidateObjectIndexDistance=").Append(candidate.ObjectIndexDistance.ToString(CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// "&lt;null&gt;" marks an absent position or object index so it can't be mistaken for index 0.
    /// </summary>
    private static string BuildDiffPositionSummary(DiffPosition position)
    {
        if (position == null)
        {
            return "<null>";
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "story={0},container={1},paragraph={2},objectIndex={3},textStart={4},textEnd={5},runStart={6}:{7},runEnd={8}:{9}",
            position.StoryType ?? string.Empty,
            position.ContainerPath ?? string.Empty,
            position.ParagraphIndex,
            position.ObjectIndex.HasValue ? position.ObjectIndex.Value.ToString(CultureInfo.InvariantCulture) : "<null>",
            position.StartTextOffset,
            position.EndTextOffset,
            position.StartRunIndex,
            position.StartCharOffset,
            position.EndRunIndex,
            position.EndCharOffset);
    }

    /// <summary>
    /// Copies the whole part stream into memory; the read-only stream is disposed before the method
    /// returns.
    /// </summary>
    private static byte[] ReadImageBytes(ImagePart imagePart)
    {
        using (var stream = imagePart.GetStream(FileMode.Open, FileAccess.Read))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Embedded objects accepted by IsVisioEmbeddedObject are rasterized to BMP; everything else
    /// goes to PNG.
    /// </summary>
    private static string GetNonBitmapTargetFormat(ImageContext image)
    {
        return IsVisioEmbeddedObject(image) ? ".bmp" : ".png";
    }

    /// <summary>
    /// Only embeddedObject containers qualify. Among them, a program id passing IsVisioProgramId or
    /// a normalized package extension listed in SupportedVisioPackageExtensions decides.
    /// </summary>
    private static bool IsVisioEmbeddedObject(ImageContext image)
    {
        if (image == null || !string.Equals(image.ContainerKind, "embeddedObject", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsVisioProgramId(image.EmbeddedProgramId))
        {
            return true;
        }

        var extension = NormalizePackageExtension(image.EmbeddedPackageExtension);
        return !string.IsNullOrWhiteSpace(extension) &&
            SupportedVisioPackageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsVisioProgramId(string programId)
    {
        return !string.IsNullOrWhiteSpace(programId) &&
            programId.Trim().StartsWith("Visio.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renders a non-bitmap source at its layout size and encodes it in the target format; the
    /// intermediate bitmap is disposed once encoded.
    /// </summary>
    private static DiffImageData RasterizeNonBitmapImage(
        ImageContext image,
        string extension,
        byte[] originalBytes,
        string targetBitmapFormat)
    {
        var backgroundColor = GetNonBitmapPreviewBackground(image, extension, targetBitmapFormat);
        using (var bitmap = CreateNonBitmapPreview(image, extension, originalBytes, backgroundColor))
        {
            return CreateBitmapImageData(bitmap, targetBitmapFormat);
        }
    }

    /// <summary>
    /// Uses white for those embedded objects, for WMF/EMF sources and for any BMP target, and
    /// transparent otherwise. Example: an SVG going to PNG gets Transparent, while the same SVG
    /// going to BMP gets White.
    /// </summary>
    private static Color GetNonBitmapPreviewBackground(ImageContext image, string extension, string targetBitmapFormat)
    {
        if (IsVisioEmbeddedObject(image) ||
            IsMetafileExtension(extension) ||
            string.Equals(NormalizeImageFormat(targetBitmapFormat), "bmp", StringComparison.OrdinalIgnoreCase))
        {
            return Color.White;
        }

        return Color.Transparent;
    }

    private static bool IsMetafileExtension(string extension)
    {
        return string.Equals(extension, ".wmf", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".emf", StringComparison.OrdinalIgnoreCase);
    }

    private static Bitmap CreateNonBitmapPreview(
        ImageContext image,
        string extension,
        byte[] originalBytes,
        Color backgroundColor)
    {
        // SVG goes through the Svg library, since System.Drawing cannot decode it.
        if (string.Equals(extension, ".svg", StringComparison.OrdinalIgnoreCase))
        {
            using (var stream = new MemoryStream(originalBytes))
            {
                var svgDocument = SvgDocument.Open<SvgDocument>(stream);
                // Null results from parsing or drawing become InvalidDataException.
                if (svgDocument == null)
                {
                    throw new InvalidDataException("SVG 图像无法解析。");
                }

                using (var svgBitmap = svgDocument.Draw())
                {
                    if (svgBitmap == null)
                    {
                        throw new InvalidDataException("SVG 图像无法渲染。");
                    }

                    return CreateLayoutBitmap(svgBitmap, image.Layout, backgroundColor);
                }
            }
        }

        // Other formats load through Image.FromStream with embedded color management and data
        // validation. The source is redrawn into a new bitmap before the stream is disposed, so
        // the returned bitmap doesn't depend on the stream that GDI+ keeps using for the source
        // image.
        using (var stream = new MemoryStream(originalBytes))
        using (var sourceImage = Image.FromStream(stream, true, true))
        {
            return CreateLayoutBitmap(sourceImage, image.Layout, backgroundColor);
        }
    }

    /// <summary>
    /// Stretches the source into a 32-bit ARGB canvas sized from the layout's display EMU values,
    /// with each axis falling back to the source pixel size. The aspect ratio changes if the
    /// display size differs. Clearing first fills transparent source areas with the background.
    /// </summary>
    private static Bitmap CreateLayoutBitmap(Image image, DiffImageLayout layout, Color backgroundColor)
    {
        var width = ResolvePixelLength(layout?.DisplayWidthEmu ?? 0, image?.Width ?? 0);
        var height = ResolvePixelLength(layout?.DisplayHeightEmu ?? 0, image?.Height ?? 0);
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);

        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(backgroundColor);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(image, new Rectangle(0, 0, width, height));
        }

        return bitmap;
    }

    /// <summary>
    /// Converts EMU to pixels at 9525 EMU per pixel (96 DPI), rounding and clamping to at least 1.
    /// Example: 914400 EMU gives 96 px, while 4000 EMU rounds to 0 and is raised to 1. Without a
    /// positive EMU length the fallback is used, and a zero or negative fallback becomes 1.
    /// </summary>
    private static int ResolvePixelLength(long emuLength, int fallback)
    {
        if (emuLength > 0)
        {
            return Math.Max(1, (int)Math.Round(emuLength / 9525d));
        }

        return Math.Max(1, fallback <= 0 ? 1 : fallback);
    }

    /// <summary>
    /// Normalizes the extension first so ".JPEG" and "jpg" select the same encoder. Width and
    /// height are taken from the bitmap actually saved.
    /// </summary>
    private static DiffImageData CreateBitmapImageData(Bitmap bitmap, string extension)
    {
        using (var memory = new MemoryStream())
        {
            var normalizedFormat = NormalizeImageFormat(extension);
            bitmap.Save(memory, GetImageFormat("." + normalizedFormat));
            return CreateDiffImageData(normalizedFormat, bitmap.Width, bitmap.Height, memory.ToArray());
        }
    }

    /// <summary>
    /// Null data encodes as an empty base64 string.
    /// </summary>
    private static DiffImageData CreateDiffImageData(string formatOrExtension, int width, int height, byte[] data)
    {
        return new DiffImageData
        {
            Format = NormalizeImageFormat(formatOrExtension),
            WidthPx = width,
            HeightPx = height,
            Data = Convert.ToBase64String(data ?? Array.Empty<byte>())
        };
    }

    /// <summary>
    /// Trims, drops leading dots and lowercases, then folds jpeg to jpg and tiff to tif. Example: "
    /// .JPEG" becomes "jpg". Unknown values pass through unchanged, and null becomes empty.
    /// </summary>
    private static string NormalizeImageFormat(string formatOrExtension)
    {
        var normalized = (formatOrExtension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        switch (normalized)
        {
            case "jpeg":
                return "jpg";
            case "tiff":
                return "tif";
            default:
                return normalized;
        }
    }

    /// <summary>
    /// Writes new bytes into the image's part. When the part URI's extension doesn't fit the target
    /// format, the old part is deleted first, which frees its relationship id. A new part of the
    /// right type is then added under that same id, so markup referring to the id still resolves,
    /// and the ImageContext is pointed at the new part.
    /// </summary>
    private static void WriteImageData(ImageContext image, byte[] bytes, string targetFormat)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        var normalizedFormat = NormalizeImageFormat(targetFormat);
        if (!IsImagePartFormatMatch(image.PartUri, normalizedFormat))
        {
            var oldImagePart = image.ImagePart;
            image.ParentPart.DeletePart(oldImagePart);
            image.ImagePart = CreateImagePart(image.ParentPart, GetImagePartType(normalizedFormat), image.RelationshipId);
            image.PartUri = image.ImagePart.Uri.ToString();
        }

        // FileMode.Create truncates the part, so shorter new data leaves none of the old image's
        // bytes behind.
        using (var imageStream = image.ImagePart.GetStream(FileMode.Create, FileAccess.Write))
        {
            imageStream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// AddImagePart is defined on each concrete part class, so the parent is dispatched by type;
    /// any other parent throws NotSupportedException.
    /// </summary>
    private static ImagePart CreateImagePart(
        OpenXmlPart parentPart,
        PartTypeInfo partType,
        string relationshipId)
    {
        if (parentPart is MainDocumentPart mainDocumentPart)
        {
            return mainDocumentPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is HeaderPart headerPart)
        {
            return headerPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is FooterPart footerPart)
        {
            return footerPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is WordprocessingCommentsPart commentsPart)
        {
            return commentsPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is FootnotesPart footnotesPart)
        {
            return footnotesPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is EndnotesPart endnotesPart)
        {
            return endnotesPart.AddImagePart(partType, relationshipId);
        }

        if (parentPart is ChartPart chartPart)
        {
            return chartPart.AddImagePart(partType, relationshipId);
        }

        throw new NotSupportedException("Unsupported image parent part: " + parentPart.GetType().FullName);
    }

    /// <summary>
    /// Compares the part URI's extension with the normalized format and accepts both spellings for
    /// jpg and tif. Example: format "jpg" with "image1.jpeg" matches, so the part is kept.
    /// </summary>
    private static bool IsImagePartFormatMatch(string partUri, string normalizedFormat)
    {
        var extension = (Path.GetExtension(partUri) ?? string.Empty).ToLowerInvariant();
        switch (normalizedFormat)
        {
            case "jpg":
                return string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);
            case "tif":
                return string.Equals(extension, ".tif", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".tiff", StringComparison.OrdinalIgnoreCase);
            default:
                return string.Equals(extension, "." + normalizedFormat, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Normalizes again so raw extensions work too; png and any unrecognized format map to PNG.
    /// </summary>
    private static PartTypeInfo GetImagePartType(string normalizedFormat)
    {
        switch (NormalizeImageFormat(normalizedFormat))
        {
            case "jpg":
                return ImagePartType.Jpeg;
            case "bmp":
                return ImagePartType.Bmp;
            case "gif":
                return ImagePartType.Gif;
            case "tif":
                return ImagePartType.Tiff;
            case "wmf":
                return ImagePartType.Wmf;
            case "emf":
                return ImagePartType.Emf;
            case "svg":
                return ImagePartType.Svg;
            default:
                return ImagePartType.Png;
        }
    }

    /// <summary>
    /// Two null layouts are equivalent; one null is not. Otherwise both sizes must pass
    /// AreEmuLengthsEquivalent, and wrap modes must be equal ignoring case or compatible when
    /// allowed. Rotation must also be within 0.1 degree: 90.05 against 90 passes, 90.2 fails.
    /// </summary>
    private static bool IsLayoutEquivalent(
        DiffImageLayout current,
        DiffImageLayout expected,
        bool allowCompatibleWrapModes = false)
    {
        if (current == null && expected == null)
        {
            return true;
        }

        if (current == null || expected == null)
        {
            return false;
        }

        var wrapModeMatches = string.Equals(current.WrapMode ?? string.Empty, expected.WrapMode ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
            (allowCompatibleWrapModes && AreCompatibleVmlWrapModes(current.WrapMode, expected.WrapMode));

        return AreEmuLengthsEquivalent(current.DisplayWidthEmu, expected.DisplayWidthEmu) &&
            AreEmuLengthsEquivalent(current.DisplayHeightEmu, expected.DisplayHeightEmu) &&
            wrapModeMatches &&
            Math.Abs(current.RotationDegree - expected.RotationDegree) <= 0.1;
    }

    /// <summary>
    /// Equal types are compatible. The only other accepted pair is inline against floating image,
    /// and only when either path is VML-like. A missing type on either side is never compatible.
    /// </summary>
    private static bool IsCompatibleImageObjectType(string expectedObjectType, string actualObjectType, string expectedPath, string actualPath)
    {
        if (string.IsNullOrWhiteSpace(expectedObjectType) || string.IsNullOrWhiteSpace(actualObjectType))
        {
            return false;
        }

        if (string.Equals(expectedObjectType, actualObjectType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var inlineFloatingPair =
            string.Equals(expectedObjectType, "inlineImage", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(actualObjectType, "floatingImage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(expectedObjectType, "floatingImage", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(actualObjectType, "inlineImage", StringComparison.OrdinalIgnoreCase);
        if (!inlineFloatingPair)
        {
            return false;
        }

        return IsVmlLikeContainerPath(expectedPath) || IsVmlLikeContainerPath(actualPath);
    }

    /// <summary>
    /// After normalizing, any two modes from the listed set count as compatible, e.g. inline and
    /// square. A mode outside the set matches only itself, and a blank mode on either side fails.
    /// </summary>
    private static bool AreCompatibleVmlWrapModes(string currentWrapMode, string expectedWrapMode)
    {
        var current = NormalizeWrapModeForCompatibility(currentWrapMode);
        var expected = NormalizeWrapModeForCompatibility(expectedWrapMode);
        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        if (string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var compatibleModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "inline",
            "anchor",
            "square",
            "tight",
            "through",
            "topBottom",
            "none"
        };

        return compatibleModes.Contains(current) && compatibleModes.Contains(expected);
    }

    /// <summary>
    /// Folds the "topandbottom" and "top-bottom" spellings into "topBottom" so they land in the
    /// compatible set; blank input gives null.
    /// </summary>
    private static string NormalizeWrapModeForCompatibility(string wrapMode)
    {
        if (string.IsNullOrWhiteSpace(wrapMode))
        {
            return null;
        }

        var normalized = wrapMode.Trim();
        if (string.Equals(normalized, "topandbottom", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "top-bottom", StringComparison.OrdinalIgnoreCase))
        {
            return "topBottom";
        }

        return normalized;
    }

    /// <summary>
    /// A path is VML-like when "/pict[" or "/object[" appears anywhere in it, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsVmlLikeContainerPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return path.IndexOf("/pict[", StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("/object[", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
}
