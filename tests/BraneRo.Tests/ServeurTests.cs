using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BraneRo.Data;
using BraneRo.Networking;
using Microsoft.AspNetCore.SignalR.Client;

namespace BraneRo.Tests;

/// <summary>Démarre le stand-in du serveur (stubs/RemoteServer) sur un port libre de 127.0.0.1 et y pointe CYMEDOR_URL_BASE.</summary>
public sealed class ServeurFixture : IAsyncLifetime
{
    private Process? _serveur;

    public static string UrlLibre()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped right away so the server
        // can bind that port.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public async Task InitializeAsync()
    {
        string url = UrlLibre();
        // RemoteServer.dll must sit beside the test assembly. The chosen URL is passed to it
        // through --urls.
        _serveur = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "RemoteServer.dll"), "--urls", url]);
        Environment.SetEnvironmentVariable("CYMEDOR_URL_BASE", url);
        using var client = new HttpClient();
        for (int essai = 0; ; essai++)
        {
            // A non-success status also throws HttpRequestException through
            // EnsureSuccessStatusCode, so it is retried like a refused connection. Attempts 0 to
            // 149 each wait 200 ms, about 30 s in all. At attempt 150 the filter is false, the
            // exception escapes and the fixture fails.
            try { (await client.GetAsync(url + "/version.json")).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) when (essai < 150) { await Task.Delay(200); }
        }
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree started by dotnet, not just the top process.
        _serveur?.Kill(true);
        _serveur?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// ICollectionFixture gives one ServeurFixture to every test class in the "Serveur" collection.
/// xUnit does not run tests of the same collection in parallel.
/// </summary>
[CollectionDefinition("Serveur")]
public class ServeurCollection : ICollectionFixture<ServeurFixture>;

[Collection("Serveur")]
public class ServeurTests
{
    /// <summary>
    /// The 10-second limit turns a missing hub event into a TimeoutException instead of a hanging
    /// test.
    /// </summary>
    private static Task<T> Attendre<T>(TaskCompletionSource<T> recu) => recu.Task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Session_signalee_entre_hote_et_visionneuse()
    {
        string id = PersistentIdGenerator.Generer();
        // The host registers with "hash-hote". A viewer must send exactly this value to connect.
        await using var hote = new SignalingClient(ServeurConfig.UrlHubSignalisation, id, () => "hash-hote");
        var demandee = new TaskCompletionSource<(string, TurnCredentials)>();
        var sdpHote = new TaskCompletionSource<SdpMessage>();
        var iceHote = new TaskCompletionSource<IceCandidateMessage>();
        hote.SessionDemandee += (sessionId, turn) => demandee.TrySetResult((sessionId, turn));
        hote.SdpRecu += message => sdpHote.TrySetResult(message);
        hote.CandidatIceRecu += message => iceHote.TrySetResult(message);
        await hote.DemarrerAsync();

        await using var visionneuse = new HubConnectionBuilder().WithUrl(ServeurConfig.UrlHubSignalisation).Build();
        var sdpVisionneuse = new TaskCompletionSource<SdpMessage>();
        var iceVisionneuse = new TaskCompletionSource<IceCandidateMessage>();
        var terminee = new TaskCompletionSource<string>();
        visionneuse.On<SdpMessage>("SdpReceived", message => sdpVisionneuse.TrySetResult(message));
        visionneuse.On<IceCandidateMessage>("IceCandidateReceived", message => iceVisionneuse.TrySetResult(message));
        visionneuse.On<string>("SessionEnded", sessionId => terminee.TrySetResult(sessionId));
        await visionneuse.StartAsync();

        // A wrong hash is refused first. Only the second attempt, with the right hash, creates a
        // session.
        Assert.False((await visionneuse.InvokeAsync<ConnectResult>("Connect", new ConnectRequest(id, "mauvais-hash"))).Success);
        var resultat = await visionneuse.InvokeAsync<ConnectResult>("Connect", new ConnectRequest(id, "hash-hote"));
        Assert.True(resultat.Success);
        // The host's SessionDemandee event must carry the same session ID and TURN credentials
        // that the viewer got back from Connect.
        var (sessionId, turn) = await Attendre(demandee);
        Assert.Equal(resultat.SessionId, sessionId);
        Assert.Equal(JsonSerializer.Serialize(resultat.Turn), JsonSerializer.Serialize(turn));

        var offre = new SdpMessage(sessionId, "offer", "v=0 offre");
        await hote.EnvoyerSdpAsync(offre);
        Assert.Equal(offre, await Attendre(sdpVisionneuse));
        var reponse = new SdpMessage(sessionId, "answer", "v=0 reponse");
        await visionneuse.InvokeAsync("SendSdp", reponse);
        Assert.Equal(reponse, await Attendre(sdpHote));
        var candidatHote = new IceCandidateMessage(sessionId, "candidate:hote", "0", 0);
        await hote.EnvoyerCandidatIceAsync(candidatHote);
        Assert.Equal(candidatHote, await Attendre(iceVisionneuse));
        // A candidate with null mid and index must also pass through to the host unchanged.
        var candidatVisionneuse = new IceCandidateMessage(sessionId, "candidate:visionneuse", null, null);
        await visionneuse.InvokeAsync("SendIceCandidate", candidatVisionneuse);
        Assert.Equal(candidatVisionneuse, await Attendre(iceHote));

        // The host ends the session, and only the other side, the viewer, receives SessionEnded.
        await hote.EnvoyerFinSessionAsync(sessionId);
        Assert.Equal(sessionId, await Attendre(terminee));
    }

