namespace Fenvodor.Acme;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The shared document parsing and loose text reading of the ACME client.
/// <para/>
/// Parse returns the document as a JsonObject, or null when it is not valid JSON or not an
/// object. Text returns the named member's string, or null when the node is not an object or
/// the member is missing or not a string.
/// </summary>
internal static class AcmeJson
{
    public static JsonObject? Parse(string text)
    {
        try
        {
            // Empty text or malformed JSON throws JsonException; an array, a scalar or the literal
            // null fails the cast. All of these give null.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string? Text(JsonNode? node, string name) =>
        node is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}
