/*
 * Covers FileScanService in four areas. Tests list Word files for Replace with dated output and
 * diff paths, rename outputs through file-name rules, pair replaced documents with their diffs or
 * bitmaps for Restore, and check folder pairs. The restore test first runs
 * DocumentProcessingService.Replace over a scan's candidates, so the scanned folder holds real
 * outputs and diffs. Expected names are built from today's date, because the scan stamps each
 * Replace output and diff with it.
 */
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Xunit;

namespace SELVOTEC.Core.Tests;

public class FileScanTests
{
    /// <summary>
    /// Uses the same yyyyMMdd form as the stamp the scan puts into each output and diff name.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

    [Fact]
    public void ReplaceScanListsOnlyWordFilesSortedWithDatedPathsInTheSameSubfolder()
    {
        var root = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(root, "source");
        var output = Path.Combine(root, "output");
        // Only .doc and .docx files, in any letter case, are expected back, and even the empty
        // .doc is listed. The .txt, .diff and .docm files are left out.
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        TestDocuments.CreateDocx(Path.Combine(source, "sub", "c.docx"), "c");
        File.WriteAllBytes(Path.Combine(source, "sub", "a.doc"), Array.Empty<byte>());
        TestDocuments.CreateDocx(Path.Combine(source, "B.DOCX"), "b");
        File.WriteAllText(Path.Combine(source, "notes.txt"), "x");
        File.WriteAllText(Path.Combine(source, "sub", "a.diff"), "{}");
        File.WriteAllText(Path.Combine(source, "sub", "d.docm"), "x");
        var service = new FileScanService();

        var items = service.ScanReplaceCandidates(source, output);

        // Results come in path order, so B.DOCX at the root comes before the subfolder. Each
        // output keeps the source's subfolder and extension case with -date before the extension,
        // and the diff shares that stem.
        Assert.Equal(
            new[]
            {
                (Path.Combine(source, "B.DOCX"), Path.Combine(output, "B-" + Today + ".DOCX"), Path.Combine(output, "B-" + Today + ".diff")),
                (Path.Combine(source, "sub", "a.doc"), Path.Combine(output, "sub", "a-" + Today + ".doc"), Path.Combine(output, "sub", "a-" + Today + ".diff")),
                (Path.Combine(source, "sub", "c.docx"), Path.Combine(output, "sub", "c-" + Today + ".docx"), Path.Combine(output, "sub", "c-" + Today + ".diff"))
            },
            items.Select(item => (item.SourcePath, item.OutputPath, item.DiffPath)));
        Assert.All(items, item => Assert.True(item.IsSelected));

        // A blank output folder still lists every file but leaves the output and diff paths empty.
        var withoutOutput = service.ScanReplaceCandidates(source, "  ");

        Assert.Equal(3, withoutOutput.Count);
        Assert.All(withoutOutput, item => Assert.Equal((string.Empty, string.Empty), (item.OutputPath, item.DiffPath)));
    }

