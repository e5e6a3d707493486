using System.Drawing.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SELVOTEC.Core.Services;

/// <summary>
/// Finds the fonts a .docx names that this machine doesn't have. Nothing is installed: Replace and
/// Restore report the missing fonts as a warning and go on.
/// </summary>
public class FontValidationService : IFontValidationService
{
    public FontValidationResult Validate(string docxPath)
    {
        var named = new List<string>();
        using (var document = WordprocessingDocument.Open(docxPath, false))
        {
            var mainPart = document.MainDocumentPart;
            if (mainPart?.FontTablePart?.Fonts != null)
            {
                named.AddRange(mainPart.FontTablePart.Fonts.Elements<Font>().Select(font => font.Name?.Value));
            }

            // Theme references (asciiTheme and the like) are left aside; only named fonts count.
            var roots = new DocumentFormat.OpenXml.OpenXmlPartRootElement?[] { mainPart?.Document, mainPart?.StyleDefinitionsPart?.Styles }
                .Concat(mainPart?.HeaderParts.Select(part => part.Header) ?? Enumerable.Empty<Header>())
                .Concat(mainPart?.FooterParts.Select(part => part.Footer) ?? Enumerable.Empty<Footer>())
                .Where(root => root != null);
            foreach (var runFonts in roots.SelectMany(root => root!.Descendants<RunFonts>()))
            {
                named.Add(runFonts.Ascii?.Value);
                named.Add(runFonts.HighAnsi?.Value);
                named.Add(runFonts.EastAsia?.Value);
                named.Add(runFonts.ComplexScript?.Value);
            }
        }

        using var installedFonts = new InstalledFontCollection();
        var installed = new HashSet<string>(installedFonts.Families.Select(family => family.Name), StringComparer.OrdinalIgnoreCase);
        var result = new FontValidationResult();
        foreach (var font in named.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!installed.Contains(font!))
            {
                result.MissingFonts.Add(font!);
            }
        }

        return result;
    }

    public FontValidationResult EnsureFontsAvailable(string docxPath)
    {
        return Validate(docxPath);
    }
}

/// <summary>
/// The fonts a document names that are not installed, each once.
/// </summary>
public sealed class FontValidationResult
{
    public IList<string> MissingFonts { get; } = new List<string>();
}
