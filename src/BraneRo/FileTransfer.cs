using System.Text;
using System.Text.Json;

namespace BraneRo;

/// <summary>Message de fin (ou d'annulation) d'un transfert.</summary>
public record FinTransfert(string TransfertId);

/// <summary>
/// Transfert de fichiers/dossier entre l'hôte et le client via un canal de transfert.
/// Chaque texte commence par un préfixe de type (TRANSFERT:, FICHIER:, FIN:, ANNULE:) suivi
/// de JSON ; lorsque c'est un bloc binaire de contenu, les données brutes suivent directement
/// sans préfixe. L'expéditeur attend que le tampon du canal se vide avant d'envoyer, pour ne pas
/// remplir la mémoire même sur des fichiers très volumineux.
/// </summary>
public class TransfertEmetteur
{
    private const int TailleBloc = 16384; // 16 Ko par message, taille standard prudente pour SCTP
    private const ulong SeuilBufferMax = 1_000_000; // reprend l'envoi quand le tampon est repassé sous 1 Mo

    /// <summary>
    /// Envoie un fichier ou l'intégralité d'un dossier. La progression est rapportée via le
    /// rappel fourni, avec le nombre d'octets transférés et le total attendu.
    /// </summary>
    public async Task EnvoyerAsync(ICanalTransfert canal, string cheminRacine, Action<long, long>? progression = null, CancellationToken ct = default)
    {
        bool estDossier = Directory.Exists(cheminRacine);
        if (!estDossier && !File.Exists(cheminRacine))
        {
            throw new FileNotFoundException("Fichier ou dossier introuvable.", cheminRacine);
        }

        // Trailing separators are removed so that GetFileName returns the folder's own name; with
        // "C:\Docs\" it would otherwise return an empty string.
        string racineNettoyee = cheminRacine.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string nomRacine = Path.GetFileName(racineNettoyee);

        // A folder contributes every file of every subfolder, while a single file is a list of
        // itself. An empty folder gives zero files, so the header is followed directly by FIN:.
        List<string> fichiers = estDossier
            ? Directory.GetFiles(racineNettoyee, "*", SearchOption.AllDirectories).ToList()
            : [racineNettoyee];

        // The announced total is measured once, before anything is sent. Each file's own size is
        // measured again just before its header.
        long tailleTotale = fichiers.Sum(f => new FileInfo(f).Length);
        string transfertId = Guid.NewGuid().ToString("N");

        canal.EnvoyerTexte("TRANSFERT:" + JsonSerializer.Serialize(new EnTeteTransfert(transfertId, nomRacine, fichiers.Count, tailleTotale)));

        try
        {
            long octetsEnvoyes = 0;
            foreach (var chemin in fichiers)
            {
                ct.ThrowIfCancellationRequested();
                // The relative path always begins with the root name, and the receiver uses that
                // first segment as the folder it reports at the end.
                string cheminRelatif = estDossier
                    ? Path.Combine(nomRacine, Path.GetRelativePath(racineNettoyee, chemin))
                    : nomRacine;

                long taille = new FileInfo(chemin).Length;
                canal.EnvoyerTexte("FICHIER:" + JsonSerializer.Serialize(new EnTeteFichier(transfertId, cheminRelatif, taille)));

                using var flux = File.OpenRead(chemin);
                while (true)
                {
                    var tampon = new byte[TailleBloc];
                    // A read may return fewer than TailleBloc bytes, so only the lus bytes
                    // actually read are sent.
                    int lus = await flux.ReadAsync(tampon, 0, tampon.Length, ct);
                    if (lus == 0) break;

                    // The buffer is checked before every block, so the channel holds at most about
                    // 1 000 000 + 16 384 pending bytes.
                    await AttendreBufferDisponibleAsync(canal, ct);
                    canal.EnvoyerBinaire(tampon, 0, lus);

                    octetsEnvoyes += lus;
                    progression?.Invoke(octetsEnvoyes, tailleTotale);
                }
            }

            canal.EnvoyerTexte("FIN:" + JsonSerializer.Serialize(new FinTransfert(transfertId)));
        }
        catch (OperationCanceledException)
        {
            // Only a cancellation sends ANNULE:. Any other exception propagates with no closing
            // message.
            canal.EnvoyerTexte("ANNULE:" + JsonSerializer.Serialize(new FinTransfert(transfertId)));
            throw;
        }
    }

