/*
 * Sends a folder through TransfertEmetteur into TransfertRecepteur over an in-memory channel that
 * calls the receiver directly. The tests check the rebuilt tree, progress and events, a missing
 * source, a path escaping the destination, and cancellation. Each test gets its own temporary
 * folder, deleted with everything in it on Dispose.
 */
using System.Text;
using BraneRo;

namespace BraneRo.Tests;

public class TransfertTests : IDisposable
{
    /// <summary>
    /// A new instance per test means a fresh temporary folder per test.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("braneRo-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>Canal de test : remet chaque texte (UTF-8) et chaque bloc binaire au récepteur.</summary>
    private sealed class CanalMemoire(TransfertRecepteur recepteur) : ICanalTransfert
    {
        /// <summary>
        /// The channel always reports zero bytes buffered.
        /// </summary>
        public ulong BufferedAmount => 0;
        public void EnvoyerTexte(string texte) => recepteur.TraiterMessage(false, Encoding.UTF8.GetBytes(texte));
        /// <summary>
        /// The range makes a new array holding just the sent bytes, independent of the sender's
        /// buffer.
        /// </summary>
        public void EnvoyerBinaire(byte[] donnees, int decalage, int compte) => recepteur.TraiterMessage(true, donnees[decalage..(decalage + compte)]);
    }

    private string Creer(string cheminRelatif, int taille)
    {
        string chemin = Path.Combine(_temp, "source", cheminRelatif);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // Byte i is i*7 truncated to a byte. The content therefore varies, so a block written at
        // the wrong offset shows up in the comparison.
        File.WriteAllBytes(chemin, Enumerable.Range(0, taille).Select(i => (byte)(i * 7)).ToArray());
        return chemin;
    }

    [Fact]
    public async Task Dossier_reconstruit_sous_la_destination()
    {
        // The total is 40,000 + 0 + 10 = 40,010 bytes. The empty file and the subfolder are both
        // checked.
        Creer("racine/grand.bin", 40_000);
        Creer("racine/vide.txt", 0);
        Creer("racine/sous/petit.txt", 10);
        string destination = Path.Combine(_temp, "dest");
        var recepteur = new TransfertRecepteur(destination);
        string? demarre = null, termine = null;
        (long recus, long total) derniere = default;
        recepteur.TransfertDemarre += nom => demarre = nom;
        recepteur.Progression += (recus, total) => derniere = (recus, total);
        recepteur.TransfertTermine += dossier => termine = dossier;

        await new TransfertEmetteur().EnvoyerAsync(new CanalMemoire(recepteur), Path.Combine(_temp, "source", "racine"));

        foreach (var fichier in new[] { "grand.bin", "vide.txt", Path.Combine("sous", "petit.txt") })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(_temp, "source", "racine", fichier)), File.ReadAllBytes(Path.Combine(destination, "racine", fichier)));
        }
        Assert.Equal("racine", demarre);
        // The last progress event must report all 40,010 of 40,010 bytes.
        Assert.Equal((40_010L, 40_010L), derniere);
        Assert.Equal(Path.Combine(destination, "racine"), termine);
    }

    [Fact]
    public async Task Chemin_inexistant_refuse()
    {
        var canal = new CanalMemoire(new TransfertRecepteur(_temp));
        await Assert.ThrowsAsync<FileNotFoundException>(() => new TransfertEmetteur().EnvoyerAsync(canal, Path.Combine(_temp, "absent")));
    }

    [Fact]
    public void Chemin_sortant_de_la_destination_refuse()
    {
        string destination = Path.Combine(_temp, "dest");
        var recepteur = new TransfertRecepteur(destination);
        string? erreur = null;
        recepteur.Erreur += message => erreur = message;

        // A hand-built file header whose relative path climbs out of the destination. The receiver
        // must raise Erreur and write nothing outside.
        recepteur.TraiterMessage(false, Encoding.UTF8.GetBytes("FICHIER:{\"TransfertId\":\"t\",\"CheminRelatif\":\"../dehors.txt\",\"Taille\":0}"));

        Assert.False(File.Exists(Path.Combine(_temp, "dehors.txt")));
        Assert.NotNull(erreur);
    }

    [Fact]
    public async Task Annulation_garde_les_fichiers_recus_et_supprime_le_fichier_partiel()
    {
        byte[] contenu = File.ReadAllBytes(Creer("racine/a.bin", 40_000));
        Creer("racine/b.bin", 40_000);
        string destination = Path.Combine(_temp, "dest");
        var recepteur = new TransfertRecepteur(destination);
        string? erreur = null;
        recepteur.Erreur += message => erreur = message;
        using var cts = new CancellationTokenSource();

        // Annule après le premier bloc du second fichier, quel que soit l'ordre des fichiers.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new TransfertEmetteur().EnvoyerAsync(
            new CanalMemoire(recepteur), Path.Combine(_temp, "source", "racine"),
            (envoyes, _) => { if (envoyes > 40_000) cts.Cancel(); }, cts.Token));

        // Exactly one file remains. The partly received second file has been removed, and the
        // complete one matches the source bytes.
        Assert.Equal(contenu, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(destination, "racine")))));
        // Cancellation must also be reported through the receiver's Erreur event.
        Assert.NotNull(erreur);
    }
}
