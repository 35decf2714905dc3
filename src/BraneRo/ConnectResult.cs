/*
 * Outcome of a connection attempt, with optional error, session and TURN credentials.
 */
namespace BraneRo
{
    public record ConnectResult(
        bool Success,
        string? Error,
        string? SessionId,
        TurnCredentials? Turn);
}
