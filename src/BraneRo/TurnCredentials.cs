namespace BraneRo
{
    /// <summary>
    /// TURN login, server URLs and expiry as a Unix timestamp.
    /// </summary>
    public record TurnCredentials(
        string Username,
        string Password,
        string[] Urls,
        long ExpiresAtUnix);
}
