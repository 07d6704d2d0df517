/*
 * Loads the embedded error-feedback JSON once and turns error codes into text for the player, as
 * well as draft-field text with a slot name filled in. Messages keeps each composed message, so
 * IsMessage can tell whether a text came from here.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;
using System.Reflection;

public static class ErrorFeedback
{
    static readonly JsonObject Entries=Read();
    /// <summary>
    /// Comes after Entries because static initializers run in textual order.
    /// </summary>
    static readonly HashSet<string> Messages=Entries.Select(pair=>Message(pair.Key)).ToHashSet(StringComparer.Ordinal);
    public static string DraftField(string field,string slot="")=>JsonData.S(JsonData.O(JsonData.O(Entries,"draft"),"fields"),field)
        .Replace("{slot}",JsonData.S(JsonData.O(JsonData.O(Entries,"draft"),"slots"),slot));
    public static bool IsMessage(string value)=>Messages.Contains(value);
    static JsonObject Read()
    {
        using var stream=typeof(ErrorFeedback).Assembly.GetManifestResourceStream("Protocol1401.error-feedback.json")!;
        return JsonNode.Parse(stream)!.AsObject();
    }
    public static string Message(string code)
    {
        var entry=Entries[code] as JsonObject;
        return entry==null?"요청 결과를 확인하지 못했습니다. 다시 시도해 주세요.":JsonData.S(entry,"reason")+" "+JsonData.S(entry,"next");
    }
}
