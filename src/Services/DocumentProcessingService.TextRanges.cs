/*
 * Locates and rewrites text inside Word paragraphs. Each paragraph is flattened into one string,
 * backed by a list of text leaves that map slices of that string to run text elements. A restore
 * operation's DiffPosition is turned into a global TextRange, first from paragraph text offsets
 * and then from a run index plus a run-relative character offset. When needed, the same matching
 * is repeated over every paragraph in a story and container scope, and candidates are ranked until
 * exactly one remains. RewriteRange then splices the replacement across the overlapped leaves,
 * writing through each leaf's delegate or text element and optionally setting run fonts. Key, hash
 * and diagnostic builders support lookup and error messages, and the nested classes carry the
 * shared paragraph, leaf and candidate state.
 */
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SELVOTEC.Core.Services;

public partial class DocumentProcessingService : IDocumentProcessingService
{
    /// <summary>
    /// Replaces [globalStart, globalStart+length) of the flattened paragraph by editing each
    /// overlapped leaf in place. Every leaf except the last receives at most as many replacement
    /// characters as it loses, and the last leaf takes the whole remainder. So a longer replacement
    /// grows the final leaf, and a shorter one leaves earlier leaves shortened or empty. Example:
    /// leaves "Hello " [0,6) and "world" [6,11), start 4, length 4, replacement "XYZ": the first
    /// leaf becomes "HellXY" and the second "Zrld".
    /// </summary>
    private static void RewriteRange(ParagraphState state, int globalStart, int length, string replacement, bool updateFont = false)
    {
        // The affected leaves are collected before any text changes, so the overlap tests use the
        // positions the paragraph had on entry. Only leaves that actually overlap [globalStart,
        // globalEnd) are included; a zero-length range at a leaf edge overlaps none, so it takes
        // the first leaf that starts or ends there.
        var globalEnd = globalStart + length;
        var affected = state.Leaves
            .Where(item => item.GlobalStart < globalEnd && globalStart < item.GlobalEnd)
            .OrderBy(item => item.GlobalStart)
            .ToList();
        // If no leaf encloses the position, for example in a paragraph with no leaves, affected
        // stays empty and nothing is written.
        if (affected.Count == 0 && length == 0)
        {
            affected.AddRange(state.Leaves.Where(item => item.GlobalStart <= globalStart && globalStart <= item.GlobalEnd).Take(1));
        }

        // A null replacement is treated as empty, so the call becomes a pure deletion.
        var remainingReplacement = replacement ?? string.Empty;
        for (var index = 0; index < affected.Count; index++)
        {
            var leaf = affected[index];
            // The overlap is clipped to this leaf and converted to leaf-local offsets;
            // removeLength is zero for an insertion at a leaf edge.
            var overlapStart = Math.Max(globalStart, leaf.GlobalStart);
            var overlapEnd = Math.Min(globalEnd, leaf.GlobalEnd);
            var localStart = overlapStart - leaf.GlobalStart;
            var localEnd = overlapEnd - leaf.GlobalStart;
            var removeLength = localEnd - localStart;
            string insertText;
            // The last affected leaf absorbs whatever replacement is left, which is also where a
            // pure insertion lands.
            if (index == affected.Count - 1)
            {
                insertText = remainingReplacement;
                remainingReplacement = string.Empty;
            }
            else
            {
                var takeLength = Math.Min(removeLength, remainingReplacement.Length);
                insertText = remainingReplacement.Substring(0, takeLength);
                remainingReplacement = remainingReplacement.Substring(takeLength);
            }

            // leaf.Text is updated here so RunCharEnd and GlobalEnd, which derive from its length,
            // follow the edit.
            var updated = leaf.Text.Substring(0, localStart) + insertText + leaf.Text.Substring(localEnd);
            leaf.Text = updated;
            // A leaf with an ApplyText delegate is written only through it and its TextElement is
            // not touched; otherwise the element text is set and xml:space is adjusted to the new
            // content.
            if (leaf.ApplyText != null)
            {
                leaf.ApplyText(updated);
            }
            else if (leaf.TextElement != null)
            {
                leaf.TextElement.Text = updated;
                TrySetPreserveSpace(leaf.TextElement, updated);
            }

            // Fonts change only for leaves that received characters; a leaf that only lost text
            // keeps its run formatting.
            if (updateFont && !string.IsNullOrEmpty(insertText))
            {
                EnsureRunFont(leaf.Run, insertText);
            }
        }
    }

