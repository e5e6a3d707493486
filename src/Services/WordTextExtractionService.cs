using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

/// <summary>
/// Reads the text a reader sees in a Word document: body, headers, footers, footnotes, endnotes
/// and comments, without field codes, deleted text or hidden runs.
/// </summary>
public class WordTextExtractionService
{
    /// <summary>
    /// A .doc is first converted to a temporary .docx. The text has one line per paragraph.
    /// </summary>
    public ExtractedDocumentText ExtractVisibleText(string path)
    {
        var docxPath = path;
        if (string.Equals(Path.GetExtension(path), ".doc", StringComparison.OrdinalIgnoreCase))
        {
            docxPath = Path.Combine(Path.GetTempPath(), "SELVOTEC", "extract", Guid.NewGuid().ToString("N") + ".docx");
            Directory.CreateDirectory(Path.GetDirectoryName(docxPath)!);
            new OfficeDocConversionService(null).Convert(path, docxPath);
        }

        try
        {
            var builder = new StringBuilder();
            using (var document = WordprocessingDocument.Open(docxPath, false))
            {
                foreach (var part in DocumentProcessingService.EnumerateTextParts(document))
                {
                    foreach (var paragraph in part.Root!.Descendants<Paragraph>())
                    {
                        // Text of a nested paragraph, as in a text box, belongs to that paragraph's line.
                        builder.AppendLine(string.Concat(paragraph.Descendants<Text>()
                            .Where(text => ReferenceEquals(text.Ancestors<Paragraph>().First(), paragraph) &&
                                DocumentProcessingService.IsVisibleText(text))
                            .Select(text => text.Text)));
                    }
                }
            }

            return new ExtractedDocumentText { FilePath = path, VisibleText = builder.ToString() };
        }
        finally
        {
            if (!ReferenceEquals(docxPath, path))
            {
                File.Delete(docxPath);
            }
        }
    }
}
