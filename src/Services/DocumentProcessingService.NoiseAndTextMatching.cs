/*
 * Adds deterministic or random pixel noise to bitmaps, and finds rule matches in the visible text
 * of Word, DrawingML chart and VML paragraphs, mapping each match back to runs and classifying
 * where it sits. Text work flows from EnumerateTextTargets through BuildParagraphTarget and
 * BuildParagraphState, then FindMatches, BuildTextPosition and DetermineTextObjectType.
 * BuildParagraphState flattens a paragraph into one string of TextLeaf slices, and the
 * GlobalStart, RunIndex and RunCharStart that AppendLeaf sets on each leaf are what later steps
 * use to turn string offsets into run offsets. For noise, one seeded Random is shared by cell
 * planning and pixel changes, so the call order fixes the output for a given seed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SELVOTEC.Core.Services;

public partial class DocumentProcessingService : IDocumentProcessingService
{
    /// <summary>
    /// Lengths count as equal when identical, or when both are positive and differ by no more than
    /// the larger of 19050 and 2% of the larger value, rounded up. Example: 1,000,000 vs 1,015,000
    /// gives a difference of 15,000 against a tolerance of ceil(20,300) = 20,300, so true; 100,000
    /// vs 115,000 has tolerance 19,050 (2% is only 2,300), so a difference of 15,000 is also true.
    /// </summary>
    private static bool AreEmuLengthsEquivalent(long current, long expected)
    {
        if (current == expected)
        {
            return true;
        }

        // Once the values differ, a zero or negative length on either side never matches, however
        // small the gap.
        if (current <= 0 || expected <= 0)
        {
            return false;
        }

        var difference = Math.Abs(current - expected);
        var relativeTolerance = (long)Math.Ceiling(Math.Max(current, expected) * 0.02);
        var tolerance = Math.Max(19050L, relativeTolerance);
        return difference <= tolerance;
    }

    /// <summary>
    /// Saves every collected part root, then the main document part, so that changes made through
    /// the DOM are written back to their parts.
    /// </summary>
    private static void SaveTouchedRoots(
        ISet<OpenXmlPartRootElement> touchedRoots,
        WordprocessingDocument document)
    {
        foreach (var root in touchedRoots)
        {
            root.Save();
        }

        if (document.MainDocumentPart?.Document is not null)
        {
            document.MainDocumentPart.Document.Save();
        }
    }

    /// <summary>
    /// Masking the sign bit keeps the value non-negative, and the loop redraws on zero, so the
    /// result is always between 1 and int.MaxValue.
    /// </summary>
    private static int CreateRandomSeed()
    {
        using var generator = RandomNumberGenerator.Create();
        var bytes = new byte[4];
        int value;
        do
        {
            generator.GetBytes(bytes);
            value = BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        } while (value == 0);

        return value;
    }

    /// <summary>
    /// Hashes the text "fixedSeed::stableKey" with SHA-256 and keeps the first four digest bytes as
    /// a non-negative int, so the same seed and key always give the same value while different keys
    /// under one fixed seed give separate streams. A null key is hashed as an empty key, and a zero
    /// result becomes 1, keeping the same range as CreateRandomSeed.
    /// </summary>
    private static int DeriveFixedSeed(int fixedSeed, string? stableKey)
    {
        var source = Encoding.UTF8.GetBytes(fixedSeed.ToString() + "::" + (stableKey ?? string.Empty));
        using var hash = SHA256.Create();
        var digest = hash.ComputeHash(source);
        var seed = BitConverter.ToInt32(digest, 0) & int.MaxValue;
        return seed == 0 ? 1 : seed;
    }

    /// <summary>
    /// Returns the share of pixels changed, between 0 and 1; an empty or null bitmap returns 0
    /// without touching the Random. The target is the ceiling of the pixel count times
    /// NoiseTargetPixelRatio, capped at the pixel count, so with a ratio of 0.01 a 100 by 50 image
    /// gets 50 changed pixels.
    /// </summary>
    private static double ApplyNoise(System.Drawing.Bitmap bitmap, int seed)
    {
        if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return 0;
        }

        var random = new Random(seed);
        var totalPixels = bitmap.Width * bitmap.Height;
        var target = Math.Min(totalPixels, (int)Math.Ceiling(totalPixels * NoiseTargetPixelRatio));
        var touched = 0;
        foreach (var cell in CreateNoiseCells(bitmap.Width, bitmap.Height, target, random))
        {
            touched += ApplyNoiseToCell(bitmap, cell, random);
        }

        return (double)touched / totalPixels;
    }

    /// <summary>
    /// Tiles the image into squares of NoiseCellSize, with clipped cells at the right and bottom
    /// edges, and splits the target over them in proportion to area by the largest-remainder
    /// method. Example with a cell size of 8 on a 10 by 10 image and a target of 10: cell areas 64,
    /// 16, 16 and 4 give exact shares 6.4, 1.6, 1.6 and 0.4, floors 6, 1, 1 and 0, and the two
    /// spare units go to the 0.6 fractions, giving 6, 2, 2 and 0.
    /// </summary>
    private static IList<NoiseCell> CreateNoiseCells(
        int width,
        int height,
        int target,
        Random random)
    {
        var totalPixels = width * height;
        var allocated = 0;
        var cells = new List<NoiseCell>();

        for (var y = 0; y < height; y += NoiseCellSize)
        {
            for (var x = 0; x < width; x += NoiseCellSize)
            {
                var cellWidth = Math.Min(NoiseCellSize, width - x);
                var cellHeight = Math.Min(NoiseCellSize, height - y);
                var area = cellWidth * cellHeight;
                // Since target never exceeds the pixel count, each share is at most the cell's
                // area, so a quota plus its possible extra unit never exceeds the area.
                var exact = (double)area * target / totalPixels;
                var quota = (int)Math.Floor(exact);
                allocated += quota;
                cells.Add(new NoiseCell
                {
                    X = x,
                    Y = y,
                    Width = cellWidth,
                    Height = cellHeight,
                    Area = area,
                    Quota = quota,
                    Fraction = exact - quota,
                    TieBreaker = random.NextDouble()
                });
            }
        }

        var remaining = target - allocated;
        // Cells with equal fractions are ordered by their random tie breaker, so which cell gets a
        // spare unit varies with the seed rather than with position. When nothing remains, Take
        // selects no cells.
        foreach (var cell in cells.OrderByDescending(item => item.Fraction).ThenBy(item => item.TieBreaker).Take(remaining))
        {
            cell.Quota++;
        }

        return cells;
    }

    /// <summary>
    /// Picks Quota distinct pixels in the cell with a partial Fisher-Yates shuffle, so no pixel is
    /// changed twice, and the count returned matches the pixels actually rewritten.
    /// </summary>
    private static int ApplyNoiseToCell(System.Drawing.Bitmap bitmap, NoiseCell cell, Random random)
    {
        if (cell.Quota <= 0)
        {
            return 0;
        }

        var indices = Enumerable.Range(0, cell.Area).ToArray();
        for (var index = 0; index < cell.Quota; index++)
        {
            var swapIndex = index + random.Next(cell.Area - index);
            var pixelIndex = indices[swapIndex];
            indices[swapIndex] = indices[index];
            indices[index] = pixelIndex;
            // Indices are row-major inside the cell: in a cell 8 wide, index 19 is column 3 of row
            // 2, offset by the cell's origin.
            var absoluteX = cell.X + (pixelIndex % cell.Width);
            var absoluteY = cell.Y + (pixelIndex / cell.Width);
            var source = bitmap.GetPixel(absoluteX, absoluteY);
            bitmap.SetPixel(absoluteX, absoluteY, CreateNoiseColor(source, random));
        }

        return cell.Quota;
    }

    /// <summary>
    /// Chooses one of five equally likely recolourings: black, white, the channel-wise inverse, a
    /// fully random colour, or a contrast push that sends each dark channel (below 128) to 192-255
    /// and each light one to 0-63. Alpha is always kept from the source.
    /// </summary>
    private static System.Drawing.Color CreateNoiseColor(System.Drawing.Color source, Random random)
    {
        byte red;
        byte green;
        byte blue;
        switch (random.Next(5))
        {
            case 0:
                red = 0;
                green = 0;
                blue = 0;
                break;
            case 1:
                red = 255;
                green = 255;
                blue = 255;
                break;
            case 2:
                red = (byte)(255 - source.R);
                green = (byte)(255 - source.G);
                blue = (byte)(255 - source.B);
                break;
            case 3:
                red = (byte)random.Next(256);
                green = (byte)random.Next(256);
                blue = (byte)random.Next(256);
                break;
            default:
                red = source.R < 128 ? (byte)random.Next(192, 256) : (byte)random.Next(0, 64);
                green = source.G < 128 ? (byte)random.Next(192, 256) : (byte)random.Next(0, 64);
                blue = source.B < 128 ? (byte)random.Next(192, 256) : (byte)random.Next(0, 64);
                break;
        }

        // A chosen colour can equal the source, for example black on a black pixel, so it is
        // replaced by the inverse and the pixel still counts as changed.
        if (red == source.R && green == source.G && blue == source.B)
        {
            red = (byte)(255 - source.R);
            green = (byte)(255 - source.G);
            blue = (byte)(255 - source.B);
            if (red == source.R && green == source.G && blue == source.B)
            {
                red = (byte)((red + 127) % 256);
            }
        }

        return System.Drawing.Color.FromArgb(source.A, red, green, blue);
    }

    /// <summary>
    /// Matches the extension with its leading dot, ignoring case; null, empty or unknown extensions
    /// fall back to PNG.
    /// </summary>
    private static System.Drawing.Imaging.ImageFormat GetImageFormat(string extension)
    {
        return (extension ?? string.Empty).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => System.Drawing.Imaging.ImageFormat.Jpeg,
            ".bmp" => System.Drawing.Imaging.ImageFormat.Bmp,
            ".gif" => System.Drawing.Imaging.ImageFormat.Gif,
            ".tif" or ".tiff" => System.Drawing.Imaging.ImageFormat.Tiff,
            _ => System.Drawing.Imaging.ImageFormat.Png
        };
    }


    /// <summary>
    /// The index counts only Word paragraphs that precede this one in the same parent, so tables or
    /// other siblings do not shift it. Any ancestor named txbxContent turns the story type into
    /// "textbox", whatever the part's own story type is.
    /// </summary>
    private static ParagraphTarget BuildParagraphTarget(
        PartContext context,
        W.Paragraph paragraph)
    {
        var container = paragraph.Parent;
        var paragraphIndex = 0;
        if (container is not null)
        {
            paragraphIndex = container.ChildElements
                .OfType<W.Paragraph>()
                .TakeWhile(item => !ReferenceEquals(item, paragraph))
                .Count();
        }

        var storyType = paragraph.Ancestors().Any(item => string.Equals(item.LocalName, "txbxContent", StringComparison.OrdinalIgnoreCase))
            ? "textbox"
            : context.StoryType;

        return new ParagraphTarget
        {
            PartContext = context,
            ParagraphElement = paragraph,
            StoryType = storyType,
            ContainerPath = BuildContainerPath(context.PartUri, container, context.Root!),
            ParagraphIndex = paragraphIndex
        };
    }

    /// <summary>
    /// DrawingML paragraphs get the same sibling-only index but always keep the part's story type.
    /// </summary>
    private static ParagraphTarget BuildParagraphTarget(
        PartContext context,
        DocumentFormat.OpenXml.Drawing.Paragraph paragraph)
    {
        var container = paragraph.Parent;
        var paragraphIndex = 0;
        if (container is not null)
        {
            paragraphIndex = container.ChildElements
                .OfType<DocumentFormat.OpenXml.Drawing.Paragraph>()
                .TakeWhile(item => !ReferenceEquals(item, paragraph))
                .Count();
        }

        return new ParagraphTarget
        {
            PartContext = context,
            ParagraphElement = paragraph,
            StoryType = context.StoryType,
            ContainerPath = BuildContainerPath(context.PartUri, container, context.Root!),
            ParagraphIndex = paragraphIndex
        };
    }

    /// <summary>
    /// Lazily yields a target for every paragraph under the part root: DrawingML paragraphs for
    /// chart stories, Word paragraphs otherwise. Nested paragraphs, such as text box contents, are
    /// yielded as targets of their own.
    /// </summary>
    private static IEnumerable<ParagraphTarget> EnumerateTextTargets(PartContext context)
    {
        if (context?.Root is null)
        {
            yield break;
        }

        if (string.Equals(context.StoryType, "chart", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var paragraph in context.Root.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
            {
                yield return BuildParagraphTarget(context, paragraph);
            }

            yield break;
        }

        foreach (var paragraph in context.Root.Descendants<W.Paragraph>())
        {
            yield return BuildParagraphTarget(context, paragraph);
        }
    }

    /// <summary>
    /// Climbs from the container, or from the root when the container is null, up to the root, then
    /// writes the steps root first as "/localName[n]", where n counts earlier siblings with the
    /// same local name, ignoring case. A cell could give
    /// "partUri/document[0]/body[0]/tbl[1]/tr[0]/tc[2]".
    /// </summary>
    private static string BuildContainerPath(
        string partUri,
        OpenXmlElement? container,
        OpenXmlElement root)
    {
        var builder = new StringBuilder(partUri ?? string.Empty);
        var stack = new Stack<OpenXmlElement>();
        var cursor = container ?? root;
        while (cursor is not null)
        {
            stack.Push(cursor);
            if (ReferenceEquals(cursor, root))
            {
                break;
            }

            cursor = cursor.Parent;
        }

        while (stack.Count > 0)
        {
            var element = stack.Pop();
            var parent = element.Parent;
            var index = 0;
            if (parent is not null)
            {
                index = parent.ChildElements
                    .Where(item => string.Equals(item.LocalName, element.LocalName, StringComparison.OrdinalIgnoreCase))
                    .TakeWhile(item => !ReferenceEquals(item, element))
                    .Count();
            }

            builder.Append('/');
            builder.Append(element.LocalName);
            builder.Append('[');
            builder.Append(index);
            builder.Append(']');
        }

        return builder.ToString();
    }
    /// <summary>
    /// Walks the paragraph's descendants in document order and concatenates each visible supported
    /// text leaf and each VML text binding into one string. Leaves that AppendLeaf rejects leave no
    /// trace in the string, so every character of Text belongs to exactly one recorded leaf.
    /// </summary>
    private static ParagraphState BuildParagraphState(ParagraphTarget target)
    {
        var text = new StringBuilder();
        var leaves = new List<TextLeaf>();
        var runList = new List<OpenXmlElement>();
        var runOffsets = new Dictionary<OpenXmlElement, int>();
        var logicalWordBoundaries = new HashSet<int>();
        TextLeaf? previousLeaf = null;
        foreach (var descendant in target.ParagraphElement.Descendants())
        {
            // Text of a nested paragraph, as in a text box, belongs to that paragraph's own target.
            var owner = descendant.Ancestors<W.Paragraph>().FirstOrDefault();
            if (owner is not null && !ReferenceEquals(owner, target.ParagraphElement))
            {
                continue;
            }

            if (descendant is OpenXmlLeafTextElement textElement)
            {
                if (IsSupportedTextLeaf(textElement) && IsVisibleText(textElement))
                {
                    // Keeping the previous leaf when AppendLeaf returns null means word boundaries
                    // are judged against the last leaf actually added to the text.
                    previousLeaf = AppendLeaf(
                        leaves,
                        text,
                        runList,
                        runOffsets,
                        logicalWordBoundaries,
                        previousLeaf,
                        target.ParagraphElement,
                        descendant,
                        new TextLeaf
                        {
                            TextElement = textElement,
                            Text = textElement.Text ?? string.Empty,
                            IsEquationText = IsEquationLeaf(textElement)
                        }) ?? previousLeaf;
                }
            }
            else if (VmlTextMetadataUtility.IsVmlShapeElement(descendant))
            {
                // VML bindings carry their text and an ApplyText callback instead of a
                // TextElement, so later checks that look at TextElement ancestors never match
                // these leaves.
                foreach (var binding in VmlTextMetadataUtility.CreateBindings(descendant))
                {
                    previousLeaf = AppendLeaf(
                        leaves,
                        text,
                        runList,
                        runOffsets,
                        logicalWordBoundaries,
                        previousLeaf,
                        target.ParagraphElement,
                        descendant,
                        new TextLeaf
                        {
                            Text = binding.Text ?? string.Empty,
                            IsEquationText = binding.IsEquationText,
                            IsChartText = binding.IsChartText,
                            ApplyText = binding.Apply
                        }) ?? previousLeaf;
                }
            }
        }

        return new ParagraphState
        {
            Target = target,
            Text = text.ToString(),
            Leaves = leaves,
            LogicalWordBoundaries = logicalWordBoundaries
        };
    }

    /// <summary>
    /// Returns null, adding nothing, for empty text or when no run lies between the source element
    /// and the paragraph. RunIndex is the order in which runs were first seen, and runOffsets keeps
    /// a running character count per run, so RunCharStart is the leaf's offset inside its run: a
    /// run holding "ab" then "cd" gives RunCharStart 0 and 2.
    /// </summary>
    private static TextLeaf? AppendLeaf(
        ICollection<TextLeaf> leaves,
        StringBuilder textBuilder,
        IList<OpenXmlElement> runList,
        IDictionary<OpenXmlElement, int> runOffsets,
        ISet<int> logicalWordBoundaries,
        TextLeaf? previousLeaf,
        OpenXmlElement paragraphElement,
        OpenXmlElement sourceElement,
        TextLeaf leaf)
    {
        if (leaf is null || string.IsNullOrEmpty(leaf.Text))
        {
            return null;
        }

        var run = FindOwningRun(paragraphElement, sourceElement);
        if (run is null)
        {
            return null;
        }

        if (!runOffsets.ContainsKey(run))
        {
            runOffsets[run] = 0;
            runList.Add(run);
        }

        var runIndex = runList.IndexOf(run);
        var runCharStart = runOffsets[run];
        runOffsets[run] += leaf.Text.Length;

        // The boundary is recorded at the current text length, that is at the first character of
        // the leaf about to be appended.
        if (ShouldCreateLogicalWordBoundary(previousLeaf, leaf))
        {
            logicalWordBoundaries.Add(textBuilder.Length);
        }

        var globalStart = textBuilder.Length;
        textBuilder.Append(leaf.Text);
        leaf.Run = run;
        leaf.RunIndex = runIndex;
        leaf.RunCharStart = runCharStart;
        leaf.GlobalStart = globalStart;
        leaves.Add(leaf);
        return leaf;
    }

    /// <summary>
    /// Only a switch into or out of chart text adds a boundary; joins between ordinary leaves rely
    /// on the characters themselves.
    /// </summary>
    private static bool ShouldCreateLogicalWordBoundary(TextLeaf? previousLeaf, TextLeaf currentLeaf)
    {
        return previousLeaf is not null
            && currentLeaf is not null
            && (previousLeaf.IsChartText || currentLeaf.IsChartText);
    }

    private static bool IsSupportedTextLeaf(OpenXmlLeafTextElement text)
        => text is W.Text or DocumentFormat.OpenXml.Math.Text or DocumentFormat.OpenXml.Drawing.Text;

    /// <summary>
    /// Returns the nearest Word, math or DrawingML run above the element, stopping at the paragraph
    /// so that a run outside it is never taken.
    /// </summary>
    private static OpenXmlElement? FindOwningRun(OpenXmlElement paragraphElement, OpenXmlElement element)
    {
        for (var cursor = element?.Parent; cursor is not null && cursor != paragraphElement; cursor = cursor.Parent)
        {
            if (cursor is W.Run or DocumentFormat.OpenXml.Math.Run or DocumentFormat.OpenXml.Drawing.Run)
            {
                return cursor;
            }
        }

        return null;
    }

    private static bool IsEquationLeaf(OpenXmlLeafTextElement text)
        => text?.Ancestors().Any(item => string.Equals(item.LocalName, "oMath", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.LocalName, "oMathPara", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Field codes, deleted text, text inside a deleted run, and text whose nearest Word run has a
    /// vanish property are left out of the searchable text.
    /// </summary>
    internal static bool IsVisibleText(OpenXmlLeafTextElement text)
    {
        if (text is W.FieldCode or W.DeletedText)
        {
            return false;
        }

        if (text.Ancestors<W.DeletedRun>().Any())
        {
            return false;
        }

        var run = text.Ancestors<W.Run>().FirstOrDefault();
        if (run?.RunProperties?.Vanish is not null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// In regex mode, empty matches are skipped and the replacement is built with Match.Result, so
    /// group references in ReplacementText are expanded; in literal mode the replacement text is
    /// used as is. Literal search compares ordinally and does not overlap: "aaaa" searched for "aa"
    /// matches at 0 and 2.
    /// </summary>
    private static List<TextMatch> FindMatches(ParagraphState state, RuleDefinition rule)
    {
        var matches = new List<TextMatch>();
        var text = state?.Text;
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(rule.SearchText))
        {
            return matches;
        }

        if (rule.MatchMode == RuleMatchMode.RegularExpression)
        {
            var pattern = rule.SearchText;
            var options = RegexOptions.CultureInvariant;
            if (!rule.IsCaseSensitive)
            {
                options |= RegexOptions.IgnoreCase;
            }

            foreach (Match match in Regex.Matches(text, pattern, options))
            {
                if (!match.Success || match.Length == 0)
                {
                    continue;
                }

                if (rule.IsWholeWord && !IsWholeWord(text, state!.LogicalWordBoundaries, match.Index, match.Length))
                {
                    continue;
                }

                matches.Add(new TextMatch
                {
                    StartIndex = match.Index,
                    Length = match.Length,
                    OriginalText = match.Value,
                    ReplacementTemplateResult = match.Result(rule.ReplacementText ?? string.Empty)
                });
            }

            return matches;
        }

        var comparison = rule.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var searchStart = 0;
        while (searchStart < text.Length)
        {
            var index = text.IndexOf(rule.SearchText, searchStart, comparison);
            if (index < 0)
            {
                break;
            }

            if (!rule.IsWholeWord || IsWholeWord(text, state!.LogicalWordBoundaries, index, rule.SearchText.Length))
            {
                matches.Add(new TextMatch
                {
                    StartIndex = index,
                    Length = rule.SearchText.Length,
                    OriginalText = text.Substring(index, rule.SearchText.Length),
                    ReplacementTemplateResult = rule.ReplacementText ?? string.Empty
                });
            }

            // The scan moves past the whole candidate even when the whole-word check rejects it:
            // in "catcat cat", "cat" is tried at 0 and 3, both rejected, and then accepted at 7.
            searchStart = index + Math.Max(rule.SearchText.Length, 1);
        }

        return matches;
    }

    /// <summary>
    /// Each side is a boundary when it is the text edge, a recorded logical boundary, or a non-word
    /// character; the edge tests come first so text[start - 1] and text[end] stay in range.
    /// </summary>
    private static bool IsWholeWord(string text, ISet<int> logicalWordBoundaries, int start, int length)
    {
        var leftBoundary = start <= 0
            || logicalWordBoundaries?.Contains(start) == true
            || !IsWordCharacter(text[start - 1]);
        var end = start + length;
        var rightBoundary = end >= text.Length
            || logicalWordBoundaries?.Contains(end) == true
            || !IsWordCharacter(text[end]);
        return leftBoundary && rightBoundary;
    }

    /// <summary>
    /// Letters, digits, underscore and the CJK unified ideograph block count as word characters.
    /// </summary>
    private static bool IsWordCharacter(char character)
    {
        return char.IsLetterOrDigit(character)
            || character == '_'
            || (character >= '\u4E00' && character <= '\u9FFF');
    }

    /// <summary>
    /// The start leaf contains the start index in half-open form, while the end leaf may end
    /// exactly at the exclusive end, so a match finishing at a leaf's last character maps to that
    /// leaf rather than the next. Example: leaves "Hel" (run 0, global 0) and "lo" (run 1, global
    /// 3); "ello" at 1, length 4, gives start run 0 offset 1 and end run 1 offset 0 + (5 - 3) = 2.
    /// </summary>
    private static DiffPosition BuildTextPosition(ParagraphState state, TextMatch match)
    {
        var startLeaf = state.Leaves.First(item => item.GlobalStart <= match.StartIndex && match.StartIndex < item.GlobalEnd);
        var endIndexExclusive = match.StartIndex + match.Length;
        var endLeaf = state.Leaves.First(item => item.GlobalStart < endIndexExclusive && endIndexExclusive <= item.GlobalEnd);
        return new DiffPosition
        {
            StoryType = state.Target.StoryType,
            ContainerPath = state.Target.ContainerPath,
            ParagraphIndex = state.Target.ParagraphIndex,
            ParagraphTextLength = -1,
            ParagraphTextHash = null,
            StartTextOffset = match.StartIndex,
            EndTextOffset = endIndexExclusive,
            StartRunIndex = startLeaf.RunIndex,
            StartCharOffset = startLeaf.RunCharStart + (match.StartIndex - startLeaf.GlobalStart),
            EndRunIndex = endLeaf.RunIndex,
            EndCharOffset = endLeaf.RunCharStart + (endIndexExclusive - endLeaf.GlobalStart)
        };
    }

    /// <summary>
    /// The first rule that applies wins, in this order: chart story or chart leaf, text box, table
    /// cell, hyperlink, field result, equation, then comment, footnote and endnote stories, else
    /// "paragraph". A hyperlink in a table cell inside a text box is therefore reported as
    /// "textbox".
    /// </summary>
    private static string DetermineTextObjectType(ParagraphTarget target, ParagraphState state, TextMatch match, DiffPosition position)
    {
        if (string.Equals(position.StoryType, "chart", StringComparison.OrdinalIgnoreCase))
        {
            return "chartText";
        }

        // Only leaves that overlap the half-open match range take part in the leaf-based checks.
        var leaves = state.Leaves.Where(item => item.GlobalStart < match.StartIndex + match.Length && match.StartIndex < item.GlobalEnd).ToList();
        if (leaves.Any(item => item.IsChartText))
        {
            return "chartText";
        }

        if (string.Equals(target.StoryType, "textbox", StringComparison.OrdinalIgnoreCase))
        {
            return "textbox";
        }

        if (target.ParagraphElement.Ancestors<TableCell>().Any())
        {
            return "tableCell";
        }

        // Only a match whose text lies in a hyperlink is reported as "hyperlinkDisplay".
        if (leaves.Any(item => item.TextElement?.Ancestors<Hyperlink>().Any() == true))
        {
            return "hyperlinkDisplay";
        }

        if (leaves.Any(IsFieldResultLeaf))
        {
            return "fieldResult";
        }

        if (leaves.Any(item => item.IsEquationText))
        {
            return "equationText";
        }

        if (string.Equals(position.StoryType, "comment", StringComparison.OrdinalIgnoreCase))
        {
            return "comment";
        }

        if (string.Equals(position.StoryType, "footnote", StringComparison.OrdinalIgnoreCase))
        {
            return "footnote";
        }

        if (string.Equals(position.StoryType, "endnote", StringComparison.OrdinalIgnoreCase))
        {
            return "endnote";
        }

        return "paragraph";
    }

    /// <summary>
    /// Text counts as a field result when it sits in a simple field, when its own run holds any
    /// field character, or when an open field's separator precedes the run among its sibling runs.
    /// </summary>
    private static bool IsFieldResultLeaf(TextLeaf leaf)
    {
        if (leaf is null || leaf.TextElement is null)
        {
            return false;
        }

        if (leaf.TextElement.Ancestors<SimpleField>().Any())
        {
            return true;
        }

        var run = leaf.Run as W.Run;
        if (run is null)
        {
            return false;
        }

        if (run.Descendants<FieldChar>().Any())
        {
            return true;
        }

        // Walking back over the field characters of earlier sibling runs, each "end" closes one
        // field until its "begin"; a "separate" of a field that is still open marks the run as
        // field result text.
        var closedFields = 0;
        // Reversing puts the nearest runs first. Example: runs begin, code, separate, then this
        // run read back as separate with nothing closed, giving true; runs begin, separate, end,
        // then this run read end (one closed), separate skipped, begin (closed back to zero),
        // giving false.
        foreach (var fieldType in run.ElementsBefore().OfType<W.Run>().SelectMany(item => item.Descendants<FieldChar>()).Select(field => field.FieldCharType?.Value).Reverse())
        {
            if (fieldType == FieldCharValues.Separate && closedFields == 0)
            {
                return true;
            }

            closedFields += fieldType == FieldCharValues.End ? 1 : fieldType == FieldCharValues.Begin && closedFields > 0 ? -1 : 0;
        }

        return false;
    }
}