    /// <summary>
    /// Sets run-level font slots according to the script of the inserted text, and ignores elements
    /// that are not Run. CJK text takes precedence: if any CJK ideograph is present, the East
    /// Asian, ASCII and high-ANSI slots all get the same CJK font. Otherwise ASCII letters set only
    /// the ASCII and high-ANSI slots to Times New Roman. Text with neither leaves existing font
    /// names unchanged.
    /// </summary>
    private static void EnsureRunFont(OpenXmlElement run, string text)
    {
        if (!(run is Run wordRun))
        {
            return;
        }

        var runProperties = wordRun.RunProperties;
        if (runProperties == null)
        {
            // RunProperties is prepended because the schema requires it as the run's first child.
            // Even when no font is assigned below, the run keeps the newly created RunProperties
            // and RunFonts.
            runProperties = new RunProperties();
            wordRun.PrependChild(runProperties);
        }

        var runFonts = runProperties.RunFonts;
        if (runFonts == null)
        {
            runFonts = new RunFonts();
            // The typed setter puts RunFonts in schema order, after a character style reference.
            runProperties.RunFonts = runFonts;
        }

        var hasCjk = ContainsCjkCharacter(text);
        var hasLatin = ContainsLatinLetter(text);
        if (hasCjk)
        {
            runFonts.EastAsia = "宋体";
            runFonts.Ascii = "宋体";
            runFonts.HighAnsi = "宋体";
            return;
        }

        if (hasLatin)
        {
            runFonts.Ascii = "Times New Roman";
            runFonts.HighAnsi = "Times New Roman";
        }
    }

