/*
 * Reads the server base URL from an environment variable with a fallback, and derives the
 * signaling hub URL.
 */
namespace BraneRo;

public static class ServeurConfig
{
    public static string UrlBase => Environment.GetEnvironmentVariable("CYMEDOR_URL_BASE") ?? "https://remote.example";
    /// <summary>
    /// Recomputed on every read, so environment changes take effect.
    /// </summary>
    public static string UrlHubSignalisation => UrlBase + "/hub/signaling";
}

public enum TypeCompte
{
    Compte,
    Identifiant,
}
