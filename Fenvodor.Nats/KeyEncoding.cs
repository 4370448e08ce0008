using System.Diagnostics.CodeAnalysis;

namespace Fenvodor.Nats;

/// <summary>
/// A hostname as one key token and file name: letters, digits and hyphens stay, <c>.</c> becomes <c>_</c> and
/// the wildcard <c>*</c> becomes <c>=</c>, so <c>*.shop.test</c> is <c>=_shop_test</c>. The mapping is one to one;
/// names holding anything else, upper case included, have no token.
/// </summary>
public static class KeyEncoding
{
    /// <summary>Encodes a lower-case hostname; false when it is empty or holds a character outside the mapping.</summary>
    public static bool TryEncode(string name, [NotNullWhen(true)] out string? encoded)
    {
        encoded = null;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        var token = new char[name.Length];
        for (var i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '.')
            {
                token[i] = '_';
            }
            else if (c == '*')
            {
                token[i] = '=';
            }
            else if (IsKept(c))
            {
                token[i] = c;
            }
            else
            {
                return false;
            }
        }

        encoded = new string(token);
        return true;
    }

    /// <summary>The hostname a token encodes.</summary>
    /// <exception cref="FormatException">The token holds a character no hostname encodes to.</exception>
    public static string Decode(string encoded)
    {
        var name = new char[encoded.Length];
        for (var i = 0; i < encoded.Length; i++)
        {
            char c = encoded[i];
            name[i] = c switch
            {
                '_' => '.',
                '=' => '*',
                _ when IsKept(c) => c,
                _ => throw new FormatException($"The key '{encoded}' holds '{c}', which no hostname encodes to."),
            };
        }

        return new string(name);
    }

    private static bool IsKept(char c) => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-';
}
