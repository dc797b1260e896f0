/*
 * Masks sensitive values in text intended for logs. IsSensitive normalizes a field name and tests
 * it against exact names and a few suffixes. RedactBody parses the body as JSON and walks it with
 * RedactNode, replacing scalar values under sensitive keys with Mask, then caps the length; text
 * that does not parse is only length-capped. RedactUrl uses a regex to mask the values of selected
 * query-string keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MiriMex.Authenticator.Client.Diagnostics;

public static class SensitiveDataRedactor
{
    public const string Mask = "***";

    /// <summary>
    /// Looked up ordinally with names already lowercased and stripped of '_' and '-', so entries
    /// must be stored in that form to ever match.
    /// </summary>
    public static readonly ISet<string> SensitiveFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "password",
        "pass",
        "pwd",
        "pin",
        "otp",
        "code",
        "token",
        "jwt",
        "secret",
        "apikey",
        "externalkey",
        "authorization",
        "twofactorsecret",
        "recoverycode",
        "cnp",
        "ssn",
        "personalnumericcode",
        "series",
        "number",
        "idnumber",
        "iban",
        "cardnumber"
    };

    /// <summary>
    /// Any normalized name ending in one of these is sensitive, e.g. "refresh_token" becomes
    /// "refreshtoken", which ends with "token".
    /// </summary>
    private static readonly string[] SensitiveSuffixes =
    {
        "password",
        "token",
        "secret"
    };

    /// <summary>
    /// Group 1 keeps the '?' or '&amp;', the key and '='; the value is matched up to the next
    /// '&amp;' or '#'. IgnoreCase means "?Token=abc" also matches.
    /// </summary>
    private static readonly Regex QueryKeyRegex = new(
        "([?&](?:key|token|access_token|code)=)[^&#]*",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsSensitive(string fieldName)
    {
        // Example: "Api-Key" becomes "apikey", an exact entry; "New_Password" becomes
        // "newpassword", caught by the "password" suffix.
        var normalized = fieldName.Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
        return SensitiveFields.Contains(normalized)
            || SensitiveSuffixes.Any(normalized.EndsWith);
    }

    public static string RedactBody(string? body, int maxLength = 1000)
    {
        // Null, empty or whitespace bodies return a placeholder rather than an empty string.
        if (string.IsNullOrWhiteSpace(body))
        {
            return "<empty>";
        }

        string redacted;
        try
        {
            // Parse returns null for the JSON literal null, which the ?? below turns into "null";
            // invalid JSON throws JsonException, which is caught below.
            var node = JsonNode.Parse(body);
            RedactNode(node);
            redacted = node?.ToJsonString(new JsonSerializerOptions { WriteIndented = false }) ?? "null";
        }
        catch (JsonException)
        {
            // Text that is not JSON passes through unchanged apart from the length cap below.
            redacted = body;
        }

        // With maxLength 1000, a 1500-character result keeps its first 1000 characters plus the
        // marker, and a result of exactly 1000 characters is returned whole.
        return redacted.Length <= maxLength
            ? redacted
            : redacted[..maxLength] + " [... truncated ...]";
    }

    public static string RedactUrl(string? url)
    {
        // Example: "/x?id=5&token=abc#f" becomes "/x?id=5&token=***#f"; a null or empty URL gives
        // placeholder text.
        return string.IsNullOrEmpty(url)
            ? "unknown URL"
            : QueryKeyRegex.Replace(url, "$1" + Mask);
    }

    private static void RedactNode(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied into a list first because assigning obj[key] during enumeration
                // of the object would invalidate the enumerator.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    // Only non-null scalar values are masked. A sensitive key holding an object or
                    // array is walked instead, and JSON null stays null.
                    if (IsSensitive(key) && obj[key] is not (null or JsonObject or JsonArray))
                    {
                        // The string converts implicitly to a JsonValue, so numbers and booleans
                        // under sensitive keys also become the "***" string.
                        obj[key] = Mask;
                    }
                    else
                    {
                        RedactNode(obj[key]);
                    }
                }

                break;
            case JsonArray arr:
                // Array elements carry no property names, so only objects nested inside the array
                // can have their values masked.
                foreach (var item in arr)
                {
                    RedactNode(item);
                }

                break;
        }
    }
}
