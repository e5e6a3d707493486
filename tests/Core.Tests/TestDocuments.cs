using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SELVOTEC.Core.Tests;

/// <summary>
/// Builds the .docx files the tests run on, and reads their text back, story by story.
/// </summary>
internal static class TestDocuments
{
    public static string CreateTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "selvotec-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static Paragraph Paragraph(string text) => new Paragraph(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    /// <summary>
    /// A document whose body holds the given paragraphs.
    /// </summary>
    public static string CreateDocx(string path, params string[] paragraphs)
    {
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var mainPart = document.AddMainDocumentPart();
            mainPart.Document = new Document(new Body(paragraphs.Select(Paragraph)));
        }

        return path;
    }

    /// <summary>
    /// Text of every paragraph in the main part, headers, footers, footnotes and comments.
    /// </summary>
    public static string ReadAllText(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var mainPart = document.MainDocumentPart!;
        var roots = new List<OpenXmlElement> { mainPart.Document };
        roots.AddRange(mainPart.HeaderParts.Select(part => part.Header));
        roots.AddRange(mainPart.FooterParts.Select(part => part.Footer));
        if (mainPart.FootnotesPart != null)
        {
            roots.Add(mainPart.FootnotesPart.Footnotes);
        }

        if (mainPart.WordprocessingCommentsPart != null)
        {
            roots.Add(mainPart.WordprocessingCommentsPart.Comments);
        }

        return string.Join("\n", roots.SelectMany(root => root.Descendants<Paragraph>()).Select(paragraph => paragraph.InnerText));
    }
}
