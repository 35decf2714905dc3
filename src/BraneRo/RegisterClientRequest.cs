/*
 * Registers a client under a persistent id with a password hash.
 */
namespace BraneRo
{
    public record RegisterClientRequest(string PersistentId, string PasswordHash);
}
