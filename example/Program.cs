using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

// Masks every Word file of a folder with one plain rule and image noise, restores the results
// from their .bmp diffs, and proposes rule candidates from the source files.
if (args.Length != 4)
{
    Console.WriteLine("用法: example <原始文件夹> <工作文件夹> <查找文本> <替换文本>");
    return 1;
}

var (sourceDirectory, workDirectory, searchText, replacementText) = (args[0], args[1], args[2], args[3]);
var scanService = new FileScanService();
var messages = scanService.ValidateReplaceDirectories(sourceDirectory, workDirectory);
foreach (var message in messages)
{
    Console.WriteLine(message);
}

if (messages.Count > 0)
{
    return 1;
}

// Restore checks the rule file by its bytes, so the rule is saved as the file Replace fingerprints.
var ruleFile = new RuleFile();
ruleFile.Rules.Add(new RuleDefinition { Id = "R1", Name = "示例规则", SearchText = searchText, ReplacementText = replacementText });
Directory.CreateDirectory(workDirectory);
var ruleFilePath = Path.Combine(workDirectory, "rules.json");
File.WriteAllText(ruleFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(ruleFile));

var processingService = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));
var progress = new WarningPrinter();
var sources = scanService.ScanReplaceCandidates(sourceDirectory, workDirectory, ruleFile);
foreach (var item in sources)
{
    var result = processingService.Replace(new ReplaceFileRequest
    {
        SourcePath = item.SourcePath,
        SourceRootDirectory = sourceDirectory,
        OutputPath = item.OutputPath,
        DiffPath = item.DiffPath,
        RuleFile = ruleFile,
        RuleFilePath = ruleFilePath,
        EnableImageReplacement = true
    }, progress, CancellationToken.None);
    Console.WriteLine($"替换: {result.OutputPath} | {result.DiffPath} | {result.BmpPath} | 文本={result.TextOperationCount} 图像={result.ImageOperationCount}");
}

foreach (var item in scanService.ScanRestoreCandidates(workDirectory, Path.Combine(workDirectory, "restored"), ".bmp"))
{
    var result = processingService.Restore(new RestoreFileRequest
    {
        ReplacedPath = item.SourcePath,
        DiffPath = item.DiffPath,
        OutputPath = item.OutputPath,
        CurrentRuleFilePath = ruleFilePath
    }, progress, CancellationToken.None);
    Console.WriteLine($"恢复: {result.OutputPath} | 文本={result.TextOperationCount} 图像={result.ImageOperationCount}");
}

var extracted = await new AutoExtractService(new WordTextExtractionService())
    .ExtractAsync(sources.Select(item => item.SourcePath).ToList(), null, ruleFile.Rules, null, CancellationToken.None);
foreach (var candidate in extracted.Candidates.Take(10))
{
    Console.WriteLine($"候选: {candidate.OriginalText} [{candidate.CategoryDisplay}] {candidate.StatisticDisplay}");
}

foreach (var warning in extracted.Warnings)
{
    Console.WriteLine("警告: " + warning);
}

return 0;

/// <summary>
/// Prints the warnings that Replace and Restore report, such as missing fonts.
/// </summary>
internal sealed class WarningPrinter : IProgress<FileProcessProgress>
{
    public void Report(FileProcessProgress value)
    {
        if (value.IsWarning)
        {
            Console.WriteLine("警告: " + value.Message);
        }
    }
}
