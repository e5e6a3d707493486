/*
 * Builds the list of Word files to replace or restore, pairing each source file with its output
 * path and its diff path. A replace scan walks the source tree and renames each file through the
 * enabled file-name rules, applied in order. It adds today's date in yyyyMMdd form and mirrors the
 * relative subdirectory under the output root. A restore scan keeps only Word files that have a
 * diff file with the same relative path and base name. It names the restored file from the diff
 * metadata when the stored name is a bare, valid file name, and otherwise adds "-rcv".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;

namespace SELVOTEC.Core.Services
{
    public class FileScanService
    {
        /// <summary>
        /// Each rule regex gets this limit; a match that takes longer throws
        /// RegexMatchTimeoutException, and the scan stops.
        /// </summary>
        private static readonly TimeSpan RuleMatchTimeout = TimeSpan.FromSeconds(1d);

        private readonly DiffSerializationService _diffSerializationService;

        /// <summary>
        /// Uses a diff serializer built on BmpDiffCodec; the other constructor accepts any
        /// serializer but rejects null.
        /// </summary>
        public FileScanService()
            : this(new DiffSerializationService(new BmpDiffCodec()))
        {
        }

        public FileScanService(DiffSerializationService diffSerializationService)
        {
            if (diffSerializationService == null)
            {
                throw new ArgumentNullException("diffSerializationService");
            }

            _diffSerializationService = diffSerializationService;
        }

        public IList<FileScanItem> ScanReplaceCandidates(string sourceDirectory, string outputDirectory)
        {
            return ScanReplaceCandidates(sourceDirectory, outputDirectory, null);
        }

        /// <summary>
        /// A null ruleFile, or one with no enabled FileName rules, keeps every name unchanged apart
        /// from the date suffix.
        /// </summary>
        public IList<FileScanItem> ScanReplaceCandidates(string sourceDirectory, string outputDirectory, RuleFile ruleFile)
        {
            var items = new List<FileScanItem>();
            bool hasOutputDirectory = !string.IsNullOrWhiteSpace(outputDirectory);
            IList<RuleDefinition> fileNameRules = GetEnabledRules(ruleFile, RuleTarget.FileName);

            foreach (string sourcePath in EnumerateWordFiles(sourceDirectory))
            {
                // Keeps the subfolder so that, for example, src\sub\a.docx maps to
                // out\sub\a-<yyyyMMdd>.docx; files in the root get an empty directory.
                string relativeDirectory = Path.GetDirectoryName(PathUtility.GetRelativePath(sourceDirectory, sourcePath)) ?? string.Empty;
                string fileName = Path.GetFileNameWithoutExtension(sourcePath);
                string extension = Path.GetExtension(sourcePath);
                string replacedFileName = ApplyRulesToFileName(fileName, fileNameRules);
                // A rule result that is blank or holds an invalid character throws here and aborts
                // the whole scan, not just this file.
                ValidateReplacementFileName(sourcePath, replacedFileName);

                // Only the base name is rewritten; the extension is kept as found, so .doc stays
                // .doc.
                string outputFileName = string.Format("{0}-{1:yyyyMMdd}{2}", replacedFileName, DateTime.Today, extension);
                // Without an output directory, both paths are empty strings and the items are
                // still returned.
                string outputPath = hasOutputDirectory ? Path.Combine(outputDirectory, relativeDirectory, outputFileName) : string.Empty;
                string diffPath = hasOutputDirectory
                    ? Path.Combine(outputDirectory, relativeDirectory, string.Format("{0}-{1:yyyyMMdd}.diff", replacedFileName, DateTime.Today))
                    : string.Empty;

                items.Add(new FileScanItem
                {
                    IsSelected = true,
                    SourcePath = sourcePath,
                    OutputPath = outputPath,
                    DiffPath = diffPath
                });
            }

            return items;
        }

        public IList<FileScanItem> ScanRestoreCandidates(string replaceDirectory, string restoreDirectory, string diffInputFormat)
        {
            bool hasRestoreDirectory = !string.IsNullOrWhiteSpace(restoreDirectory);
            // Any value but ".bmp" in any letter case selects ".diff", including null.
            string diffExtension = string.Equals(diffInputFormat, ".bmp", StringComparison.OrdinalIgnoreCase) ? ".bmp" : ".diff";

            List<string> diffFiles = Directory.Exists(replaceDirectory)
                ? Directory.EnumerateFiles(replaceDirectory, "*" + diffExtension, SearchOption.AllDirectories).ToList()
                : new List<string>();
            // Keys drop the extension and compare case-insensitively, so two diff files whose
            // paths differ only in case make ToDictionary throw.
            Dictionary<string, string> diffFilesByKey = diffFiles.ToDictionary(
                path => BuildRestoreKey(replaceDirectory, path),
                StringComparer.OrdinalIgnoreCase);

            IEnumerable<string> wordFiles = EnumerateWordFiles(replaceDirectory);
            var items = new List<FileScanItem>();

            foreach (string wordFile in wordFiles)
            {
                // report.docx and report.diff in the same relative folder give the same key,
                // sub\report, and pair up. Word files without a diff are left out of the result.
                string key = BuildRestoreKey(replaceDirectory, wordFile);
                if (!diffFilesByKey.ContainsKey(key))
                {
                    continue;
                }

                string relativeDirectory = Path.GetDirectoryName(PathUtility.GetRelativePath(replaceDirectory, wordFile)) ?? string.Empty;
                string extension = Path.GetExtension(wordFile);
                // Reads the diff's metadata, so a slow or unreadable diff slows this scan but only
                // changes the chosen name.
                string restoreFileName = ResolveRestoreFileName(diffFilesByKey[key], wordFile);
                string outputPath = hasRestoreDirectory
                    ? Path.Combine(restoreDirectory, relativeDirectory, restoreFileName ?? Path.GetFileNameWithoutExtension(wordFile) + "-rcv" + extension)
                    : string.Empty;

                items.Add(new FileScanItem
                {
                    IsSelected = true,
                    SourcePath = wordFile,
                    OutputPath = outputPath,
                    DiffPath = diffFilesByKey[key]
                });
            }

            return items;
        }

        public IList<string> ValidateReplaceDirectories(string sourceDirectory, string outputDirectory)
        {
            return PathUtility.ValidateDirectoryPair("原始文件夹", sourceDirectory, "替换文件夹", outputDirectory).ToList();
        }

        public IList<string> ValidateRestoreDirectories(string replaceDirectory, string restoreDirectory)
        {
            return PathUtility.ValidateDirectoryPair("替换文件夹", replaceDirectory, "恢复文件夹", restoreDirectory).ToList();
        }

        /// <summary>
        /// Both .doc and .docx match in any case across all subfolders. The list is sorted and
        /// built at once, so scan order does not depend on the file system. A blank or missing root
        /// gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> EnumerateWordFiles(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.EnumerateFiles(rootDirectory, "*.*", SearchOption.AllDirectories)
                .Where(path =>
                {
                    string extension = Path.GetExtension(path);
                    return extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".docx", StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses SourceDocument.FileName only when Path.GetFileName leaves it unchanged, which
        /// rejects names such as sub\a.docx that carry a directory part.
        /// </summary>
        private string ResolveRestoreFileName(string diffPath, string wordFile)
        {
            try
            {
                DiffDocument metadata = _diffSerializationService.ReadMetadata(diffPath);
                string originalFileName = metadata == null || metadata.SourceDocument == null ? null : metadata.SourceDocument.FileName;
                if (!string.IsNullOrWhiteSpace(originalFileName))
                {
                    string fileName = Path.GetFileName(originalFileName);
                    if (!string.IsNullOrWhiteSpace(fileName)
                        && string.Equals(fileName, originalFileName, StringComparison.Ordinal)
                        && !ContainsInvalidFileNameCharacter(fileName))
                    {
                        return fileName;
                    }
                }
            }
            catch
            {
            }

            // Example: report-<yyyyMMdd>.docx becomes report-<yyyyMMdd>-rcv.docx.
            return Path.GetFileNameWithoutExtension(wordFile) + "-rcv" + Path.GetExtension(wordFile);
        }

        /// <summary>
        /// Drops null and disabled rules, rules with empty search text and rules for other targets,
        /// and keeps the input order.
        /// </summary>
        private static IList<RuleDefinition> GetEnabledRules(RuleFile ruleFile, RuleTarget target)
        {
            if (ruleFile == null || ruleFile.Rules == null)
            {
                return new List<RuleDefinition>();
            }

            return ruleFile.Rules
                .Where(rule => rule != null && rule.IsEnabled && !string.IsNullOrEmpty(rule.SearchText) && rule.Target == target)
                .ToList();
        }

        /// <summary>
        /// Each rule runs on the previous rule's output, so rule order can change the result.
        /// </summary>
        public static string ApplyRulesToFileName(string fileNameWithoutExtension, IList<RuleDefinition> rules)
        {
            string result = fileNameWithoutExtension ?? string.Empty;
            if (rules == null || rules.Count == 0 || string.IsNullOrEmpty(result))
            {
                return result;
            }

            foreach (RuleDefinition rule in rules)
            {
                result = ApplyRuleToFileName(result, rule);
            }

            return result;
        }

        private static string ApplyRuleToFileName(string text, RuleDefinition rule)
        {
            if (string.IsNullOrEmpty(text) || rule == null || string.IsNullOrEmpty(rule.SearchText))
            {
                return text;
            }

            if (rule.MatchMode == RuleMatchMode.RegularExpression)
            {
                // A pattern that is not valid regex syntax throws ArgumentException here, and the
                // scan stops.
                var regex = new Regex(rule.SearchText, GetRegexOptions(rule), RuleMatchTimeout);
                return regex.Replace(text, match =>
                {
                    // Zero-length matches return their empty value, so a pattern like x* does not
                    // add the replacement between every character.
                    if (!match.Success || match.Length <= 0)
                    {
                        return match.Value;
                    }

                    // Result expands substitutions such as $1 or ${name} in the replacement text.
                    return match.Result(rule.ReplacementText ?? string.Empty);
                });
            }

            // Escape makes the search text literal. The evaluator returns the replacement as is,
            // so a $ in it is not treated as a substitution.
            var literalRegex = new Regex(Regex.Escape(rule.SearchText), GetRegexOptions(rule), RuleMatchTimeout);
            return literalRegex.Replace(text, match => rule.ReplacementText ?? string.Empty);
        }

        private static RegexOptions GetRegexOptions(RuleDefinition rule)
        {
            RegexOptions options = RegexOptions.CultureInvariant;
            if (!rule.IsCaseSensitive)
            {
                options |= RegexOptions.IgnoreCase;
            }

            return options;
        }

        /// <summary>
        /// The message names the source file so the rejected rule result can be traced.
        /// </summary>
        private static void ValidateReplacementFileName(string sourcePath, string fileNameWithoutExtension)
        {
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            {
                throw new InvalidDataException("文件名规则替换结果为空，无法生成输出文件名。源文件: " + sourcePath);
            }

            if (ContainsInvalidFileNameCharacter(fileNameWithoutExtension))
            {
                throw new InvalidDataException("文件名规则替换结果包含非法文件名字符，无法生成输出文件名。源文件: " + sourcePath + "；替换后文件名: " + fileNameWithoutExtension);
            }
        }

        /// <summary>
        /// Null counts as invalid. Separators are tested on their own as well as through
        /// GetInvalidFileNameChars.
        /// </summary>
        private static bool ContainsInvalidFileNameCharacter(string fileName)
        {
            if (fileName == null)
            {
                return true;
            }

            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || fileName.IndexOf(Path.DirectorySeparatorChar) >= 0
                || fileName.IndexOf(Path.AltDirectorySeparatorChar) >= 0;
        }

        /// <summary>
        /// Example: root\sub\report.docx gives sub\report, which matches root\sub\report.diff.
        /// </summary>
        private static string BuildRestoreKey(string rootDirectory, string path)
        {
            string relativePath = PathUtility.GetRelativePath(rootDirectory, path);
            string directory = Path.GetDirectoryName(relativePath) ?? string.Empty;
            string fileName = Path.GetFileNameWithoutExtension(relativePath);
            return Path.Combine(directory, fileName);
        }
    }
}