    [Fact]
    public void FileNameRulesRunInOrderAndABadResultStopsTheScan()
    {
        var root = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(root, "source");
        Directory.CreateDirectory(source);
        // The $ and the digits in the name let the rules below show literal, regular-expression
        // and case handling.
        var sourcePath = TestDocuments.CreateDocx(Path.Combine(source, "Report $x 2024 memo.docx"), "x");
        var ruleFile = new RuleFile();
        // Case-insensitive literal; its "$" must stay literal.
        ruleFile.Rules.Add(FileNameRule("REPORT", "Doc$", RuleMatchMode.PlainText, caseSensitive: false));
        // Literal "$x" replaced by the literal text "$0".
        ruleFile.Rules.Add(FileNameRule("$x", "$0", RuleMatchMode.PlainText, caseSensitive: true));
        // Regular expression with a group reference.
        ruleFile.Rules.Add(FileNameRule(@"(\d{2})(\d{2})", "[$2$1]", RuleMatchMode.RegularExpression, caseSensitive: true));
        // Matches only what the first rule wrote, so it shows the order.
        ruleFile.Rules.Add(FileNameRule(@"^Doc\$", "Memo", RuleMatchMode.RegularExpression, caseSensitive: true));
        // Case-sensitive: "memo" at the end matches, "Memo" at the start does not.
        ruleFile.Rules.Add(FileNameRule("memo", "note", RuleMatchMode.PlainText, caseSensitive: true));
        // Neither this content rule nor the disabled file-name rule below touches the name.
        ruleFile.Rules.Add(new RuleDefinition { SearchText = "note", ReplacementText = "content", Target = RuleTarget.DocumentContent });
        ruleFile.Rules.Add(new RuleDefinition { SearchText = "note", ReplacementText = "off", Target = RuleTarget.FileName, IsEnabled = false });
        var service = new FileScanService();

        var item = Assert.Single(service.ScanReplaceCandidates(source, Path.Combine(root, "out"), ruleFile));

        // Trace: Report $x 2024 memo becomes Doc$ $x 2024 memo, then Doc$ $0 2024 memo, then Doc$
        // $0 [2420] memo with the two digit pairs swapped, then Memo $0 [2420] memo. The
        // case-sensitive last rule changes only the trailing memo, and -date and the extension
        // follow.
        Assert.Equal(Path.Combine(root, "out", "Memo $0 [2420] note-" + Today + ".docx"), item.OutputPath);
        // Applying only the first five rules gives the same stem, so the two rules left out have
        // no effect.
        Assert.Equal("Memo $0 [2420] note", FileScanService.ApplyRulesToFileName("Report $x 2024 memo", ruleFile.Rules.Take(5).ToList()));

        // A regular expression matching everything, with an empty replacement, leaves no name;
        // this stops the scan with the source path in the message.
        var emptying = new RuleFile { Rules = { FileNameRule(".*", string.Empty, RuleMatchMode.RegularExpression, caseSensitive: true) } };
        var empty = Assert.Throws<InvalidDataException>(() => service.ScanReplaceCandidates(source, Path.Combine(root, "out"), emptying));
        Assert.Equal("文件名规则替换结果为空，无法生成输出文件名。源文件: " + sourcePath, empty.Message);

        // Turning spaces into the separator yields a character a file name cannot hold. The check
        // runs even with no output folder, and the message quotes the rewritten name.
        var separating = new RuleFile { Rules = { FileNameRule(" ", "/", RuleMatchMode.PlainText, caseSensitive: true) } };
        var separator = Assert.Throws<InvalidDataException>(() => service.ScanReplaceCandidates(source, null, separating));
        Assert.Equal(
            "文件名规则替换结果包含非法文件名字符，无法生成输出文件名。源文件: " + sourcePath + "；替换后文件名: Report/$x/2024/memo",
            separator.Message);
    }

