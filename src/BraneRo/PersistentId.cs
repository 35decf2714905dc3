using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRo.Data;

/// <summary>
/// Identifiant persistant à 9 chiffres, tiré aléatoirement.
/// </summary>
public static class PersistentIdGenerator
{
    public static string Generer()
    {
        Span<byte> buffer = stackalloc byte[4];
        RandomNumberGenerator.Fill(buffer);
        // Four random bytes modulo 10^9 give a value from 0 to 999 999 999. D9 pads it with zeros,
        // so 42 becomes "000000042".
        uint valeur = BitConverter.ToUInt32(buffer) % 1_000_000_000;
        return valeur.ToString("D9");
    }

    /// <summary>Affiche "123 456 789" au lieu de "123456789" pour la lisibilité.</summary>
    public static string FormatAffichage(string id) => $"{id[..3]} {id[3..6]} {id[6..9]}";
}

/// <summary>
/// Greffon d'enrôlement sans surveillance : persiste l'identifiant du poste et un
/// secret dans ProgramData (dossier CommonApplicationData) pour que les applications CymeDorRemote
/// les retrouvent au démarrage.
/// </summary>
public static class UnattendedCredentialStore
{
    private static readonly string Dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CymeDor", "RemoteService");

    private static readonly string CheminFichier = Path.Combine(Dossier, "credentials.json");

    public record Identifiants(string PersistentId, string Secret);

    /// <summary>
    /// Renvoie les identifiants existants du poste, ou en crée de nouveaux à partir de
    /// l'identifiant fourni et d'un secret aléatoire, puis les enregistre.
    /// </summary>
    public static Identifiants ChargerOuCreer(string idPersistantExistant)
    {
        // When a usable file exists, the id passed in is ignored.
        if (File.Exists(CheminFichier))
        {
            try
            {
                Identifiants? existants = JsonSerializer.Deserialize<Identifiants>(File.ReadAllText(CheminFichier));
                if (existants is not null
                    && !string.IsNullOrWhiteSpace(existants.PersistentId)
                    && !string.IsNullOrWhiteSpace(existants.Secret))
                {
                    return existants;
                }
            }
            catch { }
        }

        // An unreadable or incomplete file is replaced, and the previous secret is lost.
        var nouveaux = new Identifiants(idPersistantExistant, GenererSecret());
        Directory.CreateDirectory(Dossier);
        File.WriteAllText(CheminFichier, JsonSerializer.Serialize(nouveaux));
        return nouveaux;
    }

    /// <summary>
    /// This checks only that the file exists, not that its contents are readable.
    /// </summary>
    public static bool EstDejaEnrole => File.Exists(CheminFichier);

    /// <summary>Supprime les identifiants enregistrés du poste.</summary>
    public static void Supprimer()
    {
        if (File.Exists(CheminFichier))
        {
            File.Delete(CheminFichier);
        }
    }

    private static string GenererSecret()
    {
        Span<byte> octets = stackalloc byte[32];
        RandomNumberGenerator.Fill(octets);
        // 32 bytes give 64 uppercase hexadecimal characters.
        return Convert.ToHexString(octets);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, returned as 64 uppercase hexadecimal characters.
    /// </summary>
    public static string Hacher(string secret) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)));
}