    [Fact]
    public async Task Poste_rattache_seulement_apres_connexion_au_compte()
    {
        string id = PersistentIdGenerator.Generer();
        await using var client = new SignalingClient(ServeurConfig.UrlHubSignalisation, id, () => "hash");
        await client.DemarrerAsync();

        // A wrong password fails. Attaching a station is then refused because no account login has
        // succeeded on this connection yet.
        Assert.False((await client.ConnexionCompteAsync("demo@cymedor.test", "", "faux")).Succes);
        Assert.False((await client.RattacherPosteAsync(id, "hash", "Poste de test")).Succes);
        Assert.True((await client.ConnexionCompteAsync("", "demo", "demo-mot-de-passe")).Succes);
        Assert.True((await client.RattacherPosteAsync(id, "hash", "Poste de test")).Succes);
    }

    [Fact]
    public async Task Enrolement_signale_au_serveur()
    {
        Assert.True((await EnrollmentReporter.SignalerRegisterAsync(ServeurConfig.UrlHubSignalisation, "123456789")).Succes);
        // An empty persistent ID is refused with a non-empty error code.
        var refuse = await EnrollmentReporter.SignalerRegisterAsync(ServeurConfig.UrlHubSignalisation, "");
        Assert.False(refuse.Succes);
        Assert.NotEmpty(refuse.CodeErreur);
        // Only checks that the generic call with an explicit hub method name completes without
        // throwing.
        await EnrollmentReporter.SignalerAsync(ServeurConfig.UrlHubSignalisation, "RegisterUnattendedEnrollment", "123456789");
    }

    [Fact]
    public async Task Mise_a_jour_trouvee_puis_telechargee()
    {
        var resultat = await MiseAJourVerificateur.VerifierAsync("CymeDorRemote", new Version(1, 0, 0));
        Assert.True(resultat.DisponibleNouvelleVersion);
        Assert.Equal("2.0.0", resultat.VersionServeur);

        // L'URL publiée vise le port par défaut du stand-in : le test télécharge le même fichier sur son port.
        string fichier = Path.GetFileName(new Uri(resultat.UrlTelechargement!).AbsolutePath);
        // The download must match byte for byte the file that UseStaticFiles serves from the
        // server's wwwroot.
        string chemin = (await MiseAJourVerificateur.TelechargerAsync($"{ServeurConfig.UrlBase}/{fichier}", fichier))!;
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "wwwroot", fichier)), File.ReadAllBytes(chemin));
        File.Delete(chemin);
    }

    [Fact]
    public async Task Pas_de_mise_a_jour_sans_version_plus_recente_ni_cle_connue()
    {
        // An equal version is not newer. An unknown key gives no update and no error.
        Assert.False((await MiseAJourVerificateur.VerifierAsync("CymeDorRemote", new Version(2, 0, 0))).DisponibleNouvelleVersion);
        var inconnue = await MiseAJourVerificateur.VerifierAsync("Inconnue", new Version(1, 0, 0));
        Assert.False(inconnue.DisponibleNouvelleVersion);
        Assert.Null(inconnue.Erreur);
    }

    [Fact]
    public async Task Serveur_injoignable_donne_une_erreur()
    {
        string url = ServeurConfig.UrlBase;
        // A port just freed with nothing listening on it makes the check fail with an error. The
        // finally block restores the variable so later tests in the collection still reach the
        // real server.
        Environment.SetEnvironmentVariable("CYMEDOR_URL_BASE", ServeurFixture.UrlLibre());
        try
        {
            Assert.NotNull((await MiseAJourVerificateur.VerifierAsync("CymeDorRemote", new Version(1, 0, 0))).Erreur);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYMEDOR_URL_BASE", url);
        }
    }
}
