/*
 * Enumerations shared by the processing code: file processing status, keyword algorithm, log
 * level, batch skip reason and auto-extract category.
 */
namespace SELVOTEC.Core.Models;

public enum ProcessingStatus
{
    Pending,
    InProgress,
    Success,
    Failed,
    Stopped
}

public enum KeywordAlgorithm
{
    /// <summary>
    /// Explicit numeric values keep each member's number fixed even if members are reordered.
    /// </summary>
    Frequency = 0,
    TfIdf = 1,
    TextRank = 2
}

public enum LogLevel
{
    Info,
    Warning,
    Error
}

public enum BatchExecutionSkipReason
{
    DuplicateSourcePath,
    DuplicateOutputPath,
    DuplicateDiffPath
}

public enum AutoExtractCategory
{
    Keyword = 0,
    HighFrequencyWord = 1,
    HighFrequencySentence = 2
}
