/*
 * Request to connect to a target id, carrying a password hash.
 */
namespace BraneRo
{
    public record ConnectRequest(string TargetId, string PasswordHash);
}