    [Fact]
    public void RestoreScanPairsDocumentsWithTheirDiffAndNamesThemFromTheDiff()
    {
        var root = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(root, "source");
        var replaced = Path.Combine(root, "replaced");
        var restore = Path.Combine(root, "restore");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        TestDocuments.CreateDocx(Path.Combine(source, "Report.docx"), "客户张三");
        TestDocuments.CreateDocx(Path.Combine(source, "sub", "Plan.docx"), "张三的计划");
        var ruleFile = new RuleFile();
        ruleFile.Rules.Add(new RuleDefinition { Id = "1", Name = "name", SearchText = "张三", ReplacementText = "某某" });
        ruleFile.Rules.Add(FileNameRule("Report", "R", RuleMatchMode.PlainText, caseSensitive: true));
        ruleFile.Rules.Add(FileNameRule("Plan", "P", RuleMatchMode.PlainText, caseSensitive: true));
        var processing = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));
        var scan = new FileScanService();
        // Each candidate is replaced into the replaced folder, with the Plan document's diff
        // encrypted.
        foreach (var candidate in scan.ScanReplaceCandidates(source, replaced, ruleFile))
        {
            processing.Replace(new ReplaceFileRequest
            {
                SourcePath = candidate.SourcePath,
                SourceRootDirectory = source,
                OutputPath = candidate.OutputPath,
                DiffPath = candidate.DiffPath,
                RuleFile = ruleFile,
                EncryptDiff = candidate.SourcePath.Contains("Plan")
            }, null, CancellationToken.None);
        }

        // The encrypted diff's text contains EncryptedPayload.
        Assert.Contains("EncryptedPayload", File.ReadAllText(Path.Combine(replaced, "sub", "P-" + Today + ".diff")));
        // A document with no diff, and one whose diff and bitmap cannot be read, are added next to
        // the real outputs.
        TestDocuments.CreateDocx(Path.Combine(replaced, "sub", "orphan.docx"), "no diff");
        TestDocuments.CreateDocx(Path.Combine(replaced, "broken.docx"), "bad diff");
        File.WriteAllText(Path.Combine(replaced, "broken.diff"), "not json");
        File.WriteAllText(Path.Combine(replaced, "broken.bmp"), "not a bitmap");

        // The scan is checked once pairing documents with diffs and once with bitmaps.
        foreach (var format in new[] { ".diff", ".bmp" })
        {
            var items = scan.ScanRestoreCandidates(replaced, restore, format);

            // Restore outputs take the source names recorded in the diffs, encrypted or not, and
            // keep the subfolder. The orphan is not listed, and the broken pair is listed under
            // its own stem plus -rcv.
            Assert.Equal(
                new[]
                {
                    (Path.Combine(replaced, "broken.docx"), Path.Combine(replaced, "broken" + format), Path.Combine(restore, "broken-rcv.docx")),
                    (Path.Combine(replaced, "R-" + Today + ".docx"), Path.Combine(replaced, "R-" + Today + format), Path.Combine(restore, "Report.docx")),
                    (Path.Combine(replaced, "sub", "P-" + Today + ".docx"), Path.Combine(replaced, "sub", "P-" + Today + format), Path.Combine(restore, "sub", "Plan.docx"))
                },
                items.Select(item => (item.SourcePath, item.DiffPath, item.OutputPath)));
        }
    }

    [Fact]
    public void DirectoryChecksNameTheFolderAtFault()
    {
        var root = TestDocuments.CreateTempDirectory();
        var first = Path.Combine(root, "first");
        Directory.CreateDirectory(first);
        var second = Path.Combine(root, "second");
        var missing = Path.Combine(root, "missing");
        var service = new FileScanService();
        // Both checks use the same message wording, each with its own pair of folder labels.
        var checks = new (Func<string, string, IList<string>> Validate, string FirstLabel, string SecondLabel)[]
        {
            (service.ValidateReplaceDirectories, "原始文件夹", "替换文件夹"),
            (service.ValidateRestoreDirectories, "替换文件夹", "恢复文件夹")
        };

        foreach (var (validate, firstLabel, secondLabel) in checks)
        {
            // The second folder need not exist.
            Assert.Empty(validate(first, second));
            Assert.Equal(new[] { firstLabel + "不能为空。" }, validate(" ", second));
            Assert.Equal(new[] { secondLabel + "不能为空。" }, validate(first, null));
            Assert.Equal(new[] { firstLabel + "不存在：" + missing }, validate(missing, second));
            // A trailing separator does not hide that both paths name the same folder.
            Assert.Equal(new[] { firstLabel + "与" + secondLabel + "不能是同一个文件夹。" }, validate(first, first + Path.DirectorySeparatorChar));
            Assert.Equal(new[] { secondLabel + "不能位于" + firstLabel + "之内。" }, validate(first, Path.Combine(first, "out")));
            // With a drive or file-system root as the first folder, a folder under it still counts
            // as inside.
            Assert.Equal(new[] { secondLabel + "不能位于" + firstLabel + "之内。" }, validate(Path.GetPathRoot(first)!, first));
        }
    }

    /// <summary>
    /// Builds a rule aimed at the file name, with the given match mode and case setting.
    /// </summary>
    private static RuleDefinition FileNameRule(string search, string replacement, RuleMatchMode mode, bool caseSensitive)
    {
        return new RuleDefinition
        {
            Target = RuleTarget.FileName,
            MatchMode = mode,
            SearchText = search,
            ReplacementText = replacement,
            IsCaseSensitive = caseSensitive
        };
    }
}
