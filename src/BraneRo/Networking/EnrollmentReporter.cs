using Microsoft.AspNetCore.SignalR.Client;

namespace BraneRo.Networking;

public record EnrollmentResult(bool Succes, string CodeErreur);

/// <summary>
/// Signale au serveur un événement d'enrôlement d'un poste "sans surveillance", puis
/// ferme la connexion. Contrairement au SignalingClient, cette connexion
/// n'a pas vocation à rester ouverte.
/// </summary>
public static class EnrollmentReporter
{
    /// <summary>
    /// Each call opens its own connection. methode names the hub method, which gets persistentId as
    /// its only argument.
    /// </summary>
    public static async Task SignalerAsync(string urlServeur, string methode, string persistentId)
    {
        var connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .Build();

        try
        {
            await connexion.StartAsync();
            await connexion.InvokeAsync(methode, persistentId);
        }
        finally
        {
            // Disposed in finally, so the connection closes even when start or the call throws;
            // the exception still reaches the caller.
            await connexion.DisposeAsync();
        }
    }

    public static async Task<EnrollmentResult> SignalerRegisterAsync(string urlServeur, string persistentId)
    {
        var connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .Build();

        try
        {
            await connexion.StartAsync();
            return await connexion.InvokeAsync<EnrollmentResult>("RegisterUnattendedEnrollment", persistentId);
        }
        finally
        {
            await connexion.DisposeAsync();
        }
    }
}
