namespace SELVOTEC.Core.Models;

/// <summary>
/// What auto-extract looks for. The defaults extract all three kinds, keywords by frequency.
/// </summary>
public sealed class AutoExtractSettings
{
    public bool ExtractKeywords { get; set; } = true;

    public bool ExtractHighFrequencyWords { get; set; } = true;

    public bool ExtractHighFrequencySentences { get; set; } = true;

    public bool UseKeywordFrequency { get; set; } = true;

    public bool UseKeywordTfIdf { get; set; }

    public bool UseKeywordTextRank { get; set; }

    public int MaxKeywordCount { get; set; } = 20;

    public int MaxWordCount { get; set; } = 20;

    public int MaxSentenceCount { get; set; } = 20;

    public bool CountChineseWords { get; set; } = true;

    public bool CountEnglishWords { get; set; } = true;

    public int MinChineseWordLength { get; set; } = 2;

    public int MinEnglishWordLength { get; set; } = 2;

    public bool CountChineseSentences { get; set; } = true;

    public bool CountEnglishSentences { get; set; } = true;

    /// <summary>
    /// Each character ends a sentence.
    /// </summary>
    public string SentenceDelimiters { get; set; } = "。！？；!?;\r\n";

    public bool ExcludeEmailAddresses { get; set; }
}

public sealed class AutoExtractResult
{
    public IList<ExtractionCandidate> Candidates { get; } = new List<ExtractionCandidate>();

    public IList<string> Warnings { get; } = new List<string>();

    public int DocumentsProcessed { get; set; }

    public int DocumentsSkipped { get; set; }
}

/// <summary>
/// A text proposed as a rule, with the passes that found it (CategoryDisplay) and its counts.
/// </summary>
public sealed class ExtractionCandidate
{
    public AutoExtractCategory PrimaryCategory { get; set; }

    public string CategoryDisplay { get; set; }

    public string OriginalText { get; set; }

    public string StatisticDisplay { get; set; }

    public string FirstDocumentPath { get; set; }

    public int FirstOccurrenceOrder { get; set; }
}

public sealed class ExtractionProgress
{
    public int Current { get; set; }

    public int Total { get; set; }

    public string Message { get; set; }
}

/// <summary>
/// The text a reader sees in one document, one line per paragraph.
/// </summary>
public sealed class ExtractedDocumentText
{
    public string FilePath { get; set; }

    public string VisibleText { get; set; }
}
