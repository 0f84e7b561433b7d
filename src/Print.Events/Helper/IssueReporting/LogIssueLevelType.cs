/*
 * Severity levels attached to logged issues.
 */
namespace Print.Events.Helper.IssueReporting;

public enum LogIssueLevelType
{
    Informational,
    Warning,
    Error
}
