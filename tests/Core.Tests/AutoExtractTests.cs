/*
 * Runs AutoExtractService over WordTextExtractionService on .docx files written to a temporary
 * folder. The tests check which visible terms and sentences come back as candidates, and how each
 * one is labelled and counted. CreateSampleDocuments builds two documents; the first also holds
 * vanished runs, a field code and a tracked deletion, so the tests can show that only text a
 * reader sees is counted. Each test passes files, optional settings, rules and progress to
 * ExtractAsync and checks document counts, warnings and candidates, with Single and Stat keeping
 * those checks short.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Xunit;

namespace SELVOTEC.Core.Tests;

public class AutoExtractTests
{
    /// <summary>
    /// Each of these strings sits only in a vanished run, the field code or the deleted run of the
    /// first sample, so no candidate may contain any of them.
    /// </summary>
    private static readonly string[] NotVisible = { "机密", "SecretWord", "MERGEFIELD", "FieldWord", "字段", "删除", "DeletedWord" };

    [Fact]
    public async Task ProposesLabelledCandidatesFromVisibleTextOnly()
    {
        var (first, second) = CreateSampleDocuments(TestDocuments.CreateTempDirectory());
        // Both extra keyword passes are switched on, so a term found by every pass carries all
        // five labels. The word and sentence limits are high enough to keep every item checked
        // below.
        var settings = new AutoExtractSettings { UseKeywordTfIdf = true, UseKeywordTextRank = true, MaxKeywordCount = 3, MaxWordCount = 1000, MaxSentenceCount = 1000 };

        var result = await CreateService().ExtractAsync(new[] { first, second }, settings, new List<RuleDefinition>(), null, CancellationToken.None);

        Assert.Equal(2, result.DocumentsProcessed);
        Assert.Equal(0, result.DocumentsSkipped);
        Assert.Empty(result.Warnings);
        // Three times in sentences and once beside the deleted text: found by every pass.
        var keyword = Single(result, "保管");
        Assert.Equal(AutoExtractCategory.Keyword, keyword.PrimaryCategory);
        // The display joins the labels of each pass that found the term, in this order. Stat(4)
        // expects a count of 4 and a score of 4.000.
        Assert.Equal("关键字(词频), 关键字(TF-IDF), 关键字(TextRank), 高频词, 高频句", keyword.CategoryDisplay);
        Assert.Equal(Stat(4), keyword.StatisticDisplay);
        Assert.Equal(first, keyword.FirstDocumentPath);
        var word = Single(result, "客户合同");
        // The term occurs twice in the first paragraph of the first file and once in the second
        // file, for a count of 3, and only the high-frequency word pass finds it.
        Assert.Equal((AutoExtractCategory.HighFrequencyWord, "高频词", Stat(3)), (word.PrimaryCategory, word.CategoryDisplay, word.StatisticDisplay));
        var sentence = Single(result, "客户合同由甲方保管");
        // The same full-stop-ended sentence appears twice in the first file and once in the
        // second, giving a count of 3.
        Assert.Equal((AutoExtractCategory.HighFrequencySentence, "高频句", Stat(3)), (sentence.PrimaryCategory, sentence.CategoryDisplay, sentence.StatisticDisplay));
        // This phrase occurs only in the second file, so its first path is the second file even
        // though the first file is read first.
        Assert.Equal(second, Single(result, "双方签字").FirstDocumentPath);
        Assert.Contains("高频句", Single(result, "Contract").CategoryDisplay);
        Assert.StartsWith("次数=1;", Single(result, "alice@example.com").StatisticDisplay);
        // The field result counts, the field code does not.
        Assert.StartsWith("次数=4;", Single(result, "合同").StatisticDisplay);
        Assert.DoesNotContain(result.Candidates, item => NotVisible.Any(text => item.OriginalText.Contains(text)));
    }

    [Fact]
    public async Task SkipsTextsOfExistingRulesAndEmailAddresses()
    {
        var (first, second) = CreateSampleDocuments(TestDocuments.CreateTempDirectory());
        // The rule's search text is dropped from the candidates, while Contact, one letter
        // different, still comes through.
        var rules = new List<RuleDefinition> { new RuleDefinition { Id = "1", Name = "合同", SearchText = "Contract", ReplacementText = "Xxxxxxxx" } };
        // The keyword and word limits are high, so only the e-mail switch and the rule can account
        // for what is missing.
        var settings = new AutoExtractSettings { ExcludeEmailAddresses = true, MaxKeywordCount = 1000, MaxWordCount = 1000 };

        var result = await CreateService().ExtractAsync(new[] { first, second }, settings, rules, null, CancellationToken.None);

        var texts = result.Candidates.Select(item => item.OriginalText).ToList();
        Assert.Contains("Contact", texts);
        Assert.DoesNotContain("Contract", texts);
        Assert.DoesNotContain("alice@example.com", texts);
        // Neither the whole address nor the word before its @ is left.
        Assert.DoesNotContain("alice", texts);
    }

    [Fact]
    public async Task NullSettingsExtractWithDefaults()
    {
        var (first, second) = CreateSampleDocuments(TestDocuments.CreateTempDirectory());

        var result = await CreateService().ExtractAsync(new[] { first, second }, null, null, null, CancellationToken.None);

        // The defaults leave out the TF-IDF and TextRank passes, so only three labels remain.
        Assert.Equal("关键字(词频), 高频词, 高频句", Single(result, "保管").CategoryDisplay);
        Assert.Equal(AutoExtractCategory.HighFrequencySentence, Single(result, "客户合同由甲方保管").PrimaryCategory);
    }

    [Fact]
    public async Task UnreadableAndEmptyFilesAreSkippedWithWarnings()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var broken = Path.Combine(directory, "broken.docx");
        File.WriteAllText(broken, "not a zip");
        // The file holds only a vanished run and an empty paragraph, so it opens but yields no
        // visible text.
        var hidden = CreateDocx(Path.Combine(directory, "hidden.docx"), new Paragraph(HiddenRun("机密机密")), new Paragraph());
        var good = TestDocuments.CreateDocx(Path.Combine(directory, "good.docx"), "双方签字。双方签字。");

        var result = await CreateService().ExtractAsync(new[] { broken, hidden, good }, null, null, null, CancellationToken.None);

        // Each skipped file adds one to the skipped count and one warning, and the good file is
        // still processed.
        Assert.Equal(1, result.DocumentsProcessed);
        Assert.Equal(2, result.DocumentsSkipped);
        Assert.Equal(2, result.Warnings.Count);
        Assert.Contains(result.Warnings, item => item.StartsWith(broken + " 提取失败"));
        Assert.Contains(result.Warnings, item => item == hidden + " 未提取到可见文本。");
        Assert.Equal(Stat(2), Single(result, "双方签字").StatisticDisplay);
        Assert.All(result.Candidates, item => Assert.Equal(good, item.FirstDocumentPath));
    }

    [Fact]
    public async Task CancelledTokenCancelsAndProgressReportsEachFile()
    {
        var (first, second) = CreateSampleDocuments(TestDocuments.CreateTempDirectory());
        var files = new[] { first, second };
        var progress = new ListProgress();

        // The token is already cancelled when the call is made, so the task ends cancelled before
        // any file is reported.
        var cancelled = CreateService().ExtractAsync(files, null, null, progress, new CancellationToken(true));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        Assert.True(cancelled.IsCanceled);
        Assert.Empty(progress.Items);

        await CreateService().ExtractAsync(files, null, null, progress, CancellationToken.None);
        // One report per file, each with a one-based position, the file total and a message naming
        // that file.
        Assert.Equal(new[] { (1, 2), (2, 2) }, progress.Items.Select(item => (item.Current, item.Total)));
        Assert.Contains(first, progress.Items[0].Message);
        Assert.Contains(second, progress.Items[1].Message);
    }

    private static AutoExtractService CreateService() => new AutoExtractService(new WordTextExtractionService());

    /// <summary>
    /// The statistic of a candidate whose score is its count, in the culture the service formats with.
    /// </summary>
    private static string Stat(int count) => $"次数={count}; 分值={(double)count:F3}";

    private static ExtractionCandidate Single(AutoExtractResult result, string text) => Assert.Single(result.Candidates, item => item.OriginalText == text);

    private static (string First, string Second) CreateSampleDocuments(string directory)
    {
        // Besides ordinary paragraphs, the first file has a paragraph whose middle run is
        // vanished, one whose only visible text is a field result after a MERGEFIELD code, and one
        // where a deleted run follows visible text.
        var first = CreateDocx(Path.Combine(directory, "first.docx"),
            TestDocuments.Paragraph("客户合同由甲方保管。客户合同由甲方保管。"),
            TestDocuments.Paragraph("Contract"),
            TestDocuments.Paragraph("Contract"),
            TestDocuments.Paragraph("Contact alice@example.com about the Contract."),
            new Paragraph(TextRun("甲方"), HiddenRun("机密机密 SecretWord SecretWord。机密机密。"), TextRun("签字")),
            new Paragraph(
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode(" MERGEFIELD FieldWord 字段代码 ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                TextRun("合同"),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })),
            new Paragraph(TextRun("保管"), new DeletedRun(new Run(new DeletedText("删除文字删除文字 DeletedWord。删除文字。"))) { Id = "1", Author = "a" }));
        var second = CreateDocx(Path.Combine(directory, "second.docx"),
            TestDocuments.Paragraph("客户合同由甲方保管。"),
            TestDocuments.Paragraph("Contract terms apply."),
            TestDocuments.Paragraph("双方签字。"));
        return (first, second);
    }

    private static Run TextRun(string text) => new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// Vanish in the run properties hides the run's text from the reader.
    /// </summary>
    private static Run HiddenRun(string text) => new Run(new RunProperties(new Vanish()), new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    private static string CreateDocx(string path, params Paragraph[] paragraphs)
    {
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(paragraphs));
        }

        return path;
    }

    /// <summary>
    /// Keeps every report in arrival order, so tests can check each report's position, total and
    /// message.
    /// </summary>
    private sealed class ListProgress : IProgress<ExtractionProgress>
    {
        public List<ExtractionProgress> Items { get; } = new();

        public void Report(ExtractionProgress value) => Items.Add(value);
    }
}
