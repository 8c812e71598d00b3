using System.Text.Json;

namespace Obsalin.Shared;

/// <summary>
/// Leitura dos campos das mensagens de texto do canal.
/// </summary>
public static class Protocol
{
    public static string? Type(JsonElement msg) => Str(msg, "t");

    public static string? Str(JsonElement msg, string name)
        => msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
