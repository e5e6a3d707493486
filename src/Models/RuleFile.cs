namespace SELVOTEC.Core.Models;

/// <summary>
/// A set of masking rules, applied in list order.
/// </summary>
public sealed class RuleFile
{
    public string Version { get; set; } = "1.0";

    private List<RuleDefinition> _rules = new List<RuleDefinition>();

    public List<RuleDefinition> Rules
    {
        get { return _rules; }
        set { _rules = value ?? new List<RuleDefinition>(); }
    }
}

/// <summary>
/// One masking rule: what to search for, in the content or in file names, and what to write instead.
/// </summary>
public sealed class RuleDefinition
{
    public string Id { get; set; }

    public string Name { get; set; }

    public bool IsEnabled { get; set; } = true;

    public RuleTarget Target { get; set; }

    public RuleMatchMode MatchMode { get; set; }

    public string SearchText { get; set; }

    /// <summary>
    /// In regular expression mode this may refer to groups, such as $1.
    /// </summary>
    public string ReplacementText { get; set; }

    public bool IsCaseSensitive { get; set; }

    public bool IsWholeWord { get; set; }
}
