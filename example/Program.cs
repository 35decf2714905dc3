// Exemple : ce que font l'hôte et la visionneuse avec la bibliothèque, étape par étape.
// Usage : CYMEDOR_URL_BASE=http://127.0.0.1:5080 dotnet run --project example -- <dossier> <destination>
using System.Text;
using BraneRo;
using BraneRo.Data;
using BraneRo.Networking;
using Microsoft.AspNetCore.SignalR.Client;

// The viewer later connects with this same id and hash, so both must match what the host
// registers.
string id = PersistentIdGenerator.Generer();
string hash = UnattendedCredentialStore.Hacher("secret-de-l-exemple");
Console.WriteLine($"Identifiant de l'hôte : {PersistentIdGenerator.FormatAffichage(id)}");

// Hôte : s'enregistre, envoie une offre SDP à la demande de session, termine la session à la réponse.
await using var hote = new SignalingClient(ServeurConfig.UrlHubSignalisation, id, () => hash);
hote.SessionDemandee += (sessionId, turn) =>
{
    Console.WriteLine($"Hôte : session {sessionId} demandée (TURN {string.Join(", ", turn.Urls)}), envoi de l'offre");
    // Event handlers are synchronous Actions, so the send task is discarded rather than awaited.
    _ = hote.EnvoyerSdpAsync(new SdpMessage(sessionId, "offer", "v=0"));
};
hote.SdpRecu += sdp =>
{
    Console.WriteLine($"Hôte : {sdp.Type} reçue, fin de la session");
    // Ending the session here is what lets the viewer's wait below complete.
    _ = hote.EnvoyerFinSessionAsync(sdp.SessionId);
};
await hote.DemarrerAsync();
Console.WriteLine($"Hôte enregistré auprès de {ServeurConfig.UrlHubSignalisation}");

// Visionneuse : demande la session et répond à l'offre.
var fin = new TaskCompletionSource();
await using var visionneuse = new HubConnectionBuilder().WithUrl(ServeurConfig.UrlHubSignalisation).Build();
visionneuse.On<SdpMessage>("SdpReceived", sdp =>
{
    Console.WriteLine($"Visionneuse : {sdp.Type} reçue, envoi de la réponse");
    _ = visionneuse.InvokeAsync("SendSdp", new SdpMessage(sdp.SessionId, "answer", "v=0"));
});
// TrySetResult rather than SetResult, so a repeated SessionEnded does not throw.
visionneuse.On<string>("SessionEnded", sessionId => fin.TrySetResult());
await visionneuse.StartAsync();
var resultat = await visionneuse.InvokeAsync<ConnectResult>("Connect", new ConnectRequest(id, hash));
Console.WriteLine($"Visionneuse : connexion {(resultat.Success ? "acceptée" : "refusée : " + resultat.Error)}");
// Only SessionEnded completes this task, so the program waits here until the host ends the
// session.
await fin.Task;
Console.WriteLine("Visionneuse : session terminée");

// Transfert du dossier vers la destination.
var recepteur = new TransfertRecepteur(args[1]);
recepteur.TransfertDemarre += nom => Console.WriteLine($"Réception de {nom}");
recepteur.Progression += (recus, total) => Console.WriteLine($"  {recus} / {total} octets");
recepteur.TransfertTermine += dossier => Console.WriteLine($"Transfert terminé dans {dossier}");
// The arguments are read only after the session ends, so a missing one throws
// IndexOutOfRangeException late in the run.
await new TransfertEmetteur().EnvoyerAsync(new CanalMemoire(recepteur), args[0]);

/// <summary>Canal en mémoire : remet chaque message au récepteur.</summary>
class CanalMemoire(TransfertRecepteur recepteur) : ICanalTransfert
{
    /// <summary>
    /// Messages are handed over synchronously, so nothing ever waits in a buffer.
    /// </summary>
    public ulong BufferedAmount => 0;
    public void EnvoyerTexte(string texte) => recepteur.TraiterMessage(false, Encoding.UTF8.GetBytes(texte));
    /// <summary>
    /// The range makes a copy, so the receiver gets an array of exactly compte bytes, separate from
    /// the sender's buffer.
    /// </summary>
    public void EnvoyerBinaire(byte[] donnees, int decalage, int compte) => recepteur.TraiterMessage(true, donnees[decalage..(decalage + compte)]);
}