    /// <summary>
    /// Tests UTF-16 code units against the CJK Unified Ideographs block, its Extension A and the
    /// CJK Compatibility Ideographs block. Characters outside the Basic Multilingual Plane arrive
    /// as surrogate pairs and are not matched, nor are kana, Hangul or CJK punctuation.
    /// </summary>
    private static bool ContainsCjkCharacter(string text)
    {
        foreach (var ch in text)
        {
            if ((ch >= '\u4E00' && ch <= '\u9FFF') ||
                (ch >= '\u3400' && ch <= '\u4DBF') ||
                (ch >= '\uF900' && ch <= '\uFAFF'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only ASCII letters count, so accented letters and digit-only text return false and bring no
    /// font change.
    /// </summary>
    private static bool ContainsLatinLetter(string text)
    {
        foreach (var ch in text)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses reflection to find a writable Space property, so element types without one are skipped
    /// silently. Text that needs preserving gets xml:space="preserve"; otherwise the attribute is
    /// removed by setting the property to null.
    /// </summary>
    private static void TrySetPreserveSpace(OpenXmlLeafTextElement textElement, string updatedText)
    {
        var property = textElement.GetType().GetProperty("Space");
        if (property == null || !property.CanWrite)
        {
            return;
        }

        if (NeedsPreserve(updatedText))
        {
            property.SetValue(textElement, new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve), null);
        }
        else
        {
            property.SetValue(textElement, null, null);
        }
    }

    /// <summary>
    /// Converts a diff position into a global range in the current paragraph, trying four
    /// strategies in order. It throws InvalidDataException with full diagnostic context when
    /// run-based lookup fails; TryResolveRange follows the same order but returns false instead.
    /// The offset-based steps prefer the written text length over EndTextOffset, so the range
    /// covers what was written when it fits.
    /// </summary>
    private static TextRange ResolveRange(ParagraphState state, DiffOperation operation, string paragraphKey)
    {
        var position = operation?.Position;
        var replacement = operation?.WrittenText ?? string.Empty;
        if (position == null)
        {
            throw new InvalidDataException("恢复失败：差异操作缺少位置信息。");
        }

        // A negative StartTextOffset means no text offset was recorded, so resolution goes
        // straight to run coordinates.
        if (position.StartTextOffset >= 0)
        {
            var globalStart = position.StartTextOffset;
            var replacementLength = replacement.Length;
            if (globalStart <= state.Text.Length && globalStart + replacementLength <= state.Text.Length)
            {
                return new TextRange
                {
                    StartIndex = globalStart,
                    Length = replacementLength
                };
            }

            // When the written text would run past the paragraph end, the recorded end offset is
            // used if it still fits.
            if (position.EndTextOffset >= globalStart && position.EndTextOffset <= state.Text.Length)
            {
                return new TextRange
                {
                    StartIndex = globalStart,
                    Length = position.EndTextOffset - globalStart
                };
            }
        }

        // The start leaf must belong to StartRunIndex and enclose the run-relative offset,
        // inclusive at both ends. Example: a leaf with RunIndex 2, RunCharStart 3 and GlobalStart
        // 10 maps StartCharOffset 5 to global 12.
        var startLeaf = state.Leaves.FirstOrDefault(item => item.RunIndex == position.StartRunIndex && item.RunCharStart <= position.StartCharOffset && position.StartCharOffset <= item.RunCharEnd);
        if (startLeaf == null)
        {
            throw new InvalidDataException("无法定位恢复起始位置。 " + BuildRestoreOperationContext(operation, paragraphKey, state));
        }

        var globalStartResolved = startLeaf.GlobalStart + (position.StartCharOffset - startLeaf.RunCharStart);
        var replacementLengthResolved = replacement.Length;
        if (globalStartResolved + replacementLengthResolved <= state.Text.Length)
        {
            return new TextRange
            {
                StartIndex = globalStartResolved,
                Length = replacementLengthResolved
            };
        }

        var endLeaf = state.Leaves.FirstOrDefault(item => item.RunIndex == position.EndRunIndex && item.RunCharStart <= position.EndCharOffset && position.EndCharOffset <= item.RunCharEnd);
        if (endLeaf == null)
        {
            throw new InvalidDataException("无法定位恢复结束位置。 " + BuildRestoreOperationContext(operation, paragraphKey, state));
        }

        // The end is mapped the same way through its own leaf, and an end that falls before the
        // start is rejected.
        var globalEndResolved = endLeaf.GlobalStart + (position.EndCharOffset - endLeaf.RunCharStart);
        if (globalEndResolved < globalStartResolved)
        {
            throw new InvalidDataException("恢复位置非法。 " + BuildRestoreOperationContext(operation, paragraphKey, state));
        }

        return new TextRange
        {
            StartIndex = globalStartResolved,
            Length = globalEndResolved - globalStartResolved
        };
    }

    /// <summary>
    /// Joins story type, container path and index with "|", with nulls becoming empty; ("S","P",4)
    /// gives "S|P|4". BuildParagraphScopeKey produces the same prefix without the index.
    /// </summary>
    private static string BuildParagraphLookupKey(string storyType, string containerPath, int paragraphIndex)
    {
        return (storyType ?? string.Empty) + "|" + (containerPath ?? string.Empty) + "|" + paragraphIndex;
    }

    /// <summary>
    /// Builds a single-line, semicolon-separated description of the operation, its rule and
    /// position, and the paragraph text and leaf map, for use in exception messages. Null parts are
    /// printed as empty or skipped instead of throwing.
    /// </summary>
    private static string BuildRestoreOperationContext(DiffOperation? operation, string paragraphKey, ParagraphState? state)
    {
        var builder = new StringBuilder();
        if (operation != null)
        {
            builder.Append("OperationId=").Append(operation.OperationId ?? string.Empty);
            builder.Append("; Type=").Append(operation.Type ?? string.Empty);
            builder.Append("; ObjectType=").Append(operation.ObjectType ?? string.Empty);
            if (operation.Rule != null)
            {
                builder.Append("; RuleId=").Append(operation.Rule.Id ?? string.Empty);
                builder.Append("; RuleName=").Append(operation.Rule.Name ?? string.Empty);
                builder.Append("; Pattern=").Append(operation.Rule.Pattern ?? string.Empty);
            }
            builder.Append("; Position=").Append(FormatPosition(operation.Position));
            builder.Append("; OriginalText=").Append(operation.OriginalText ?? string.Empty);
            builder.Append("; WrittenText=").Append(operation.WrittenText ?? string.Empty);
        }

        builder.Append("; ParagraphKey=").Append(paragraphKey ?? string.Empty);
        if (state != null)
        {
            // The length is formatted with the invariant culture so messages read the same on any
            // locale.
            builder.Append("; ParagraphLength=").Append(state.Text == null ? "0" : state.Text.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append("; ParagraphText=").Append(state.Text ?? string.Empty);
            builder.Append("; Leaves=").Append(FormatLeaves(state.Leaves));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Prints every position field on one line, with run coordinates as runIndex:charOffset pairs
    /// and a missing hash or object index as &lt;null&gt;.
    /// </summary>
    private static string FormatPosition(DiffPosition? position)
    {
        if (position == null)
        {
            return "<null>";
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "story={0},container={1},paragraph={2},paragraphTextLength={3},paragraphTextHash={4},textStart={5},textEnd={6},runStart={7}:{8},runEnd={9}:{10},objectIndex={11}",
            position.StoryType ?? string.Empty,
            position.ContainerPath ?? string.Empty,
            position.ParagraphIndex,
            position.ParagraphTextLength,
            position.ParagraphTextHash ?? "<null>",
            position.StartTextOffset,
            position.EndTextOffset,
            position.StartRunIndex,
            position.StartCharOffset,
            position.EndRunIndex,
            position.EndCharOffset,
            position.ObjectIndex?.ToString(CultureInfo.InvariantCulture) ?? "<null>");
    }

    private static string BuildParagraphScopeKey(string storyType, string containerPath)
    {
        return (storyType ?? string.Empty) + "|" + (containerPath ?? string.Empty);
    }

    /// <summary>
    /// Produces a Base64 SHA-256 of the paragraph text. MatchesParagraphIdentity compares it
    /// ordinally with the recorded hash, so the recorded value must come from exactly the same
    /// text.
    /// </summary>
    private static string BuildParagraphContentHash(string text)
    {
        return HashUtility.ComputeSha256Base64(text ?? string.Empty);
    }

    /// <summary>
    /// Searches every paragraph registered under scopeKey for the operation and succeeds only if
    /// exactly one candidate survives the ranking. Each candidate's state is rebuilt, then matched
    /// strictly or, failing that, by searching for the written text. A strict match means the
    /// recorded range holds the written text and the paragraph identity agrees. Ties are cut in
    /// this order: strict over loose, lowest boundary penalty, nearest paragraph index, nearest
    /// start offset.
    /// </summary>
    private static bool TryResolveRestoreTargetFallback(
        IDictionary<string, List<ParagraphTarget>> paragraphScopeLookup,
        string scopeKey,
        DiffOperation? operation,
        out ParagraphTarget? target,
        out ParagraphState? state,
        out TextRange? range,
        out string? actualWritten,
        out bool ambiguous)
    {
        // All outputs are reset first, so a false return never carries partial results.
        target = null;
        state = null;
        range = null;
        actualWritten = null;
        ambiguous = false;

        if (paragraphScopeLookup == null || string.IsNullOrEmpty(scopeKey) || !paragraphScopeLookup.TryGetValue(scopeKey, out var candidateTargets))
        {
            return false;
        }

        var resolvedCandidates = new List<ResolvedParagraphCandidate>();
        foreach (var candidateTarget in candidateTargets)
        {
            var candidateState = BuildParagraphState(candidateTarget);
            if (!TryResolveOperationInParagraph(candidateState, operation, out var candidateRange, out var candidateWritten))
            {
                if (TryResolveOperationByWrittenText(candidateState, operation, out candidateRange, out candidateWritten, out var fallbackDistance))
                {
                    resolvedCandidates.Add(new ResolvedParagraphCandidate
                    {
                        Target = candidateTarget,
                        State = candidateState,
                        Range = candidateRange,
                        ActualWritten = candidateWritten,
                        IsStrictMatch = false,
                        BoundaryPenalty = ComputeRangeBoundaryPenalty(candidateState, candidateRange),
                        StartOffsetDistance = fallbackDistance
                    });
                }
                // A paragraph that matches neither way is dropped from the candidates.
                continue;
            }

            resolvedCandidates.Add(new ResolvedParagraphCandidate
            {
                Target = candidateTarget,
                State = candidateState,
                Range = candidateRange,
                ActualWritten = candidateWritten,
                IsStrictMatch = true,
                BoundaryPenalty = ComputeRangeBoundaryPenalty(candidateState, candidateRange),
                StartOffsetDistance = ComputeStartOffsetDistance(operation?.Position, candidateRange)
            });
        }

        if (resolvedCandidates.Count == 0)
        {
            return false;
        }

        var filteredCandidates = resolvedCandidates;
        // Loose text-search matches are considered only when no paragraph matched strictly.
        if (filteredCandidates.Any(item => item.IsStrictMatch))
        {
            filteredCandidates = filteredCandidates.Where(item => item.IsStrictMatch).ToList();
        }

        if (filteredCandidates.Count > 1)
        {
            var bestBoundaryPenalty = filteredCandidates.Min(item => item.BoundaryPenalty);
            filteredCandidates = filteredCandidates.Where(item => item.BoundaryPenalty == bestBoundaryPenalty).ToList();
        }

        var position = operation?.Position;
        // Paragraph distance is used only when the position recorded an index. Equally near
        // candidates, such as indexes 3 and 7 for a recorded 5, both pass on to the next filter.
        if (position != null && position.ParagraphIndex >= 0 && filteredCandidates.Count > 1)
        {
            var bestDistance = filteredCandidates.Min(item => Math.Abs(item.Target.ParagraphIndex - position.ParagraphIndex));
            filteredCandidates = filteredCandidates
                .Where(item => Math.Abs(item.Target.ParagraphIndex - position.ParagraphIndex) == bestDistance)
                .ToList();
        }

        // Strict candidates measure distance from the recorded start, while loose candidates carry
        // the distance chosen during their text search.
        if (position != null && position.StartTextOffset >= 0 && filteredCandidates.Count > 1)
        {
            var bestOffsetDistance = filteredCandidates.Min(item => item.StartOffsetDistance);
            filteredCandidates = filteredCandidates
                .Where(item => item.StartOffsetDistance == bestOffsetDistance)
                .ToList();
        }

        // Each filter keeps its minimum, so the list never empties. Reaching here with more than
        // one survivor means the data cannot tell them apart, and the caller learns this through
        // ambiguous.
        if (filteredCandidates.Count != 1)
        {
            ambiguous = true;
            return false;
        }

        var resolved = filteredCandidates[0];
        target = resolved.Target;
        state = resolved.State;
        range = resolved.Range;
        actualWritten = resolved.ActualWritten;
        return true;
    }

    /// <summary>
    /// A strict match requires three things: the range resolves, the text there equals the written
    /// text ordinally, and the paragraph's length and hash agree with what the position recorded.
    /// </summary>
    private static bool TryResolveOperationInParagraph(
        ParagraphState? state,
        DiffOperation? operation,
        out TextRange? range,
        out string? actualWritten)
    {
        range = null;
        actualWritten = null;
        if (state == null || !TryResolveRange(state, operation, out range))
        {
            return false;
        }

        actualWritten = ExtractTextRange(state, range);
        if (!string.Equals(actualWritten, operation?.WrittenText ?? string.Empty, StringComparison.Ordinal))
        {
            return false;
        }

        return MatchesParagraphIdentity(operation?.Position, state);
    }

    /// <summary>
    /// Scans for non-overlapping occurrences of the written text and keeps the one with the lowest
    /// boundary penalty. Ties go to the smallest distance from the recorded start, and on a full
    /// tie the earliest occurrence wins. Empty written text, or a paragraph whose identity no
    /// longer matches, is refused. In "abab" with "ab" recorded at offset 2, matches at 0 and 2
    /// both score penalty 0, and 2 wins with distance 0.
    /// </summary>
    private static bool TryResolveOperationByWrittenText(
        ParagraphState? state,
        DiffOperation? operation,
        out TextRange? range,
        out string? actualWritten,
        out int startOffsetDistance)
    {
        range = null;
        actualWritten = null;
        startOffsetDistance = int.MaxValue;
        if (state == null || operation == null)
        {
            return false;
        }

        var expectedWritten = operation.WrittenText ?? string.Empty;
        if (string.IsNullOrEmpty(expectedWritten) || !MatchesParagraphIdentity(operation.Position, state))
        {
            return false;
        }

        var bestStart = -1;
        var bestPenalty = int.MaxValue;
        var bestDistance = int.MaxValue;
        var searchIndex = 0;
        // The bound stops the scan once fewer characters remain than the written text needs.
        while (searchIndex <= state.Text.Length - expectedWritten.Length)
        {
            var matchIndex = state.Text.IndexOf(expectedWritten, searchIndex, StringComparison.Ordinal);
            if (matchIndex < 0)
            {
                break;
            }

            var candidateRange = new TextRange
            {
                StartIndex = matchIndex,
                Length = expectedWritten.Length
            };
            var candidatePenalty = ComputeRangeBoundaryPenalty(state, candidateRange);
            var candidateDistance = ComputeStartOffsetDistance(operation.Position, candidateRange);
            if (bestStart < 0 || candidatePenalty < bestPenalty || (candidatePenalty == bestPenalty && candidateDistance < bestDistance))
            {
                bestStart = matchIndex;
                bestPenalty = candidatePenalty;
                bestDistance = candidateDistance;
            }

            // Advancing by the match length skips overlapping occurrences, and Math.Max guards
            // against a zero step.
            searchIndex = matchIndex + Math.Max(expectedWritten.Length, 1);
        }

        // The distance is reported even on failure, staying int.MaxValue when nothing was found.
        startOffsetDistance = bestDistance;
        if (bestStart < 0)
        {
            return false;
        }

        range = new TextRange
        {
            StartIndex = bestStart,
            Length = expectedWritten.Length
        };
        actualWritten = expectedWritten;
        return true;
    }

    /// <summary>
    /// Missing data counts as a match: a null position or state, a negative recorded length, and an
    /// empty recorded hash each skip their check. Otherwise both the current length and the content
    /// hash must equal the recorded values.
    /// </summary>
    private static bool MatchesParagraphIdentity(DiffPosition? position, ParagraphState? state)
    {
        if (position == null || state == null)
        {
            return true;
        }

        var currentText = state.Text ?? string.Empty;
        if (position.ParagraphTextLength >= 0 && position.ParagraphTextLength != currentText.Length)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(position.ParagraphTextHash) &&
            !string.Equals(position.ParagraphTextHash, BuildParagraphContentHash(currentText), StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Non-throwing twin of ResolveRange with the same four-step order; a missing state or
    /// position, or any failed step, yields false and a null range.
    /// </summary>
    private static bool TryResolveRange(ParagraphState? state, DiffOperation? operation, out TextRange? range)
    {
        range = null;
        var position = operation?.Position;
        var replacement = operation?.WrittenText ?? string.Empty;
        if (state == null || position == null)
        {
            return false;
        }

        if (position.StartTextOffset >= 0)
        {
            var globalStart = position.StartTextOffset;
            var replacementLength = replacement.Length;
            if (globalStart <= state.Text.Length && globalStart + replacementLength <= state.Text.Length)
            {
                range = new TextRange
                {
                    StartIndex = globalStart,
                    Length = replacementLength
                };
                return true;
            }

            if (position.EndTextOffset >= globalStart && position.EndTextOffset <= state.Text.Length)
            {
                range = new TextRange
                {
                    StartIndex = globalStart,
                    Length = position.EndTextOffset - globalStart
                };
                return true;
            }
        }

        var leafStart = state.Leaves.FirstOrDefault(item => item.RunIndex == position.StartRunIndex && item.RunCharStart <= position.StartCharOffset && position.StartCharOffset <= item.RunCharEnd);
        if (leafStart == null)
        {
            return false;
        }

        var globalStartResolved = leafStart.GlobalStart + (position.StartCharOffset - leafStart.RunCharStart);
        var replacementLengthResolved = replacement.Length;
        if (globalStartResolved + replacementLengthResolved <= state.Text.Length)
        {
            range = new TextRange
            {
                StartIndex = globalStartResolved,
                Length = replacementLengthResolved
            };
            return true;
        }

        var leafEnd = state.Leaves.FirstOrDefault(item => item.RunIndex == position.EndRunIndex && item.RunCharStart <= position.EndCharOffset && position.EndCharOffset <= item.RunCharEnd);
        if (leafEnd == null)
        {
            return false;
        }

        var globalEndResolved = leafEnd.GlobalStart + (position.EndCharOffset - leafEnd.RunCharStart);
        if (globalEndResolved < globalStartResolved)
        {
            return false;
        }

        range = new TextRange
        {
            StartIndex = globalStartResolved,
            Length = globalEndResolved - globalStartResolved
        };
        return true;
    }

    /// <summary>
    /// Gives a best-effort range for diagnostics, or null when the position cannot be resolved.
    /// </summary>
    private static TextRange? TryCreateDiagnosticRange(ParagraphState? state, DiffOperation? operation)
    {
        return TryResolveRange(state, operation, out var range) ? range : null;
    }

    /// <summary>
    /// Returns 0 rather than a large value when no start offset was recorded, so such candidates
    /// all tie on this measure.
    /// </summary>
    private static int ComputeStartOffsetDistance(DiffPosition? position, TextRange? range)
    {
        if (position == null || range == null || position.StartTextOffset < 0)
        {
            return 0;
        }

        return Math.Abs(range.StartIndex - position.StartTextOffset);
    }

    /// <summary>
    /// An exact candidate is accepted when there is no operation to check or when the position
    /// recorded a paragraph length or hash. Otherwise it is accepted only when the range's boundary
    /// penalty is zero.
    /// </summary>
    private static bool ShouldTrustExactRestoreCandidate(DiffOperation? operation, ParagraphState state, TextRange range)
    {
        if (operation == null)
        {
            return true;
        }

        if (HasStrongParagraphIdentity(operation.Position))
        {
            return true;
        }

        return ComputeRangeBoundaryPenalty(state, range) == 0;
    }

    /// <summary>
    /// A recorded length of zero still counts; only a negative length means absent.
    /// </summary>
    private static bool HasStrongParagraphIdentity(DiffPosition? position)
    {
        return position != null && (position.ParagraphTextLength >= 0 || !string.IsNullOrEmpty(position.ParagraphTextHash));
    }

    /// <summary>
    /// Scores how ambiguous a range's edges are: one point when the character just before equals
    /// the range's first character, and one when the character just after equals its last. For
    /// "aab" with start 1 and length 1, the preceding "a" adds 1 and the following "b" adds
    /// nothing, giving 1. Empty text or ranges score 0, and out-of-bounds ranges score int.MaxValue
    /// so they lose every comparison.
    /// </summary>
    private static int ComputeRangeBoundaryPenalty(ParagraphState state, TextRange range)
    {
        if (state == null || string.IsNullOrEmpty(state.Text) || range == null || range.Length <= 0)
        {
            return 0;
        }

        if (range.StartIndex < 0 || range.StartIndex + range.Length > state.Text.Length)
        {
            return int.MaxValue;
        }

        var penalty = 0;
        var matchText = ExtractTextRange(state, range);
        if (string.IsNullOrEmpty(matchText))
        {
            return 0;
        }

        if (range.StartIndex > 0 && state.Text[range.StartIndex - 1] == matchText[0])
        {
            penalty += 1;
        }

        var afterIndex = range.StartIndex + range.Length;
        if (afterIndex < state.Text.Length && state.Text[afterIndex] == matchText[matchText.Length - 1])
        {
            penalty += 1;
        }

        return penalty;
    }

    /// <summary>
    /// Returns the substring, or empty for a null or empty paragraph, a null range, or any range
    /// outside the text, so callers compare strings instead of catching exceptions.
    /// </summary>
    private static string ExtractTextRange(ParagraphState? state, TextRange? range)
    {
        if (state == null || string.IsNullOrEmpty(state.Text) || range == null)
        {
            return string.Empty;
        }

        if (range.StartIndex < 0 || range.Length < 0 || range.StartIndex + range.Length > state.Text.Length)
        {
            return string.Empty;
        }

        return range.Length == 0 ? string.Empty : state.Text.Substring(range.StartIndex, range.Length);
    }

    /// <summary>
    /// Renders each leaf as its run index, run range, global range and text; null leaves print -1
    /// values and empty text.
    /// </summary>
    private static string FormatLeaves(IEnumerable<TextLeaf> leaves)
    {
        if (leaves == null)
        {
            return "<null>";
        }

        return string.Join(
            " | ",
            leaves.Select(item =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "run={0},runRange=[{1},{2}],globalRange=[{3},{4}],text={5}",
                    item?.RunIndex ?? -1,
                    item?.RunCharStart ?? -1,
                    item?.RunCharEnd ?? -1,
                    item?.GlobalStart ?? -1,
                    item?.GlobalEnd ?? -1,
                    item?.Text ?? string.Empty)));
    }

    /// <summary>
    /// Text with whitespace at either end, or two consecutive spaces, needs xml:space="preserve" to
    /// keep that spacing; a single inner space or tab does not trigger it.
    /// </summary>
    private static bool NeedsPreserve(string? value)
    {
        return !string.IsNullOrEmpty(value) && (char.IsWhiteSpace(value![0]) || char.IsWhiteSpace(value[value.Length - 1]) || value.Contains("  "));
    }

    private sealed class ProcessedImageResult
    {
        public string? SourceKind { get; set; }

        public DiffImageData? OriginalImage { get; set; }

        public DiffImageData? ConvertedBitmapImage { get; set; }

        public DiffImageData? NewImage { get; set; }

        public double ModifiedPixelRatio { get; set; }

        public int Seed { get; set; }
    }

    private sealed class NoiseCell
    {
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Area { get; set; }

        public int Quota { get; set; }

        public double Fraction { get; set; }

        public double TieBreaker { get; set; }
    }

    internal class PartContext
    {
        public OpenXmlPart? Part { get; set; }

        public OpenXmlPartRootElement? Root { get; set; }

        public string? PartUri { get; set; }

        public string? StoryType { get; set; }
    }

    /// <summary>
    /// The fallback ranking compares ParagraphIndex with the recorded paragraph index.
    /// </summary>
    private class ParagraphTarget
    {
        public PartContext? PartContext { get; set; }

        public OpenXmlElement? ParagraphElement { get; set; }

        public string? StoryType { get; set; }

        public string? ContainerPath { get; set; }

        public int ParagraphIndex { get; set; }
    }

    /// <summary>
    /// Text is the flattened string that the leaves' global ranges index into, and RewriteRange and
    /// the resolvers rely on Leaves using those same coordinates.
    /// </summary>
    private class ParagraphState
    {
        public ParagraphTarget? Target { get; set; }

        public string? Text { get; set; }

        public List<TextLeaf>? Leaves { get; set; }

        public ISet<int>? LogicalWordBoundaries { get; set; }
    }

    /// <summary>
    /// RunCharEnd and GlobalEnd derive from Text, so changing Text moves both ends while the starts
    /// stay fixed; a null Text makes the leaf zero-length.
    /// </summary>
    private class TextLeaf
    {
        public OpenXmlLeafTextElement? TextElement { get; set; }

        public OpenXmlElement? Run { get; set; }

        public int RunIndex { get; set; }

        public int RunCharStart { get; set; }

        public int RunCharEnd
        {
            get { return RunCharStart + (Text == null ? 0 : Text.Length); }
        }

        public int GlobalStart { get; set; }

        public int GlobalEnd
        {
            get { return GlobalStart + (Text == null ? 0 : Text.Length); }
        }

        public string? Text { get; set; }

        public bool IsEquationText { get; set; }

        public bool IsChartText { get; set; }

        /// <summary>
        /// When set, RewriteRange writes through this delegate instead of setting TextElement
        /// directly.
        /// </summary>
        public Action<string>? ApplyText { get; set; }
    }

    private class TextMatch
    {
        public int StartIndex { get; set; }

        public int Length { get; set; }

        public string? OriginalText { get; set; }

        public string? ReplacementTemplateResult { get; set; }
    }

    /// <summary>
    /// StartIndex and Length are global paragraph coordinates; nothing here keeps them in bounds,
    /// so each consumer checks.
    /// </summary>
    private class TextRange
    {
        public int StartIndex { get; set; }

        public int Length { get; set; }
    }

    /// <summary>
    /// IsStrictMatch separates exact-position matches from text-search matches when the fallback
    /// ranks candidates.
    /// </summary>
    private class ResolvedParagraphCandidate
    {
        public ParagraphTarget? Target { get; set; }

        public ParagraphState? State { get; set; }

        public TextRange? Range { get; set; }

        public string? ActualWritten { get; set; }

        public bool IsStrictMatch { get; set; }

        public int BoundaryPenalty { get; set; }

        public int StartOffsetDistance { get; set; }
    }

    /// <summary>
    /// Extensions are lower-case with a leading dot.
    /// </summary>
    private static readonly string[] SupportedRasterExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
    private static readonly string[] SupportedNonBitmapExtensions = { ".wmf", ".emf", ".svg" };
    private static readonly string[] SupportedVisioPackageExtensions = { ".vsd", ".vsdx", ".vsdm" };
    /// <summary>
    /// Holds Chinese variants with half-width and full-width exclamation marks, with and without a
    /// following space, plus the English forms.
    /// </summary>
    private static readonly string[] BrokenFieldResultMarkers =
    {
        "错误!未找到引用源",
        "错误！未找到引用源",
        "错误! 未找到引用源",
        "错误！ 未找到引用源",
        "错误!书签未定义",
        "错误！书签未定义",
        "Error! Reference source not found",
        "Error! Bookmark not defined"
    };
}
