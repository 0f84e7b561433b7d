using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Print.Events.Helper.Extensions;

/// <summary>
/// The text an enum member stands for, read by GetStringValue.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class StringValueAttribute(string value) : Attribute
{
    public string Value { get; } = value;
}

public static class EnumExtensions
{
    /// <summary>
    /// The member's StringValue attribute, or its name where it has none.
    /// </summary>
    public static string GetStringValue<T>(this T value) where T : Enum
    {
        var name = value.ToString();
        return typeof(T).GetField(name)?.GetCustomAttribute<StringValueAttribute>()?.Value ?? name;
    }
}

public static class StringExtensions
{
    /// <summary>
    /// Splits a camel-case value into words and capitalises the first, e.g. "paperOut" gives
    /// "Paper Out".
    /// </summary>
    public static string ToFriendlyString(this string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var words = Regex.Replace(value, "(?<=[a-z])(?=[A-Z])", " ");
        return char.ToUpperInvariant(words[0]) + words.Substring(1);
    }
}

public static class ObjectExtensions
{
    /// <summary>
    /// A copy through a JSON round trip: members marked JsonIgnore are not copied.
    /// </summary>
    public static T? DeepClone<T>(this T source) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
}
