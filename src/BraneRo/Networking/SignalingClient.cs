/*
 * Wraps one SignalR hub connection that reconnects on its own, turning the hub's incoming calls
 * (session request, SDP, ICE candidate, session end) into C# events and exposing the outgoing
 * calls as tasks. DemarrerAsync must be called before any send: it starts the connection and then
 * registers this post with its persistent id and password hash, and each automatic reconnect
 * repeats that registration.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace BraneRo.Networking;

/// <summary>
/// Client SignalR commun aux deux applications (hôte et client) : les deux se
/// connectent au même serveur de signalisation et échangent le même vocabulaire
/// (enregistrement, offre/réponse SDP, candidats ICE, fin de session).
/// </summary>
public class SignalingClient : IAsyncDisposable
{
    private readonly HubConnection _connexion;
    private readonly string _persistentId;
    /// <summary>
    /// The hash is read through a delegate at each registration, so a reconnect sends the current
    /// value rather than the one known at construction.
    /// </summary>
    private readonly Func<string> _obtenirMotDePasseHash;

    public event Action<string, TurnCredentials>? SessionDemandee;
    public event Action<SdpMessage>? SdpRecu;
    public event Action<IceCandidateMessage>? CandidatIceRecu;
    public event Action<string>? SessionTerminee;

    public SignalingClient(string urlServeur, string persistentId, Func<string> obtenirMotDePasseHash)
    {
        _persistentId = persistentId;
        _obtenirMotDePasseHash = obtenirMotDePasseHash;

        _connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .WithAutomaticReconnect()
            .Build();

        // Sends the registration again once an automatic reconnect succeeds, so the post is
        // registered on the new connection.
        _connexion.Reconnected += async _ => await Enregistrer();

        // Handlers are attached before StartAsync, so messages that arrive right after connecting
        // already reach them; a message with no event subscriber is simply dropped.
        _connexion.On<string, TurnCredentials>("SessionRequested", (sessionId, turn) => SessionDemandee?.Invoke(sessionId, turn));
        _connexion.On<SdpMessage>("SdpReceived", msg => SdpRecu?.Invoke(msg));
        _connexion.On<IceCandidateMessage>("IceCandidateReceived", msg => CandidatIceRecu?.Invoke(msg));
        _connexion.On<string>("SessionEnded", sessionId => SessionTerminee?.Invoke(sessionId));
    }

    public async Task DemarrerAsync()
    {
        await _connexion.StartAsync();
        // Registration comes after StartAsync because InvokeAsync needs a started connection.
        await Enregistrer();
    }

    private Task Enregistrer() => _connexion.InvokeAsync("RegisterClient", new RegisterClientRequest(_persistentId, _obtenirMotDePasseHash()));

    public Task EnvoyerSdpAsync(SdpMessage message) => _connexion.InvokeAsync("SendSdp", message);

    public Task EnvoyerCandidatIceAsync(IceCandidateMessage message) => _connexion.InvokeAsync("SendIceCandidate", message);

    public Task<ConnexionCompteResponse> ConnexionCompteAsync(string email, string identifiant, string motDePasse)
        => _connexion.InvokeAsync<ConnexionCompteResponse>("ConnexionCompte",
            new ConnexionCompteRequest(email, identifiant, motDePasse));

    public Task<RattacherPosteResponse> RattacherPosteAsync(string persistentId, string motDePasseHash, string libelle)
        => _connexion.InvokeAsync<RattacherPosteResponse>("RattacherPoste",
            new RattacherPosteRequest(persistentId, motDePasseHash, libelle));

    public Task EnvoyerFinSessionAsync(string sessionId) => _connexion.InvokeAsync("EndSession", sessionId);

    public async ValueTask DisposeAsync() => await _connexion.DisposeAsync();
}
