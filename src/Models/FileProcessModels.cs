namespace SELVOTEC.Core.Models;

/// <summary>
/// One document to mask: where it comes from, where the masked copy and its diff go, and the
/// rules and image options to apply.
/// </summary>
public sealed class ReplaceFileRequest
{
    public string SourcePath { get; set; }

    /// <summary>
    /// The folder that relative paths recorded in the diff start from.
    /// </summary>
    public string SourceRootDirectory { get; set; }

    public string OutputPath { get; set; }

    public string DiffPath { get; set; }

    /// <summary>
    /// The saved rule file, if any; restore must then be given a file with the same bytes.
    /// </summary>
    public string RuleFilePath { get; set; }

    public RuleFile RuleFile { get; set; }

    public bool EnableImageReplacement { get; set; }

    /// <summary>
    /// With a value, the same input always gets the same image noise.
    /// </summary>
    public int? FixedImageSeed { get; set; }

    public bool EncryptDiff { get; set; }
}

/// <summary>
/// One masked document to give back its original content from its diff (.diff or .bmp).
/// </summary>
public sealed class RestoreFileRequest
{
    public string ReplacedPath { get; set; }

    public string DiffPath { get; set; }

    public string OutputPath { get; set; }

    public string CurrentRuleFilePath { get; set; }
}

/// <summary>
/// The files a replace or restore run wrote, with the counts of its operations.
/// </summary>
public sealed class FileProcessResult
{
    public string OutputPath { get; set; }

    public string DiffPath { get; set; }

    public string BmpPath { get; set; }

    public int TextOperationCount { get; set; }

    public int ImageOperationCount { get; set; }
}

/// <summary>
/// Progress of one file; IsWarning marks a message the caller should show as a warning.
/// </summary>
public sealed class FileProcessProgress
{
    public string FilePath { get; set; }

    public int FilePercent { get; set; }

    public string CurrentRuleId { get; set; }

    public string CurrentRuleName { get; set; }

    public int CurrentFileTextCount { get; set; }

    public int TotalTextCount { get; set; }

    public string Message { get; set; }

    public bool IsWarning { get; set; }
}

/// <summary>
/// One file planned by a folder scan, with the paths it is to be written to.
/// </summary>
public sealed class FileScanItem
{
    public bool IsSelected { get; set; }

    public string SourcePath { get; set; }

    public string OutputPath { get; set; }

    public string DiffPath { get; set; }
}
