using System.Text.Json;

namespace Protocol1401.Combat;

/// <summary>
/// The authoring contract shared by effect, behavior and progress programs: syntax, grammar,
/// contexts, program_symbols and progress_modules, read once from the embedded resource
/// Protocol1401.authoring-contract.json.
/// </summary>
internal static class AuthoringContract
{
    internal static readonly JsonElement Data = Resource("authoring-contract");

    static JsonElement Resource(string name)
    {
        using var stream = typeof(AuthoringContract).Assembly.GetManifestResourceStream("Protocol1401." + name + ".json");
        using var document = JsonDocument.Parse(stream!);
        return document.RootElement.Clone();
    }
}