    private static async Task AttendreBufferDisponibleAsync(ICanalTransfert canal, CancellationToken ct)
    {
        // The buffer is polled every 15 ms. A cancellation during the delay throws
        // OperationCanceledException, which leads to ANNULE:.
        while (canal.BufferedAmount > SeuilBufferMax)
        {
            await Task.Delay(15, ct);
        }
    }
}

/// <summary>
/// Réception d'un transfert : réécrit l'arborescence transférée sous un dossier de destination.
/// Les étapes (démarrage, progression, fin, erreur) sont signalées par des événements,
/// ce qui permet d'afficher un indicateur au niveau de la fenêtre sans
/// que le récepteur ne connaisse l'interface graphique.
/// </summary>
public class TransfertRecepteur
{
    private readonly string _dossierDestination;
    private FileStream? _fluxCourant;
    private string? _cheminFichierCourant;
    private long _octetsRestantsFichierCourant;
    private long _octetsRecusTotal;
    private long _tailleTotaleAttendue;
    private string? _dossierRacineCourante;

    /// <summary>Déclenché avec le nom du dossier ou du fichier racine.</summary>
    public event Action<string>? TransfertDemarre;
    /// <summary>Octets reçus et taille totale attendue.</summary>
    public event Action<long, long>? Progression;
    /// <summary>Déclenché avec le chemin du dossier du transfert.</summary>
    public event Action<string>? TransfertTermine;
    /// <summary>Déclenché si l'expéditeur annule ou si une erreur survient en cours d'écriture.</summary>
    public event Action<string>? Erreur;

    public TransfertRecepteur(string dossierDestination)
    {
        _dossierDestination = dossierDestination;
    }

    /// <summary>Traite un message venant du canal ; les blocs binaires alimentent le fichier en cours.</summary>
    public void TraiterMessage(bool estBinaire, byte[] donnees)
    {
        // Every exception is reported through Erreur and never reaches the caller.
        try
        {
            if (estBinaire)
            {
                EcrireBloc(donnees);
                return;
            }

            // A text with an unknown prefix matches no branch and is ignored.
            string texte = Encoding.UTF8.GetString(donnees);

            if (texte.StartsWith("TRANSFERT:", StringComparison.Ordinal))
            {
                var entete = JsonSerializer.Deserialize<EnTeteTransfert>(texte["TRANSFERT:".Length..])
                    ?? throw new InvalidDataException("En-tete de transfert illisible.");
                // Counters restart with each TRANSFERT: header, so progress is relative to the
                // current transfer.
                _tailleTotaleAttendue = entete.TailleTotale;
                _octetsRecusTotal = 0;
                Directory.CreateDirectory(_dossierDestination);
                TransfertDemarre?.Invoke(entete.NomRacine);
            }
            else if (texte.StartsWith("FICHIER:", StringComparison.Ordinal))
            {
                var entete = JsonSerializer.Deserialize<EnTeteFichier>(texte["FICHIER:".Length..])
                    ?? throw new InvalidDataException("En-tete de fichier illisible.");
                DemarrerFichier(entete);
            }
            else if (texte.StartsWith("FIN:", StringComparison.Ordinal))
            {
                TerminerFichierCourantSiOuvert();
                // If no file header was received, for example for an empty folder, the destination
                // itself is reported.
                TransfertTermine?.Invoke(_dossierRacineCourante ?? _dossierDestination);
            }
            else if (texte.StartsWith("ANNULE:", StringComparison.Ordinal))
            {
                AnnulerFichierEnCours();
                Erreur?.Invoke("Transfert annulé par l'expéditeur.");
            }
        }
        catch (Exception ex)
        {
            // Only the partially written current file is removed, and files already completed stay
            // on disk.
            AnnulerFichierEnCours();
            Erreur?.Invoke(ex.Message);
        }
    }

