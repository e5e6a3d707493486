using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Xunit;

namespace SELVOTEC.Core.Tests;

public class SmokeTests
{
    [Fact]
    public void ReplaceThenRestoreGivesOriginalText()
    {
        var directory = TestDocuments.CreateTempDirectory();
        var source = TestDocuments.CreateDocx(Path.Combine(directory, "a.docx"), "客户张三的合同", "Secret plan");
        var ruleFile = new RuleFile();
        ruleFile.Rules.Add(new RuleDefinition { Id = "1", Name = "name", SearchText = "张三", ReplacementText = "某某人" });
        var service = new DocumentProcessingService(new DiffSerializationService(new BmpDiffCodec()));

        var result = service.Replace(new ReplaceFileRequest
        {
            SourcePath = source,
            OutputPath = Path.Combine(directory, "out", "a.docx"),
            DiffPath = Path.Combine(directory, "out", "a.diff"),
            RuleFile = ruleFile
        }, null, CancellationToken.None);

        Assert.Equal(1, result.TextOperationCount);
        Assert.Contains("客户某某的合同", TestDocuments.ReadAllText(result.OutputPath));
        var ruleFilePath = Path.Combine(directory, "rules.json");
        File.WriteAllText(ruleFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(ruleFile));

        var restored = service.Restore(new RestoreFileRequest
        {
            ReplacedPath = result.OutputPath,
            DiffPath = result.BmpPath,
            OutputPath = Path.Combine(directory, "restored", "a.docx"),
            CurrentRuleFilePath = ruleFilePath
        }, null, CancellationToken.None);

        Assert.Equal(TestDocuments.ReadAllText(source), TestDocuments.ReadAllText(restored.OutputPath));
    }
}
