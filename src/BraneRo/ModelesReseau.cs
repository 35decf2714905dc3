using System.Text.Json;

namespace BraneRo;
#pragma warning disable CS8601 
#pragma warning disable CS8618

public static class ServeurConfig
{
    public const string UrlBase = "https://remote.example";
    public const string UrlHubSignalisation = "https://remote.example/hub/signaling";
}

public enum TypeCompte
{
    Compte,
    Identifiant,
}
