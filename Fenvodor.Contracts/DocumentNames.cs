namespace Fenvodor.Contracts;

/// <summary>
/// The platform's rule for the names it gives its documents, such as an entrance's name:
/// a lowercase letter, then up to 62 lowercase letters, digits or hyphens, not ending in a hyphen.
/// </summary>
public static class DocumentNames
{
    /// <summary>Whether <paramref name="name"/> follows the rule; null and empty don't.</summary>
    public static bool IsValid(string? name) =>
        name is { Length: > 0 and <= 63 }
        && char.IsAsciiLetterLower(name[0])
        && name[^1] != '-'
        && name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
}
