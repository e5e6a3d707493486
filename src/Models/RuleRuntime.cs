/*
 * Enumerations for rule validation severity, how a rule matches text, and which target it applies
 * to.
 */
namespace SELVOTEC.Core.Models;

public enum RuleValidationSeverity
{
    Info,
    Warning,
    Error
}

public enum RuleMatchMode
{
    PlainText = 0,
    RegularExpression = 1
}

public enum RuleTarget
{
    DocumentContent = 0,
    FileName = 1
}
