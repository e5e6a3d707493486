/*
 * Exercises DocumentProcessingService.Replace and Restore on .docx files built in code. It covers
 * masking text in the body, a table, a header, a footnote and a comment; noise on PNG and SVG
 * pictures; restore from a plain diff, its bitmap and an encrypted diff; output naming when a file
 * name is taken; font warnings; refusals for broken field results, non-Word sources and mismatched
 * restore inputs; and text held in WordArt and text boxes. All tests use a service built on a
 * BmpDiffCodec-backed DiffSerializationService. The Replace helper derives output and diff paths
 * from the source name, and SaveRules writes the rule file Restore checks the diff against.
 */
using System.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace SELVOTEC.Core.Tests;

public class ReplaceRestoreTests
{
    /// <summary>
    /// A non-bitmap picture: after Replace and Restore, its part holds the converted bitmap stored
    /// in the diff, not these bytes.
    /// </summary>
    private const string SvgText = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"32\" height=\"32\"><rect width=\"32\" height=\"32\" fill=\"#3366cc\"/><circle cx=\"16\" cy=\"16\" r=\"10\" fill=\"#ffcc00\"/></svg>";

    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own service.
    /// </summary>
    private readonly DocumentProcessingService _service = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));

    [Fact]
    public void ReplaceMasksEveryRuleKindInEveryStoryAndSkipsInactiveRules()
    {
        var directory = TestDocuments.CreateTempDirectory();
        // The sample has no pictures, so every operation below is a text operation.
        var source = CreateSample(Path.Combine(directory, "sample.docx"), false);

        var result = Replace(source, Path.Combine(directory, "out"), SampleRules());

        // The output and diff keep the requested paths, and the bitmap is written beside them with
        // the .bmp extension.
        Assert.Equal(Path.Combine(directory, "out", "sample.docx"), result.OutputPath);
        Assert.Equal(Path.Combine(directory, "out", "sample.diff"), result.DiffPath);
        Assert.Equal(Path.Combine(directory, "out", "sample.bmp"), result.BmpPath);
        Assert.True(File.Exists(result.OutputPath) && File.Exists(result.DiffPath) && File.Exists(result.BmpPath));
        // Eight matches: the name split over two runs of the first paragraph, the capitalised
        // Secret only, the whole word cat but not concat, the e-mail address, and one name each in
        // the table, header, footnote and comment.
        Assert.Equal(8, result.TextOperationCount);
        Assert.Equal(0, result.ImageOperationCount);
        // "张三" (width 4) keeps "某某" of "某某人", "cat" (width 3) "小" of "小狗" and a space,
        // "Secret" and the e-mail are padded; the disabled, empty and file-name rules do nothing.
        Assert.Equal(
            string.Join("\n", "客户某某的合同", "X      secret", "小  concat", "mail bob@x.cn       ", "表格某某", "正文", "批注处", "页眉某某", "脚注某某", "批注某某"),
            TestDocuments.ReadAllText(result.OutputPath));
        // Padding counts characters: Secret has six, so X is followed by five spaces before the
        // original space, and the address's fifteen become eight plus seven spaces. The rewritten
        // package must also pass OpenXmlValidator with no errors.
        using var output = WordprocessingDocument.Open(result.OutputPath, false);
        Assert.Empty(new OpenXmlValidator().Validate(output));
    }

    [Fact]
    public void ImageReplacementPutsNoiseOnPngAndSvgRepeatablyWithAFixedSeed()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = CreateSample(Path.Combine(directory, "sample.docx"), true);
        var original = PictureBytes(source);

        // The same seed on two runs must give byte-identical pictures.
        var first = Replace(source, Path.Combine(directory, "out1"), null, images: true, seed: 42);
        var second = Replace(source, Path.Combine(directory, "out2"), null, images: true, seed: 42);

        // One operation each for the PNG and the SVG.
        Assert.Equal(2, first.ImageOperationCount);
        var masked = PictureBytes(first.OutputPath);
        Assert.Equal(2, masked.Count);
        Assert.NotEqual(original[0], masked[0]);
        Assert.NotEqual(original[1], masked[1]);
        Assert.Equal(masked, PictureBytes(second.OutputPath));
    }

    [Fact]
    public void RestoreFromDiffBmpAndEncryptedDiffGivesTextAndPicturesBack()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = CreateSample(Path.Combine(directory, "sample.docx"), true);
        var rules = SampleRules();
        // The rule file is saved before Replace so each restore can check the rules that Replace
        // used.
        var ruleFilePath = SaveRules(directory, rules);
        var originalText = TestDocuments.ReadAllText(source);
        var originalPng = PictureBytes(source)[0];

        var plain = Replace(source, Path.Combine(directory, "plain"), rules, images: true);
        var encrypted = Replace(source, Path.Combine(directory, "encrypted"), rules, images: true, encrypt: true);

        // None of the masked originals appears in the encrypted diff's text.
        var diffText = File.ReadAllText(encrypted.DiffPath);
        Assert.DoesNotContain("张三", diffText);
        Assert.DoesNotContain("bob@example.com", diffText);
        Assert.DoesNotContain("Secret", diffText);
        var serialization = new DiffSerializationService(new BmpDiffCodec());
        // The source file name can still be read from the encrypted diff through ReadMetadata.
        Assert.Equal("sample.docx", serialization.ReadMetadata(encrypted.DiffPath).SourceDocument.FileName);

        // Three restores: from the plain diff, from the bitmap written with it, and from the
        // encrypted diff.
        foreach (var (result, diffPath, name) in new[] { (plain, plain.DiffPath, "diff"), (plain, plain.BmpPath, "bmp"), (encrypted, encrypted.DiffPath, "encrypted") })
        {
            var restored = _service.Restore(new RestoreFileRequest
            {
                ReplacedPath = result.OutputPath,
                DiffPath = diffPath,
                OutputPath = Path.Combine(directory, "restored", name + ".docx"),
                CurrentRuleFilePath = ruleFilePath
            }, null, CancellationToken.None);

            Assert.Equal(originalText, TestDocuments.ReadAllText(restored.OutputPath));
            var pictures = PictureBytes(restored.OutputPath);
            // The PNG comes back byte for byte.
            Assert.Equal(originalPng, pictures[0]);
            // The SVG comes back as the converted bitmap recorded in its nonBitmap operation.
            var svgOperation = serialization.Load(diffPath).Document.Payload.Operations.Single(item => item.SourceKind == "nonBitmap");
            Assert.Equal(Convert.FromBase64String(svgOperation.ConvertedBitmapImage.Data), pictures[1]);
        }
    }

    [Fact]
    public void TakenOutputDiffOrBmpNameGivesAllThreeTheSameSuffixAndAFileNameOperation()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), "张三");
        var outputDirectory = Path.Combine(directory, "out");
        Directory.CreateDirectory(outputDirectory);
        // Only the bitmap name is taken, yet all three outputs move to the _1 suffix.
        File.WriteAllText(Path.Combine(outputDirectory, "a.bmp"), "taken");

        var result = Replace(source, outputDirectory, SampleRules());

        Assert.Equal(Path.Combine(outputDirectory, "a_1.docx"), result.OutputPath);
        Assert.Equal(Path.Combine(outputDirectory, "a_1.diff"), result.DiffPath);
        Assert.Equal(Path.Combine(outputDirectory, "a_1.bmp"), result.BmpPath);
        Assert.True(File.Exists(result.OutputPath) && File.Exists(result.DiffPath) && File.Exists(result.BmpPath));
        // The rename is recorded as a fileName operation from the requested name to the one
        // written.
        var operation = new DiffSerializationService(new BmpDiffCodec()).Load(result.DiffPath).Document.Payload.Operations
            .Single(item => item.Type == "fileName");
        Assert.Equal("a.docx", operation.OriginalText);
        Assert.Equal("a_1.docx", operation.WrittenText);
    }

    [Fact]
    public void MissingFontIsReportedAsAWarningAndReplaceGoesOn()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(directory, "font.docx");
        // A run that asks for a font that is not installed.
        using (var document = WordprocessingDocument.Create(source, WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(
                new RunProperties(new RunFonts { Ascii = "Some Font That Does Not Exist" }),
                new Text("张三")))));
        }

        var progress = new ProgressRecorder();
        var result = Replace(source, Path.Combine(directory, "out"), SampleRules(), progress: progress);

        // The missing font only raises a warning progress report naming it, and the match is still
        // replaced.
        Assert.Contains(progress.Reports, item => item.IsWarning && item.Message.Contains("Some Font That Does Not Exist"));
        Assert.Equal(1, result.TextOperationCount);
        Assert.Equal("某某", TestDocuments.ReadAllText(result.OutputPath));
    }

    [Fact]
    public void BrokenFieldResultStopsReplaceAndLeavesNoFiles()
    {
        var directory = TestDocuments.CreateTempDirectory();
        // The second paragraph holds the error text that a broken cross-reference shows.
        var source = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), "张三", "见错误!未找到引用源。");
        var outputDirectory = Path.Combine(directory, "out");

        var error = Assert.Throws<InvalidDataException>(() => Replace(source, outputDirectory, SampleRules()));

        Assert.StartsWith("文档验证失败：检测到交叉引用/域结果错误，禁止输出当前替换结果。", error.Message);
        Assert.Contains("错误!未找到引用源", error.Message);
        // The output folder exists but has no file, so nothing is kept from a refused replace.
        Assert.Empty(Directory.GetFiles(outputDirectory));
    }

    [Fact]
    public void SourceThatIsNotAWordDocumentIsRefusedBeforeAnythingIsWritten()
    {
        var directory = TestDocuments.CreateTempDirectory();
        // A plain text file that holds a matching name.
        var source = Path.Combine(directory, "a.txt");
        File.WriteAllText(source, "张三");
        var outputDirectory = Path.Combine(directory, "out");

        var error = Assert.Throws<NotSupportedException>(() => _service.Replace(new ReplaceFileRequest
        {
            SourcePath = source,
            OutputPath = Path.Combine(outputDirectory, "a.docx"),
            DiffPath = Path.Combine(outputDirectory, "a.diff"),
            RuleFile = SampleRules()
        }, null, CancellationToken.None));

        Assert.Equal("当前版本仅支持 .doc 与 .docx 文档。", error.Message);
        // The refusal comes before even the output folder is created.
        Assert.False(Directory.Exists(outputDirectory));
    }

    [Fact]
    public void RestoreIsRefusedForAChangedDocumentAMissingOrOtherRuleFileAndAnotherAppVersion()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), "张三");
        var rules = SampleRules();
        var ruleFilePath = SaveRules(directory, rules);
        var result = Replace(source, Path.Combine(directory, "out"), rules);

        // A copy of the replaced output with one paragraph added, so its fingerprint no longer
        // matches the diff.
        var changedPath = Path.Combine(directory, "changed.docx");
        File.Copy(result.OutputPath, changedPath);
        using (var document = WordprocessingDocument.Open(changedPath, true))
        {
            document.MainDocumentPart!.Document.Body!.Append(TestDocuments.Paragraph("新增"));
        }

        // The rule object changes only after ruleFilePath was saved, so that file still holds the
        // original rules while the new file holds different ones.
        rules.Rules[0].ReplacementText = "王五";
        var otherRulePath = Path.Combine(directory, "other.json");
        File.WriteAllText(otherRulePath, JsonConvert.SerializeObject(rules));

        // Only the recorded program version is changed, in a copy of the diff's JSON.
        var json = JObject.Parse(File.ReadAllText(result.DiffPath));
        json["App"]!["Version"] = "0.0.0.1";
        var otherVersionDiff = Path.Combine(directory, "other.diff");
        File.WriteAllText(otherVersionDiff, json.ToString());

        string Refusal(string replacedPath, string diffPath, string? rulePath) => Assert.Throws<InvalidDataException>(() => _service.Restore(new RestoreFileRequest
        {
            ReplacedPath = replacedPath,
            DiffPath = diffPath,
            OutputPath = Path.Combine(directory, "restored", "a.docx"),
            CurrentRuleFilePath = rulePath
        }, null, CancellationToken.None)).Message;

        // Only the start of this message is fixed.
        Assert.StartsWith("恢复输入文档与差异文件记录的替换后文档指纹不匹配。", Refusal(changedPath, result.DiffPath, ruleFilePath));
        Assert.Equal("恢复时必须提供与差异文件匹配的规则文件。", Refusal(result.OutputPath, result.DiffPath, null));
        // The bitmap is checked against the rule file the same way as the diff.
        Assert.Equal("当前规则文件与差异文件记录的规则指纹不匹配。", Refusal(result.OutputPath, result.BmpPath, otherRulePath));
        Assert.Equal("差异文件程序版本与当前程序不兼容。", Refusal(result.OutputPath, otherVersionDiff, ruleFilePath));
        // No refused restore creates the output folder.
        Assert.False(Directory.Exists(Path.Combine(directory, "restored")));
    }

    [Fact]
    public void WordArtTextIsMaskedAndRestoredThroughAnOrdinaryBitmap()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(directory, "art.docx");
        using (var document = WordprocessingDocument.Create(source, WordprocessingDocumentType.Document))
        {
            // A VML shape whose only text is the string attribute of its text path.
            var shape = new DocumentFormat.OpenXml.Vml.Shape(new DocumentFormat.OpenXml.Vml.TextPath { String = "张三公司" }) { Style = "width:100pt;height:20pt" };
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Picture(shape)))));
        }

        var rules = SampleRules();
        var result = Replace(source, Path.Combine(directory, "out"), rules);

        // The matched name at the start is masked inside the attribute with the first two
        // characters of the replacement, and the rest is kept.
        Assert.Equal("某某公司", WordArtText(result.OutputPath));
        // The diff's bitmap is an ordinary 24-bit image; one that carries no diff is refused.
        using (var bitmap = new Bitmap(result.BmpPath))
        {
            Assert.Equal(System.Drawing.Imaging.PixelFormat.Format24bppRgb, bitmap.PixelFormat);
        }

        using (var plain = new Bitmap(8, 8, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            plain.Save(Path.Combine(directory, "plain.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        }

        Assert.Throws<InvalidDataException>(() => new DiffSerializationService(new BmpDiffCodec()).Load(Path.Combine(directory, "plain.bmp")));
        // Restore from the bitmap alone puts the original WordArt text back.
        var restored = _service.Restore(new RestoreFileRequest
        {
            ReplacedPath = result.OutputPath,
            DiffPath = result.BmpPath,
            OutputPath = Path.Combine(directory, "restored", "art.docx"),
            CurrentRuleFilePath = SaveRules(directory, rules)
        }, null, CancellationToken.None);
        Assert.Equal("张三公司", WordArtText(restored.OutputPath));
    }

    [Fact]
    public void TextBoxTextIsMaskedOnceAsItsOwnParagraphAndRestored()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = Path.Combine(directory, "box.docx");
        using (var document = WordprocessingDocument.Create(source, WordprocessingDocumentType.Document))
        {
            // The text box paragraph sits inside the same body paragraph as the visible run.
            var textBox = new DocumentFormat.OpenXml.Vml.TextBox(new TextBoxContent(TestDocuments.Paragraph("Secret")));
            document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(
                new Run(new Text("客户")),
                new Run(new Picture(new DocumentFormat.OpenXml.Vml.Shape(textBox) { Style = "width:100pt;height:20pt" })))));
        }

        var rules = new RuleFile();
        // The rule is not case-sensitive, so it matches the capitalised word, and the replacement
        // has the same length.
        rules.Rules.Add(new RuleDefinition { Id = "1", Name = "upper", SearchText = "secret", ReplacementText = "SECRET" });
        var result = Replace(source, Path.Combine(directory, "out"), rules);

        // A single operation: the text box paragraph is masked once, as its own paragraph, and the
        // body run has nothing to match.
        Assert.Equal(1, result.TextOperationCount);
        var operation = new DiffSerializationService(new BmpDiffCodec()).Load(result.DiffPath).Document.Payload.Operations.Single(item => item.Type == "text");
        Assert.Equal("textbox", operation.ObjectType);
        var restored = _service.Restore(new RestoreFileRequest
        {
            ReplacedPath = result.OutputPath,
            DiffPath = result.DiffPath,
            OutputPath = Path.Combine(directory, "restored", "box.docx"),
            CurrentRuleFilePath = SaveRules(directory, rules)
        }, null, CancellationToken.None);
        Assert.Equal(TestDocuments.ReadAllText(source), TestDocuments.ReadAllText(restored.OutputPath));
    }

    /// <summary>
    /// Output and diff are named after the source stem in the given folder, always as .docx and
    /// .diff. Null rules are allowed for picture-only runs.
    /// </summary>
    private FileProcessResult Replace(string source, string outputDirectory, RuleFile? rules, bool images = false, int? seed = null, bool encrypt = false, IProgress<FileProcessProgress>? progress = null)
    {
        var name = Path.GetFileNameWithoutExtension(source);
        return _service.Replace(new ReplaceFileRequest
        {
            SourcePath = source,
            OutputPath = Path.Combine(outputDirectory, name + ".docx"),
            DiffPath = Path.Combine(outputDirectory, name + ".diff"),
            RuleFile = rules,
            EnableImageReplacement = images,
            FixedImageSeed = seed,
            EncryptDiff = encrypt
        }, progress, CancellationToken.None);
    }

    /// <summary>
    /// Seven rules: plain, case-sensitive, whole word, regular expression with a group, disabled,
    /// empty search text and a file-name target. The last three must change no content.
    /// </summary>
    private static RuleFile SampleRules()
    {
        var ruleFile = new RuleFile();
        ruleFile.Rules.Add(new RuleDefinition { Id = "1", Name = "plain", SearchText = "张三", ReplacementText = "某某人" });
        ruleFile.Rules.Add(new RuleDefinition { Id = "2", Name = "case", SearchText = "Secret", ReplacementText = "X", IsCaseSensitive = true });
        ruleFile.Rules.Add(new RuleDefinition { Id = "3", Name = "word", SearchText = "cat", ReplacementText = "小狗", IsWholeWord = true });
        ruleFile.Rules.Add(new RuleDefinition { Id = "4", Name = "regex", MatchMode = RuleMatchMode.RegularExpression, SearchText = @"(\w+)@example\.com", ReplacementText = "$1@x.cn" });
        ruleFile.Rules.Add(new RuleDefinition { Id = "5", Name = "disabled", SearchText = "客户", ReplacementText = "甲乙", IsEnabled = false });
        ruleFile.Rules.Add(new RuleDefinition { Id = "6", Name = "empty", SearchText = string.Empty, ReplacementText = "空" });
        ruleFile.Rules.Add(new RuleDefinition { Id = "7", Name = "file name", SearchText = "合同", ReplacementText = "文件", Target = RuleTarget.FileName });
        return ruleFile;
    }

    /// <summary>
    /// Always writes rules.json in the given folder, replacing any earlier copy.
    /// </summary>
    private static string SaveRules(string directory, RuleFile rules)
    {
        var path = Path.Combine(directory, "rules.json");
        File.WriteAllText(path, JsonConvert.SerializeObject(rules));
        return path;
    }

    /// <summary>
    /// Text in the body, a table cell, a header, a footnote and a comment; optionally a PNG and an
    /// SVG picture in the body.
    /// </summary>
    private static string CreateSample(string path, bool withPictures)
    {
        // The using declaration saves the package when the method returns, after every part has
        // been added.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        // The first paragraph splits the name across two runs with different formatting, so a
        // match has to span both runs.
        var body = new Body(
            new Paragraph(new Run(new Text("客户张")), new Run(new RunProperties(new RunStyle { Val = "Strong" }, new Bold()), new Text("三的合同"))),
            TestDocuments.Paragraph("Secret secret"),
            TestDocuments.Paragraph("cat concat"),
            TestDocuments.Paragraph("mail bob@example.com"),
            new Table(new TableProperties(), new TableGrid(new GridColumn { Width = "2000" }), new TableRow(new TableCell(TestDocuments.Paragraph("表格张三")))),
            new Paragraph(new Run(new Text("正文")), new Run(new FootnoteReference { Id = 1 })),
            new Paragraph(new CommentRangeStart { Id = "0" }, new Run(new Text("批注处")), new CommentRangeEnd { Id = "0" }, new Run(new CommentReference { Id = "0" })));
        main.Document = new Document(body);
        if (withPictures)
        {
            // Pictures are appended before the section properties below, so those properties stay
            // the body's last child.
            body.Append(new Paragraph(new Run(Picture(main, ImagePartType.Png, PngBytes(), 1)), new Run(Picture(main, ImagePartType.Svg, System.Text.Encoding.UTF8.GetBytes(SvgText), 2))));
        }

        var header = main.AddNewPart<HeaderPart>();
        header.Header = new Header(TestDocuments.Paragraph("页眉张三"));
        // The header is linked through the section properties' default header reference.
        body.Append(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }));
        // Footnote id 1 and comment id 0 match the references placed in the body.
        main.AddNewPart<FootnotesPart>().Footnotes = new Footnotes(new Footnote(TestDocuments.Paragraph("脚注张三")) { Id = 1 });
        main.AddNewPart<WordprocessingCommentsPart>().Comments = new Comments(new Comment(TestDocuments.Paragraph("批注张三")) { Id = "0", Author = "test" });
        return path;
    }

    private static byte[] PngBytes()
    {
        // x*8 and y*8 run from 0 to 248, inside the byte range, giving each pixel its own colour.
        using var bitmap = new Bitmap(32, 32);
        for (var x = 0; x < 32; x++)
        {
            for (var y = 0; y < 32; y++)
            {
                bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(255, x * 8, y * 8, 128));
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// An inline picture as Word writes it, 32 by 32 pixels, its blip embedding a new image part.
    /// </summary>
    private static Drawing Picture(MainDocumentPart main, PartTypeInfo type, byte[] bytes, uint id)
    {
        // 32 pixels at 9525 EMU each, the EMU size of a pixel at 96 dpi, makes 304800.
        const long size = 32 * 9525;
        var part = main.AddImagePart(type);
        using (var stream = new MemoryStream(bytes))
        {
            part.FeedData(stream);
        }

        // An inline drawing whose picture blip embeds the new part by its relationship id.
        return new Drawing(new DW.Inline(
            new DW.Extent { Cx = size, Cy = size },
            new DW.DocProperties { Id = id, Name = "Picture " + id },
            new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = id, Name = "image" + id }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(
                    new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = size, Cy = size }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
    }

    /// <summary>
    /// The bytes of each picture in the body, in document order.
    /// </summary>
    private static List<byte[]> PictureBytes(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var main = document.MainDocumentPart!;
        // Blips are taken from the main document part only, in document order.
        return main.Document.Descendants<A.Blip>().Select(blip =>
        {
            using var stream = main.GetPartById(blip.Embed!.Value!).GetStream();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }).ToList();
    }

    private static string WordArtText(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        // Single fails unless the document holds exactly one text path.
        return document.MainDocumentPart!.Document.Descendants<DocumentFormat.OpenXml.Vml.TextPath>().Single().String!.Value!;
    }

    /// <summary>
    /// Collects every progress report so a test can look for warnings.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<FileProcessProgress>
    {
        public List<FileProcessProgress> Reports { get; } = new List<FileProcessProgress>();

        public void Report(FileProcessProgress value) => Reports.Add(value);
    }
}
