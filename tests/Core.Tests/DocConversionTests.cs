/*
 * Drives DocumentProcessingService through Replace and Restore where the source or the output is a
 * .doc. OfficeDocConversionService is used both inside the service and directly, to make .doc
 * files and to read them back. The first test round-trips a .doc into .doc and into .docx, then
 * compares the restored text with that of the .docx it was made from. The second builds the
 * service without a converter and checks that every .doc path is refused with one message while
 * .docx still works. The third feeds a file the converter cannot export and checks the error and
 * the empty output folder.
 */
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Xunit;

namespace SELVOTEC.Core.Tests;

/// <summary>
/// .doc in and out of Replace and Restore through OfficeDocConversionService (LibreOffice).
/// Each conversion takes a second or two, so the tests keep their number small.
/// </summary>
public class DocConversionTests
{
    /// <summary>
    /// Only the first paragraph contains the rule's search text, so each Replace records one text
    /// operation.
    /// </summary>
    private static readonly string[] OriginalParagraphs = { "客户张三的合同", "Secret plan" };

    [Fact]
    public void DocReplacedIntoDocOrDocxAndRestoredToDocGivesOriginalText()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var sourceDocx = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), OriginalParagraphs);
        var sourceDoc = Path.Combine(directory, "a.doc");
        var converter = new OfficeDocConversionService(null);
        // The .doc source is made by converting a generated .docx, and that .docx's text is the
        // reference for every restore.
        converter.Convert(sourceDocx, sourceDoc);
        var ruleFilePath = WriteRuleFile(directory, out var ruleFile);
        var service = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));
        var originalText = TestDocuments.ReadAllText(sourceDocx);

        // .doc into .doc, and back into .doc.
        var replaced = Replace(service, sourceDoc, Path.Combine(directory, "doc", "a.doc"), ruleFile);
        Assert.Equal(1, replaced.TextOperationCount);
        // IsWordBinary shows the output is a real .doc and not a renamed zip.
        Assert.True(IsWordBinary(replaced.OutputPath));
        var restored = Restore(service, replaced, Path.Combine(directory, "doc-restored", "a.doc"), ruleFilePath);
        Assert.True(IsWordBinary(restored.OutputPath));
        // Restored .doc text is read by converting the file back to .docx.
        Assert.Equal(originalText, ReadDocText(converter, restored.OutputPath));

        // .doc into .docx, and back into .doc.
        replaced = Replace(service, sourceDoc, Path.Combine(directory, "docx", "a.docx"), ruleFile);
        Assert.Equal(1, replaced.TextOperationCount);
        // The replacement is cut to the width of the two matched CJK characters, so only the first
        // two characters of the replacement text are written.
        Assert.Contains("客户某某的合同", TestDocuments.ReadAllText(replaced.OutputPath));
        restored = Restore(service, replaced, Path.Combine(directory, "docx-restored", "a.doc"), ruleFilePath);
        Assert.True(IsWordBinary(restored.OutputPath));
        Assert.Equal(originalText, ReadDocText(converter, restored.OutputPath));
    }

    [Fact]
    public void WithoutConversionServiceDocIsRefusedWhileDocxWorks()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var sourceDocx = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), OriginalParagraphs);
        var sourceDoc = Path.Combine(directory, "b.doc");
        File.WriteAllBytes(sourceDoc, new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });
        var ruleFilePath = WriteRuleFile(directory, out var ruleFile);
        // Built without a conversion service, so any .doc source or output must be refused.
        var service = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()), null, null, new FontValidationService());

        var docSource = Assert.Throws<NotSupportedException>(() => Replace(service, sourceDoc, Path.Combine(directory, "out1", "b.docx"), ruleFile));
        Assert.Equal("当前配置未提供 .doc 转换能力。", docSource.Message);
        var docOutput = Assert.Throws<NotSupportedException>(() => Replace(service, sourceDocx, Path.Combine(directory, "out2", "a.doc"), ruleFile));
        // A .doc source and a .doc output are refused with the same message.
        Assert.Equal(docOutput.Message, docSource.Message);
        // GetFiles would throw on a missing folder, so both output folders exist yet hold no file.
        Assert.Empty(Directory.GetFiles(Path.Combine(directory, "out1")));
        Assert.Empty(Directory.GetFiles(Path.Combine(directory, "out2")));

        var replaced = Replace(service, sourceDocx, Path.Combine(directory, "out3", "a.docx"), ruleFile);
        Assert.Contains("客户某某的合同", TestDocuments.ReadAllText(replaced.OutputPath));
        // Restore refuses a .doc output the same way, while a .docx output gives the original text
        // back.
        var restoreToDoc = Assert.Throws<NotSupportedException>(() => Restore(service, replaced, Path.Combine(directory, "restored", "a.doc"), ruleFilePath));
        Assert.Equal(docSource.Message, restoreToDoc.Message);
        var restored = Restore(service, replaced, Path.Combine(directory, "restored", "a.docx"), ruleFilePath);
        Assert.Equal(TestDocuments.ReadAllText(sourceDocx), TestDocuments.ReadAllText(restored.OutputPath));
    }

    [Fact]
    public void FailedConversionCarriesLibreOfficeOutputAndLeavesNoTemporaryFiles()
    {
        var directory = TestDocuments.CreateTempDirectory();
        // A PNG under a .doc name: LibreOffice opens it as a picture, which has no Word export.
        var source = Path.Combine(directory, "picture.doc");
        File.WriteAllBytes(source, OnePixelPng());
        var ruleFilePath = WriteRuleFile(directory, out var ruleFile);
        var service = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));
        var outputDirectory = Path.Combine(directory, "out");

        // The converter's failure surfaces as an InvalidOperationException that carries the
        // converter's own output.
        var error = Assert.Throws<InvalidOperationException>(() => Replace(service, source, Path.Combine(outputDirectory, "picture.docx"), ruleFile));

        Assert.Contains("LibreOffice 输出=", error.Message);
        Assert.Contains("source file could not be loaded", error.Message);
        // The output folder exists but is empty, so no converted or temporary file is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(outputDirectory));
    }

    /// <summary>
    /// Replace takes the RuleFile object while Restore takes the saved path, so the helper returns
    /// both.
    /// </summary>
    private static string WriteRuleFile(string directory, out RuleFile ruleFile)
    {
        ruleFile = new RuleFile();
        ruleFile.Rules.Add(new RuleDefinition { Id = "1", Name = "name", SearchText = "张三", ReplacementText = "某某人" });
        var path = Path.Combine(directory, "rules.json");
        File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(ruleFile));
        return path;
    }

    /// <summary>
    /// The diff path sits beside the output, with the .diff extension.
    /// </summary>
    private static FileProcessResult Replace(DocumentProcessingService service, string source, string output, RuleFile ruleFile)
    {
        return service.Replace(new ReplaceFileRequest
        {
            SourcePath = source,
            OutputPath = output,
            DiffPath = Path.ChangeExtension(output, ".diff"),
            RuleFile = ruleFile
        }, null, CancellationToken.None);
    }

    private static FileProcessResult Restore(DocumentProcessingService service, FileProcessResult replaced, string output, string ruleFilePath)
    {
        return service.Restore(new RestoreFileRequest
        {
            ReplacedPath = replaced.OutputPath,
            DiffPath = replaced.DiffPath,
            OutputPath = output,
            CurrentRuleFilePath = ruleFilePath
        }, null, CancellationToken.None);
    }

    private static string ReadDocText(OfficeDocConversionService converter, string docPath)
    {
        // A fresh name in the .doc's folder keeps repeated reads from overwriting each other.
        var docxPath = Path.Combine(Path.GetDirectoryName(docPath)!, Guid.NewGuid().ToString("N") + ".docx");
        converter.Convert(docPath, docxPath);
        return TestDocuments.ReadAllText(docxPath);
    }

    /// <summary>
    /// A .doc is an OLE compound file; a .docx copied under a .doc name would be a zip.
    /// </summary>
    private static bool IsWordBinary(string path)
    {
        var header = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        // Only the first eight bytes are compared, and a shorter file fails.
        return File.ReadAllBytes(path).Take(header.Length).SequenceEqual(header);
    }

    private static byte[] OnePixelPng()
    {
        return Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
    }
}