    private void DemarrerFichier(EnTeteFichier entete)
    {
        // The previous file is closed as it stands, even if fewer bytes arrived than announced.
        TerminerFichierCourantSiOuvert();

        // GetFullPath resolves "..", so "../x" yields a relative path starting with "..", and that
        // path is rejected. A rooted path, or one on another drive, makes GetRelativePath return a
        // rooted path.
        string cheminCible = Path.GetFullPath(Path.Combine(_dossierDestination, entete.CheminRelatif));
        string relatif = Path.GetRelativePath(_dossierDestination, cheminCible);
        if (Path.IsPathRooted(relatif) || relatif == ".." || relatif.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Chemin de fichier hors du dossier de destination.");
        }
        string? dossierCible = Path.GetDirectoryName(cheminCible);
        if (!string.IsNullOrEmpty(dossierCible))
        {
            Directory.CreateDirectory(dossierCible);
        }

        string[] segments = entete.CheminRelatif.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For a single file, the first segment is the file name, so the "root" is the file itself.
        _dossierRacineCourante = Path.Combine(_dossierDestination, segments[0]);

        _cheminFichierCourant = cheminCible;
        // FileMode.Create overwrites any existing file at the same path.
        _fluxCourant = new FileStream(cheminCible, FileMode.Create, FileAccess.Write);
        _octetsRestantsFichierCourant = entete.Taille;

        // Fichier vide : on le crée mais rien n'est écrit ensuite, on le clôt aussitôt.
        if (entete.Taille == 0)
        {
            TerminerFichierCourantSiOuvert();
        }
    }

    private void EcrireBloc(byte[] donnees)
    {
        if (_fluxCourant is null) return; // fichier vide déjà terminé, aucun bloc attendu

        // Bytes beyond the announced size are dropped. The cast cannot overflow because the
        // minimum is at most donnees.Length.
        int aEcrire = (int)Math.Min(donnees.Length, _octetsRestantsFichierCourant);
        _fluxCourant.Write(donnees, 0, aEcrire);
        _octetsRestantsFichierCourant -= aEcrire;
        _octetsRecusTotal += aEcrire;

        Progression?.Invoke(_octetsRecusTotal, _tailleTotaleAttendue);

        // The file closes as soon as its announced size is reached, so any further blocks are
        // ignored until the next FICHIER: header.
        if (_octetsRestantsFichierCourant <= 0)
        {
            TerminerFichierCourantSiOuvert();
        }
    }

    private void TerminerFichierCourantSiOuvert()
    {
        _fluxCourant?.Dispose();
        _fluxCourant = null;
    }

    // Ne supprime JAMAIS le transfert entier : sinon, si l'expéditeur envoie ANNULE:
    // (coupure de réseau, redémarrage), tous les fichiers déjà reçus encore valides disparaissent
    // sans moyen de les récupérer même s'ils s'étaient correctement enregistrés jusqu'à l'échec.
    // On s'arrête au fichier en cours d'écriture, ses prédécesseurs restent en place.
    private void AnnulerFichierEnCours()
    {
        // The delete happens only when a stream was open, which means a file that has already
        // completed is never removed here.
        bool fichierEnCours = _fluxCourant is not null;
        _fluxCourant?.Dispose();
        _fluxCourant = null;

        if (fichierEnCours && _cheminFichierCourant is not null && File.Exists(_cheminFichierCourant))
        {
            // A failed delete is ignored, so the partial file may remain.
            try { File.Delete(_cheminFichierCourant); } catch { }
        }
    }
}
