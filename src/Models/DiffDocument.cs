namespace SELVOTEC.Core.Models;

/// <summary>
/// Everything Restore needs to give a masked document its original content back. The metadata
/// parts stay readable when the payload is stored encrypted.
/// </summary>
public sealed class DiffDocument
{
    public DiffAppInfo App { get; set; }

    public DiffAlgorithmInfo Algorithm { get; set; }

    public DiffDocumentInfo SourceDocument { get; set; }

    public DiffDocumentInfo ReplacedDocument { get; set; }

    public DiffRuleFileInfo RuleFile { get; set; }

    public DiffPayload Payload { get; set; }
}

public sealed class DiffAppInfo
{
    public string Name { get; set; }

    public string Version { get; set; }
}

public sealed class DiffAlgorithmInfo
{
    public string DiffVersion { get; set; }

    public string BmpCodecVersion { get; set; }
}

/// <summary>
/// A document's name, path relative to its root folder, and content fingerprint.
/// </summary>
public sealed class DiffDocumentInfo
{
    public string FileName { get; set; }

    public string RelativePath { get; set; }

    public string Extension { get; set; }

    public string FingerprintAlgorithm { get; set; }

    public string Fingerprint { get; set; }
}

public sealed class DiffRuleFileInfo
{
    public string FileName { get; set; }

    public string Version { get; set; }

    public string FingerprintAlgorithm { get; set; }

    public string Fingerprint { get; set; }
}

public sealed class DiffPayload
{
    public List<DiffOperation> Operations { get; set; } = new List<DiffOperation>();

    public DiffStatistics Statistics { get; set; } = new DiffStatistics();
}

public sealed class DiffStatistics
{
    public int TextReplaceCount { get; set; }

    public int ImageReplaceCount { get; set; }
}

/// <summary>
/// One change made by Replace: a text hit ("text"), an image ("image") or the file name
/// ("fileName").
/// </summary>
public sealed class DiffOperation
{
    public string OperationId { get; set; }

    public string Type { get; set; }

    public string ObjectType { get; set; }

    public DiffPosition Position { get; set; }

    public DiffRuleHitInfo Rule { get; set; }

    public string OriginalText { get; set; }

    public string ReplacementTemplateResult { get; set; }

    public string WrittenText { get; set; }

    public int DisplayWidthOriginal { get; set; }

    public int DisplayWidthWritten { get; set; }

    public bool Truncated { get; set; }

    public bool PaddingApplied { get; set; }

    public string ContainerKind { get; set; }

    public string EmbeddedProgramId { get; set; }

    public string EmbeddedPackageExtension { get; set; }

    public string SourceKind { get; set; }

    public DiffImageData OriginalImage { get; set; }

    public DiffImageData ConvertedBitmapImage { get; set; }

    public DiffImageData NewImage { get; set; }

    public int Seed { get; set; }

    public DiffNoiseSummary NoiseSummary { get; set; }

    public DiffImageLayout Layout { get; set; }
}

/// <summary>
/// Where an operation applies. Text offsets and the paragraph length are -1 when not recorded.
/// </summary>
public sealed class DiffPosition
{
    public string StoryType { get; set; }

    public string ContainerPath { get; set; }

    public int ParagraphIndex { get; set; }

    public int ParagraphTextLength { get; set; } = -1;

    public string ParagraphTextHash { get; set; }

    public int StartTextOffset { get; set; } = -1;

    public int EndTextOffset { get; set; } = -1;

    public int StartRunIndex { get; set; }

    public int StartCharOffset { get; set; }

    public int EndRunIndex { get; set; }

    public int EndCharOffset { get; set; }

    public int? ObjectIndex { get; set; }
}

public sealed class DiffRuleHitInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string MatchMode { get; set; }

    public string Pattern { get; set; }

    public int HitIndex { get; set; }
}

/// <summary>
/// Image bytes in Base64, with their format and pixel size.
/// </summary>
public sealed class DiffImageData
{
    public string Format { get; set; }

    public int WidthPx { get; set; }

    public int HeightPx { get; set; }

    public string Data { get; set; }
}

public sealed class DiffImageLayout
{
    public long DisplayWidthEmu { get; set; }

    public long DisplayHeightEmu { get; set; }

    public string WrapMode { get; set; }

    public double RotationDegree { get; set; }
}

public sealed class DiffNoiseSummary
{
    public double ModifiedPixelRatio { get; set; }
}

/// <summary>
/// A diff as read back from a .diff or .bmp file, its payload decrypted.
/// </summary>
public sealed class LoadedDiffDocument
{
    public DiffDocument Document { get; set; }
}
