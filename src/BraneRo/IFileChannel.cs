namespace BraneRo;

/// <summary>
/// Abstraction du canal de transport des fichiers, indépendante de son implémentation.
/// </summary>
public interface ICanalTransfert
{
    /// <summary>Octets actuellement en attente d'envoi par le canal (pour la contre-pression).</summary>
    ulong BufferedAmount { get; }

    /// <summary>
    /// Texts carry a type prefix followed by JSON, while binary carries raw content.
    /// </summary>
    void EnvoyerTexte(string texte);
    void EnvoyerBinaire(byte[] donnees, int decalage, int compte);
}
