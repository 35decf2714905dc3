using System.Text;
using System.Text.Json;

namespace BraneRo.Networking;

public record PipeMessage(
    string Type,
    string? SessionId = null,
    TurnCredentials? Turn = null,
    SdpMessage? Sdp = null,
    IceCandidateMessage? Ice = null);

/// <summary>
/// Chaque message est envoyé comme une ligne JSON sur le flux du pipe nommé
/// (un par ligne, délimité par '\n') pour qu'un simple ReadLineAsync côté réception
/// suffise à découper les messages sans logique de trame complexe.
/// </summary>
public static class PipeMessageChannel
{
    public static async Task EcrireAsync(Stream flux, PipeMessage message, CancellationToken ct = default)
    {
        // The serializer escapes newlines inside strings, so the trailing '\n' is the only one on
        // the line.
        string ligne = JsonSerializer.Serialize(message) + "\n";
        byte[] octets = Encoding.UTF8.GetBytes(ligne);
        await flux.WriteAsync(octets, ct);
        // Flushed so the reader gets the line without waiting for a later write.
        await flux.FlushAsync(ct);
    }

    public static async Task<PipeMessage?> LireAsync(StreamReader lecteur)
    {
        string? ligne = await lecteur.ReadLineAsync();
        // Null means the writing side closed the pipe.
        if (ligne is null) return null;
        return JsonSerializer.Deserialize<PipeMessage>(ligne);
    }
}
