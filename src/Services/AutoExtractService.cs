/*
 * Mines Word documents for repeated text that could become new rules, returning candidate
 * keywords, high-frequency words and high-frequency sentences plus per-file counts and warnings.
 * ExtractAsync runs Execute on a background thread, and Execute reads each file's visible text
 * through WordTextExtractionService. It then feeds the surviving documents to whichever builders
 * the settings enable. Token builders share BuildTokenObservations and one of three rankers, while
 * sentences are split and counted separately. Every builder's output goes through AddCandidate,
 * which drops text already used as a rule's SearchText and merges duplicates into one candidate.
 */
using System.Text.RegularExpressions;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public class AutoExtractService
{
    private static readonly Regex TokenRegex = new(
        @"(?<Email>[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})|(?<English>[A-Za-z][A-Za-z0-9_\-']*)|(?<Chinese>[\u4E00-\u9FFF]+)",
        RegexOptions.Compiled);

    private readonly WordTextExtractionService _wordTextExtractionService;

    public AutoExtractService(WordTextExtractionService wordTextExtractionService)
    {
        _wordTextExtractionService = wordTextExtractionService;
    }

    public Task<AutoExtractResult> ExtractAsync(
        IList<string> selectedFiles,
        AutoExtractSettings settings,
        IList<RuleDefinition> existingRules,
        IProgress<ExtractionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The token is passed to Task.Run too, so a token cancelled before the work starts gives a
        // cancelled task. Progress reports are raised from the worker thread.
        return Task.Run(() => Execute(selectedFiles, settings, existingRules, progress, cancellationToken), cancellationToken);
    }

    private AutoExtractResult Execute(
        IList<string> selectedFiles,
        AutoExtractSettings settings,
        IList<RuleDefinition> existingRules,
        IProgress<ExtractionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var result = new AutoExtractResult();
        var documents = new List<ExtractedDocumentText>();

        if (selectedFiles == null || selectedFiles.Count == 0)
        {
            return result;
        }

        // Null settings fall back to defaults and null rules to an empty list, so later code needs
        // no null checks on either.
        settings ??= new AutoExtractSettings();
        existingRules ??= Array.Empty<RuleDefinition>();

        for (var i = 0; i < selectedFiles.Count; i++)
        {
            // This check sits outside the try below, so cancellation ends the whole run with an
            // exception instead of becoming a per-file warning.
            cancellationToken.ThrowIfCancellationRequested();
            var path = selectedFiles[i];
            progress?.Report(new ExtractionProgress
            {
                Current = i + 1,
                Total = selectedFiles.Count,
                Message = $"正在分析 {path}"
            });

            // Each completed iteration raises exactly one of DocumentsProcessed or
            // DocumentsSkipped, so the two sum to the file count. Empty text and thrown exceptions
            // both count as skipped, with a warning holding the path.
            try
            {
                var document = _wordTextExtractionService.ExtractVisibleText(path);
                if (!string.IsNullOrWhiteSpace(document.VisibleText))
                {
                    documents.Add(document);
                    result.DocumentsProcessed++;
                }
                else
                {
                    result.DocumentsSkipped++;
                    result.Warnings.Add($"{path} 未提取到可见文本。");
                }
            }
            catch (Exception ex)
            {
                result.DocumentsSkipped++;
                result.Warnings.Add($"{path} 提取失败: {ex.Message}");
            }
        }

        if (documents.Count == 0)
        {
            return result;
        }

        // Keyed by exact, case-sensitive text; the first candidate stored for a text keeps its
        // category, statistics and order.
        var candidateMap = new Dictionary<string, ExtractionCandidate>(StringComparer.Ordinal);
        var existingSearchTexts = new HashSet<string>(
            existingRules
                .Where(rule => !string.IsNullOrWhiteSpace(rule.SearchText))
                .Select(rule => rule.SearchText),
            StringComparer.Ordinal);

        // Keywords run before words and sentences, so text found by several builders keeps the
        // keyword entry, and later builders only append their label.
        if (settings.ExtractKeywords)
        {
            foreach (var candidate in BuildKeywordCandidates(documents, settings))
            {
                AddCandidate(candidateMap, existingSearchTexts, candidate);
            }
        }

        if (settings.ExtractHighFrequencyWords)
        {
            foreach (var candidate in BuildHighFrequencyWordCandidates(documents, settings))
            {
                AddCandidate(candidateMap, existingSearchTexts, candidate);
            }
        }

        if (settings.ExtractHighFrequencySentences)
        {
            foreach (var candidate in BuildSentenceCandidates(documents, settings))
            {
                AddCandidate(candidateMap, existingSearchTexts, candidate);
            }
        }

        // Sentence and token orders come from separate counters that each start at 1, so the two
        // kinds are interleaved by number, not by true position in the text.
        foreach (var candidate in candidateMap.Values.OrderBy(item => item.FirstOccurrenceOrder))
        {
            result.Candidates.Add(candidate);
        }

        return result;
    }

    private IEnumerable<ExtractionCandidate> BuildKeywordCandidates(
        IList<ExtractedDocumentText> documents,
        AutoExtractSettings settings)
    {
        // Materialized once because up to three rankers enumerate the same observations.
        var observations = BuildTokenObservations(documents, settings).ToList();
        if (observations.Count == 0)
        {
            return Enumerable.Empty<ExtractionCandidate>();
        }

        var results = new List<ExtractionCandidate>();

        // Each enabled ranker contributes up to MaxKeywordCount entries, so up to three times that
        // many can reach AddCandidate before merging.
        if (settings.UseKeywordFrequency)
        {
            results.AddRange(CreateCandidatesFromRankedEntries(
                RankByFrequency(observations).Take(settings.MaxKeywordCount),
                AutoExtractCategory.Keyword,
                "关键字(词频)"));
        }

        if (settings.UseKeywordTfIdf)
        {
            results.AddRange(CreateCandidatesFromRankedEntries(
                RankByTfIdf(observations).Take(settings.MaxKeywordCount),
                AutoExtractCategory.Keyword,
                "关键字(TF-IDF)"));
        }

        if (settings.UseKeywordTextRank)
        {
            results.AddRange(CreateCandidatesFromRankedEntries(
                RankByTextRank(observations).Take(settings.MaxKeywordCount),
                AutoExtractCategory.Keyword,
                "关键字(TextRank)"));
        }

        return results;
    }

    /// <summary>
    /// Same ranking as keyword frequency but capped by MaxWordCount with its own label; the
    /// documents are tokenized again here.
    /// </summary>
    private IEnumerable<ExtractionCandidate> BuildHighFrequencyWordCandidates(
        IList<ExtractedDocumentText> documents,
        AutoExtractSettings settings)
    {
        var observations = BuildTokenObservations(documents, settings).ToList();
        return CreateCandidatesFromRankedEntries(
            RankByFrequency(observations).Take(settings.MaxWordCount),
            AutoExtractCategory.HighFrequencyWord,
            "高频词");
    }

    private IEnumerable<ExtractionCandidate> BuildSentenceCandidates(
        IList<ExtractedDocumentText> documents,
        AutoExtractSettings settings)
    {
        var counts = new Dictionary<string, RankedEntry>(StringComparer.Ordinal);
        var globalOrder = 0;
        // A null delimiter string gives an empty set, which leaves each document's whole text as
        // one sentence.
        var delimiters = new HashSet<char>((settings.SentenceDelimiters ?? string.Empty).ToCharArray());

        foreach (var document in documents)
        {
            var sentences = SplitSentences(document.VisibleText, delimiters);
            foreach (var sentenceRaw in sentences)
            {
                var sentence = sentenceRaw.Trim();
                if (!IsAllowedSentence(sentence, settings))
                {
                    continue;
                }

                // Only sentences that pass IsAllowedSentence advance the order, and the first
                // copy's order is kept for the entry.
                globalOrder++;
                if (!counts.TryGetValue(sentence, out var entry))
                {
                    entry = new RankedEntry
                    {
                        Text = sentence,
                        Count = 0,
                        Score = 0,
                        FirstDocumentPath = document.FilePath,
                        FirstOccurrenceOrder = globalOrder
                    };
                    counts[sentence] = entry;
                }

                entry.Count++;
                // Sentence score is the raw count, so the "分值" shown equals "次数".
                entry.Score = entry.Count;
            }
        }

        // Ties on count go to the sentence seen first across all documents.
        return CreateCandidatesFromRankedEntries(
            counts.Values.OrderByDescending(item => item.Count).ThenBy(item => item.FirstOccurrenceOrder).Take(settings.MaxSentenceCount),
            AutoExtractCategory.HighFrequencySentence,
            "高频句");
    }

    /// <summary>
    /// Flattens all documents into one token list; GlobalOrder numbers kept tokens across documents
    /// in reading order, and DocumentIndex is the position in the processed list, not in
    /// selectedFiles.
    /// </summary>
    private IEnumerable<TokenObservation> BuildTokenObservations(
        IList<ExtractedDocumentText> documents,
        AutoExtractSettings settings)
    {
        var observations = new List<TokenObservation>();
        var globalOrder = 0;

        for (var docIndex = 0; docIndex < documents.Count; docIndex++)
        {
            var document = documents[docIndex];
            foreach (Match match in TokenRegex.Matches(document.VisibleText ?? string.Empty))
            {
                if (match.Groups["Email"].Success)
                {
                    // When addresses are not excluded they are counted even if CountEnglishWords
                    // is off.
                    if (settings.ExcludeEmailAddresses)
                    {
                        continue;
                    }

                    globalOrder++;
                    observations.Add(CreateTokenObservation(match.Value, document.FilePath, docIndex, globalOrder));
                    continue;
                }

                if (match.Groups["English"].Success)
                {
                    if (!settings.CountEnglishWords)
                    {
                        continue;
                    }

                    var token = match.Value;
                    // Comparison is ordinal and case-sensitive, so "Rule" and "rule" are counted
                    // as different tokens.
                    if (token.Length < settings.MinEnglishWordLength)
                    {
                        continue;
                    }

                    globalOrder++;
                    observations.Add(CreateTokenObservation(token, document.FilePath, docIndex, globalOrder));
                    continue;
                }

                if (match.Groups["Chinese"].Success)
                {
                    if (!settings.CountChineseWords)
                    {
                        continue;
                    }

                    // A Chinese run becomes many overlapping substrings, so a run inflates counts
                    // for each fragment it contains.
                    foreach (var token in SegmentChinese(match.Value, settings.MinChineseWordLength))
                    {
                        if (!ContainsChinese(token))
                        {
                            continue;
                        }

                        globalOrder++;
                        observations.Add(CreateTokenObservation(token, document.FilePath, docIndex, globalOrder));
                    }
                }
            }
        }

        return observations;
    }

    /// <summary>
    /// Emits every substring from length min(4, run length) down to minLength. For "ABCDE" with
    /// minLength 2 that is ABCD, BCDE, ABC, BCD, CDE, AB, BC, CD, DE: nine tokens, longest first.
    /// </summary>
    private static IEnumerable<string> SegmentChinese(string text, int minLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var normalized = new string(text.Where(character => character >= '\u4e00' && character <= '\u9fff').ToArray());
        if (string.IsNullOrWhiteSpace(normalized))
        {
            yield break;
        }

        // A zero or negative minimum is treated as 1.
        var effectiveMinLength = Math.Max(minLength, 1);
        var maxLength = Math.Min(4, normalized.Length);
        var emitted = false;
        for (var length = maxLength; length >= effectiveMinLength; length--)
        {
            for (var index = 0; index + length <= normalized.Length; index++)
            {
                emitted = true;
                yield return normalized.Substring(index, length);
            }
        }

        // Reached only when minLength exceeds 4: a run at least that long is yielded whole, e.g. a
        // 6-character run with minLength 5 yields the run itself.
        if (!emitted && normalized.Length >= effectiveMinLength)
        {
            yield return normalized;
        }
    }

    /// <summary>
    /// Score is the occurrence count over all documents; ties go to the token first seen.
    /// </summary>
    private IEnumerable<RankedEntry> RankByFrequency(IList<TokenObservation> observations)
    {
        return observations
            .GroupBy(item => item.Token, StringComparer.Ordinal)
            .Select(group => new RankedEntry
            {
                Text = group.Key,
                Count = group.Count(),
                Score = group.Count(),
                FirstDocumentPath = group.OrderBy(item => item.GlobalOrder).First().FilePath,
                FirstOccurrenceOrder = group.Min(item => item.GlobalOrder)
            })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.FirstOccurrenceOrder)
            .ToList();
    }

    private IEnumerable<RankedEntry> RankByTfIdf(IList<TokenObservation> observations)
    {
        // Counts only documents that produced at least one token, not every processed document.
        var documentCount = observations.Select(item => item.DocumentIndex).Distinct().Count();
        var groupedByToken = observations.GroupBy(item => item.Token, StringComparer.Ordinal);
        var ranked = new List<RankedEntry>();

        foreach (var group in groupedByToken)
        {
            var documentsContainingToken = group.Select(item => item.DocumentIndex).Distinct().Count();
            var termFrequency = group.Count();
            // Smoothed IDF: with 3 documents and the token in 1, ln(4/2)+1 ≈ 1.693, so 5
            // occurrences score ≈ 8.466. A token in all 3 gets IDF 1 and scores its raw count.
            var inverseDocumentFrequency = Math.Log((documentCount + 1d) / (documentsContainingToken + 1d)) + 1d;

            ranked.Add(new RankedEntry
            {
                Text = group.Key,
                Count = termFrequency,
                Score = termFrequency * inverseDocumentFrequency,
                FirstDocumentPath = group.OrderBy(item => item.GlobalOrder).First().FilePath,
                FirstOccurrenceOrder = group.Min(item => item.GlobalOrder)
            });
        }

        return ranked
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.FirstOccurrenceOrder)
            .ToList();
    }

    /// <summary>
    /// Builds an undirected co-occurrence graph over all tokens in reading order, then runs a fixed
    /// 20-step PageRank-style update with damping 0.85.
    /// </summary>
    private IEnumerable<RankedEntry> RankByTextRank(IList<TokenObservation> observations)
    {
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var ordered = observations.OrderBy(item => item.GlobalOrder).ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            var token = ordered[i].Token;
            if (!graph.ContainsKey(token))
            {
                graph[token] = new HashSet<string>(StringComparer.Ordinal);
            }

            // Links each token to up to three following tokens, across document boundaries too;
            // repeats of the same token create no self-link.
            for (var window = 1; window < 4 && i + window < ordered.Count; window++)
            {
                var neighbor = ordered[i + window].Token;
                if (string.Equals(token, neighbor, StringComparison.Ordinal))
                {
                    continue;
                }

                graph[token].Add(neighbor);
                if (!graph.ContainsKey(neighbor))
                {
                    graph[neighbor] = new HashSet<string>(StringComparer.Ordinal);
                }

                graph[neighbor].Add(token);
            }
        }

        var scores = graph.Keys.ToDictionary(key => key, key => 1d, StringComparer.Ordinal);
        for (var iteration = 0; iteration < 20; iteration++)
        {
            var updated = new Dictionary<string, double>(StringComparer.Ordinal);
            // Each round reads only the previous round's scores. A node with no neighbours stays
            // at 0.15, and any neighbour has at least the back-link, so its degree is never zero.
            foreach (var node in graph.Keys)
            {
                var score = 0.15;
                foreach (var neighbor in graph[node])
                {
                    var neighborDegree = Math.Max(graph[neighbor].Count, 1);
                    score += 0.85 * (scores[neighbor] / neighborDegree);
                }

                updated[node] = score;
            }

            scores = updated;
        }

        // Scores are per distinct token, so every occurrence of a token shares one score while
        // Count still reports its occurrences.
        return observations
            .GroupBy(item => item.Token, StringComparer.Ordinal)
            .Select(group => new RankedEntry
            {
                Text = group.Key,
                Count = group.Count(),
                Score = scores.TryGetValue(group.Key, out var score) ? score : 0,
                FirstDocumentPath = group.OrderBy(item => item.GlobalOrder).First().FilePath,
                FirstOccurrenceOrder = group.Min(item => item.GlobalOrder)
            })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.FirstOccurrenceOrder)
            .ToList();
    }

    private static IEnumerable<ExtractionCandidate> CreateCandidatesFromRankedEntries(
        IEnumerable<RankedEntry> entries,
        AutoExtractCategory category,
        string categoryDisplay)
    {
        // Lazy projection: the candidate objects are created when the caller enumerates, once per
        // enumeration.
        return entries.Select(entry => new ExtractionCandidate
        {
            PrimaryCategory = category,
            CategoryDisplay = categoryDisplay,
            OriginalText = entry.Text,
            StatisticDisplay = $"次数={entry.Count}; 分值={entry.Score:F3}",
            FirstDocumentPath = entry.FirstDocumentPath,
            FirstOccurrenceOrder = entry.FirstOccurrenceOrder
        });
    }

    /// <summary>
    /// Delimiters themselves are dropped, and consecutive delimiters yield no empty pieces.
    /// </summary>
    private static IEnumerable<string> SplitSentences(string text, HashSet<char> delimiters)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var current = string.Empty;
        foreach (var character in text)
        {
            if (delimiters.Contains(character))
            {
                // A whitespace-only piece is not yielded and not cleared, so its whitespace is
                // carried into the next sentence, where the caller's Trim removes it.
                if (!string.IsNullOrWhiteSpace(current))
                {
                    yield return current;
                    current = string.Empty;
                }

                continue;
            }

            current += character;
        }

        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return current;
        }
    }

    /// <summary>
    /// Mixed-script sentences pass if either language switch is on.
    /// </summary>
    private static bool IsAllowedSentence(string sentence, AutoExtractSettings settings)
    {
        if (string.IsNullOrWhiteSpace(sentence))
        {
            return false;
        }

        var containsChinese = ContainsChinese(sentence);
        var containsEnglish = sentence.Any(character => (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z'));

        if (containsChinese && settings.CountChineseSentences)
        {
            return true;
        }

        if (containsEnglish && settings.CountEnglishSentences)
        {
            return true;
        }

        // Text with no Chinese and no Latin letters, such as "123", always passes regardless of
        // the switches.
        return !containsChinese && !containsEnglish;
    }

    private static bool ContainsChinese(string value)
    {
        // Same U+4E00–U+9FFF range as the regex's Chinese group and SegmentChinese.
        return value.Any(character => character >= '\u4e00' && character <= '\u9fff');
    }

    private static TokenObservation CreateTokenObservation(string token, string filePath, int documentIndex, int order)
    {
        return new TokenObservation
        {
            Token = token,
            FilePath = filePath,
            DocumentIndex = documentIndex,
            GlobalOrder = order
        };
    }

    /// <summary>
    /// Blank text and texts equal, ordinal and case-sensitive, to an existing rule's SearchText are
    /// dropped. A repeat of a stored text only extends its CategoryDisplay.
    /// </summary>
    private static void AddCandidate(
        IDictionary<string, ExtractionCandidate> candidateMap,
        ISet<string> existingSearchTexts,
        ExtractionCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.OriginalText))
        {
            return;
        }

        if (existingSearchTexts.Contains(candidate.OriginalText))
        {
            return;
        }

        if (!candidateMap.TryGetValue(candidate.OriginalText, out var existing))
        {
            candidateMap[candidate.OriginalText] = candidate;
            return;
        }

        // Substring test keeps a label from being appended twice, e.g. a token ranked by both
        // frequency and TF-IDF ends as "关键字(词频), 关键字(TF-IDF)".
        if (existing.CategoryDisplay.IndexOf(candidate.CategoryDisplay, StringComparison.OrdinalIgnoreCase) < 0)
        {
            existing.CategoryDisplay += $", {candidate.CategoryDisplay}";
        }
    }

    /// <summary>
    /// One kept token occurrence: its text, source file, document index and position in the
    /// cross-document reading order.
    /// </summary>
    private class TokenObservation
    {
        public string Token { get; set; }

        public string FilePath { get; set; }

        public int DocumentIndex { get; set; }

        public int GlobalOrder { get; set; }
    }

    /// <summary>
    /// One distinct text after ranking; Score's meaning depends on the ranker, and
    /// FirstOccurrenceOrder is the smallest order seen for the text.
    /// </summary>
    private class RankedEntry
    {
        public string Text { get; set; }

        public int Count { get; set; }

        public double Score { get; set; }

        public string FirstDocumentPath { get; set; }

        public int FirstOccurrenceOrder { get; set; }
    }
}
