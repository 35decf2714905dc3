using System.Text.Json;

namespace BraneRo;
#pragma warning disable CS8601 
#pragma warning disable CS8618

public static class ServeurConfig
{
    public static string UrlBase => Environment.GetEnvironmentVariable("CYMEDOR_URL_BASE") ?? "https://remote.example";
    public static string UrlHubSignalisation => UrlBase + "/hub/signaling";
}

public enum TypeCompte
{
    Compte,
    Identifiant,
}
