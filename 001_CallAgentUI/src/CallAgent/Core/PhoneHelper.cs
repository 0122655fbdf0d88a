namespace CallAgent.Core;

/// <summary>
/// Phone number normalization shared by display, deduplication and logging.
/// </summary>
public static class PhoneHelper
{
    private static readonly string[] DigitMappings =
    {
        "0", "1", "2", "3", "4", "5", "6", "7", "8", "9"
    };

    /// <summary>
    /// Keeps only ASCII, Persian and Arabic-Indic digits; every other character, '+' included, is
    /// dropped. Example: "989121234567" (12 digits) becomes "+989121234567", while "09121234567"
    /// stays as it is.
    /// </summary>
    public static string NormalizePhoneNumber(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var digits = input
            .Select(ConvertDigit)
            .Where(character => character is not null)
            .Select(character => character!.Value)
            .ToArray();

        var text = new string(digits);
        return text.Length == 12 && text.StartsWith("989", StringComparison.Ordinal) ? "+98" + text[2..] : text;
    }

    public static bool IsIranian(string? input)
    {
        var normalized = NormalizePhoneNumber(input);
        return IsIranianNormalized(normalized);
    }

    /// <summary>
    /// Example: "+989121234567" becomes "+98912****567". Inputs of 7 characters or fewer are
    /// returned unmasked.
    /// </summary>
    public static string MaskForLog(string? input)
    {
        var normalized = NormalizePhoneNumber(input);
        if (normalized.Length <= 7)
        {
            return normalized;
        }

        return string.Concat(
            normalized.AsSpan(0, 6),
            new string('*', Math.Max(3, normalized.Length - 9)),
            normalized.AsSpan(normalized.Length - 3));
    }

    /// <summary>
    /// Iranian numbers must be exactly 13 characters; any other number must be 8 to 16 characters
    /// long.
    /// </summary>
    public static bool IsDialablePhoneNumber(string? input)
    {
        var normalized = NormalizePhoneNumber(input);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (IsIranianNormalized(normalized))
        {
            return normalized.Length == 13;
        }

        return normalized.Length >= 8
            && normalized.Length <= 16
            && normalized.All(character => char.IsAsciiDigit(character) || character == '+');
    }

    /// <summary>
    /// Maps Persian and Arabic-Indic digits to their ASCII equivalents by offset; returns null for
    /// anything else.
    /// </summary>
    private static char? ConvertDigit(char character)
    {
        if (character is >= '0' and <= '9')
        {
            return character;
        }

        if (character is >= '۰' and <= '۹')
        {
            return DigitMappings[character - '۰'][0];
        }

        if (character is >= '٠' and <= '٩')
        {
            return DigitMappings[character - '٠'][0];
        }

        return null;
    }

    private static bool IsIranianNormalized(string normalized)
    {
        return normalized.Length == 13
            && normalized.StartsWith("+989", StringComparison.Ordinal)
            && normalized.All(character => char.IsAsciiDigit(character) || character == '+');
    }
}
