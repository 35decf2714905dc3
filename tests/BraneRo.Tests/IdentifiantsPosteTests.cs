/*
 * Tests the persistent ID generator and the unattended credential store. The store writes to a
 * folder shared by the whole machine, so every test in the second class starts and ends with the
 * stored credentials deleted. Creation, reload, corrupt-file recovery and hashing are all checked
 * against that real folder.
 */
using BraneRo.Data;

namespace BraneRo.Tests;

public class PersistentIdTests
{
    [Fact]
    public void Generer_donne_neuf_chiffres_affiches_par_groupes_de_trois()
    {
        // The generated ID must be exactly nine digits, with nothing before or after them.
        Assert.Matches("^[0-9]{9}$", PersistentIdGenerator.Generer());
        // The display form splits the nine digits into three groups of three, separated by single
        // spaces.
        Assert.Equal("123 456 789", PersistentIdGenerator.FormatAffichage("123456789"));
    }
}

/// <summary>Le magasin écrit sous le dossier commun des applications : tous ses tests restent ici, et n'y laissent rien.</summary>
public class UnattendedCredentialStoreTests : IDisposable
{
    /// <summary>
    /// This is the machine-wide folder the store is expected to write into. The corrupt-file test
    /// places credentials.json here and relies on the store reading that exact path.
    /// </summary>
    private static readonly string Dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CymeDor", "RemoteService");

    /// <summary>
    /// xUnit creates a new instance for each test, so this constructor deletes any stored
    /// credentials before every test.
    /// </summary>
    public UnattendedCredentialStoreTests() => UnattendedCredentialStore.Supprimer();

    public void Dispose()
    {
        UnattendedCredentialStore.Supprimer();
        // Folders are removed only when empty, so anything else placed there survives. The parent
        // folder is checked after the child because it can only be empty once the child is gone.
        if (Directory.Exists(Dossier) && !Directory.EnumerateFileSystemEntries(Dossier).Any()) Directory.Delete(Dossier);
        string parent = Path.GetDirectoryName(Dossier)!;
        if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
    }

    [Fact]
    public void ChargerOuCreer_enregistre_puis_relit_les_identifiants()
    {
        var crees = UnattendedCredentialStore.ChargerOuCreer("123456789");

        Assert.Equal("123456789", crees.PersistentId);
        // The secret is 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", crees.Secret);
        Assert.True(UnattendedCredentialStore.EstDejaEnrole);
        // Once credentials exist, a second call with another ID returns the first ones unchanged.
        // The argument only matters when nothing is stored yet.
        Assert.Equal(crees, UnattendedCredentialStore.ChargerOuCreer("987654321"));

        UnattendedCredentialStore.Supprimer();
        Assert.False(UnattendedCredentialStore.EstDejaEnrole);
    }

    [Fact]
    public void Fichier_illisible_remplace_par_de_nouveaux_identifiants()
    {
        Directory.CreateDirectory(Dossier);
        File.WriteAllText(Path.Combine(Dossier, "credentials.json"), "{illisible");

        var crees = UnattendedCredentialStore.ChargerOuCreer("111222333");

        Assert.Equal("111222333", crees.PersistentId);
        Assert.Equal(crees, UnattendedCredentialStore.ChargerOuCreer("444555666"));
    }

    [Fact]
    public void Hacher_donne_le_sha256_hexadecimal()
    {
        // The expected value is the SHA-256 of "hello", written as uppercase hexadecimal.
        Assert.Equal("2CF3597E2955616F62B15530C043E83B8AD41EB5F5C13F90086408D72BA9A135", UnattendedCredentialStore.Hacher("hello"));
    }
}
