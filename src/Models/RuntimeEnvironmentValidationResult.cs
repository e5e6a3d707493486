/*
 * Holds the outcome of checking the runtime environment: blocking issues and warnings as string
 * lists, plus the resolved startup directory, automation ProgId and DocTo path.
 */
namespace SELVOTEC.Core.Models;

public sealed class RuntimeEnvironmentValidationResult
{
    public IList<string> BlockingIssues { get; } = new List<string>();

    public IList<string> Warnings { get; } = new List<string>();

    public string? StartupDirectory { get; set; }

    public bool IsStartupDirectoryWritable { get; set; }

    public string? ResolvedAutomationProgId { get; set; }

    public string? ResolvedDocToPath { get; set; }

    /// <summary>
    /// True once any blocking issue is added; warnings never affect it.
    /// </summary>
    public bool HasBlockingIssues => BlockingIssues.Count > 0;
}
