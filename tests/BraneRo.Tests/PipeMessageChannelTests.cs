/*
 * Writes a message with every nested part filled in to one end of a named pipe and reads it from
 * the other end. It then checks that the read gives back an equal message, and gives null once the
 * writer has closed.
 */
using System.IO.Pipes;
using System.Text.Json;
using BraneRo.Networking;

namespace BraneRo.Tests;

public class PipeMessageChannelTests
{
    [Fact]
    public async Task Message_lu_entier_a_l_autre_bout_du_pipe_puis_null_a_la_fermeture()
    {
        // The GUID makes the pipe name unique, so concurrent test runs cannot collide.
        string nom = "braneRo-" + Guid.NewGuid().ToString("N");
        using var serveur = new NamedPipeServerStream(nom, PipeDirection.In);
        var client = new NamedPipeClientStream(".", nom, PipeDirection.Out);
        await Task.WhenAll(serveur.WaitForConnectionAsync(), client.ConnectAsync());
        var message = new PipeMessage(PipeMessageType.DemarrerSession, "s1",
            new TurnCredentials("u", "p", ["turn:127.0.0.1:3478"], 42),
            new SdpMessage("s1", "offer", "v=0"),
            new IceCandidateMessage("s1", "candidate:1", "0", 0));

        await PipeMessageChannel.EcrireAsync(client, message);
        // The writer is closed before reading, so after the one message the reader reaches end of
        // stream.
        client.Dispose();

        using var lecteur = new StreamReader(serveur);
        var recu = await PipeMessageChannel.LireAsync(lecteur);
        // Comparing the serialized JSON checks every nested field by value, including the list of
        // TURN URLs.
        Assert.Equal(JsonSerializer.Serialize(message), JsonSerializer.Serialize(recu));
        Assert.Null(await PipeMessageChannel.LireAsync(lecteur));
    }
}
