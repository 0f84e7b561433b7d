// Stand-in for WMI (System.Management) on Linux: the types and members the project calls. It
// answers the project's WQL from this machine's real state: Win32_Printer and Win32_PrintJob from
// CUPS (libcups), Win32_Processor and Win32_OperatingSystem from /proc.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : Exception(message);

public class EnumerationOptions
{
    public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
}

public class ManagementBaseObject(Dictionary<string, object?> properties) : IDisposable
{
    public object? this[string propertyName] => GetPropertyValue(propertyName);

    public object? GetPropertyValue(string propertyName) =>
        properties.TryGetValue(propertyName, out var value)
            ? value
            : throw new ManagementException("Not found: " + propertyName);

    /// <summary>
    /// Nothing is released here, unlike WMI's objects, whose Dispose frees the underlying COM
    /// object.
    /// </summary>
    public void Dispose()
    {
    }
}

public class ManagementObject(Dictionary<string, object?> properties) : ManagementBaseObject(properties);

public class ManagementObjectCollection(List<ManagementBaseObject> objects) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public int Count => objects.Count;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>
/// Runs "SELECT ... FROM class [WHERE property = 'value' | LIKE 'pattern']"; every property of
/// the class comes back whatever the select list names.
/// </summary>
public class ManagementObjectSearcher(string queryString) : IDisposable
{
    private static readonly Regex s_query = new(
        @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*(=|like)\s*'((?:[^'\\]|\\.)*)')?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Get never reads Options, so the Timeout never applies to a query, as it does in WMI.
    /// </summary>
    public EnumerationOptions Options { get; set; } = new();

    public ManagementObjectCollection Get()
    {
        var match = s_query.Match(queryString);
        if (!match.Success) throw new ManagementException("Invalid query: " + queryString);

        var rows = match.Groups[1].Value.ToLowerInvariant() switch
        {
            "win32_printer" => Cups.Printers(),
            "win32_printjob" => Cups.Jobs(),
            "win32_processor" => ProcFiles.Processors(),
            "win32_operatingsystem" => ProcFiles.OperatingSystem(),
            _ => throw new ManagementException("Invalid class: " + match.Groups[1].Value)
        };

        if (match.Groups[2].Success)
        {
            var value = Regex.Replace(match.Groups[4].Value, @"\\(.)", "$1");
            // Only % works as a LIKE wildcard here. WQL LIKE also treats _ and square brackets as
            // patterns.
            var pattern = match.Groups[3].Value == "="
                ? "^" + Regex.Escape(value) + "$"
                : "^" + string.Join(".*", value.Split('%').Select(Regex.Escape)) + "$";
            var property = match.Groups[2].Value;
            rows = rows.Where(row => row.TryGetValue(property, out var v) &&
                                     Regex.IsMatch(v?.ToString() ?? string.Empty, pattern, RegexOptions.IgnoreCase))
                .ToList();
        }

        return new ManagementObjectCollection(rows.Select(row => (ManagementBaseObject)new ManagementObject(row)).ToList());
    }

    public void Dispose()
    {
    }
}
