// Stand-in du serveur CymeDor Remote, qui ne peut pas être obtenu ici : hub de signalisation,
// de connexion aux comptes et d'enrôlement, avec son état en mémoire.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BraneRo.Networking;
using Microsoft.AspNetCore.SignalR;

namespace BraneRo.Serveur;

public record Compte(string Email, string Identifiant, string MotDePasse);

public class SignalingHub(IConfiguration configuration) : Hub
{
    private static readonly ConcurrentDictionary<string, (string ConnexionId, string PasswordHash)> Enregistres = new();
    private static readonly ConcurrentDictionary<string, (string Demandeur, string Cible)> Sessions = new();
    private static readonly ConcurrentDictionary<string, string> ComptesConnectes = new();
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> PostesRattaches = new();
    private static readonly ConcurrentDictionary<string, DateTime> Enroles = new();

    public void RegisterClient(RegisterClientRequest requete)
        => Enregistres[requete.PersistentId] = (Context.ConnectionId, requete.PasswordHash);

    public async Task<ConnectResult> Connect(ConnectRequest requete)
    {
        if (!Enregistres.TryGetValue(requete.TargetId, out var cible))
            return new ConnectResult(false, "Poste inconnu ou hors ligne.", null, null);
        if (cible.PasswordHash != requete.PasswordHash)
            return new ConnectResult(false, "Mot de passe incorrect.", null, null);

        string sessionId = Guid.NewGuid().ToString("N");
        Sessions[sessionId] = (Context.ConnectionId, cible.ConnexionId);
        long expiration = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var turn = new TurnCredentials($"{expiration}:{sessionId}", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            configuration.GetSection("Turn:Urls").Get<string[]>() ?? [], expiration);

        await Clients.Client(cible.ConnexionId).SendAsync("SessionRequested", sessionId, turn);
        return new ConnectResult(true, null, sessionId, turn);
    }

    public Task SendSdp(SdpMessage message) => AutreCote(message.SessionId).SendAsync("SdpReceived", message);

    public Task SendIceCandidate(IceCandidateMessage message) => AutreCote(message.SessionId).SendAsync("IceCandidateReceived", message);

    public async Task EndSession(string sessionId)
    {
        await AutreCote(sessionId).SendAsync("SessionEnded", sessionId);
        Sessions.TryRemove(sessionId, out _);
    }

    public ConnexionCompteResponse ConnexionCompte(ConnexionCompteRequest requete)
    {
        var compte = (configuration.GetSection("Comptes").Get<Compte[]>() ?? []).FirstOrDefault(c =>
            (c.Email == requete.Email || c.Identifiant == requete.Identifiant) && c.MotDePasse == requete.MotDePasse);
        if (compte is null) return new ConnexionCompteResponse(false, "Compte ou mot de passe incorrect.");

        ComptesConnectes[Context.ConnectionId] = compte.Email;
        return new ConnexionCompteResponse(true, "");
    }

    public RattacherPosteResponse RattacherPoste(RattacherPosteRequest requete)
    {
        if (!ComptesConnectes.TryGetValue(Context.ConnectionId, out var email))
            return new RattacherPosteResponse(false, "Connexion au compte requise.");

        PostesRattaches.GetOrAdd(email, _ => new())[requete.PersistentId] = requete.Libelle;
        return new RattacherPosteResponse(true, "");
    }

    public EnrollmentResult RegisterUnattendedEnrollment(string persistentId)
    {
        if (string.IsNullOrWhiteSpace(persistentId)) return new EnrollmentResult(false, "ID_VIDE");

        Enroles[persistentId] = DateTime.UtcNow;
        return new EnrollmentResult(true, "");
    }

    private IClientProxy AutreCote(string sessionId)
    {
        var (demandeur, cible) = Sessions[sessionId];
        return Clients.Client(Context.ConnectionId == demandeur ? cible : demandeur);
    }
}
