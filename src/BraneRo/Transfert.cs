/*
 * Headers for a transfer and for each of its files, sharing a TransfertId.
 */
namespace BraneRo;

public record EnTeteTransfert(string TransfertId,  string NomRacine,  int NombreFichiers, long TailleTotale);

public record EnTeteFichier(string TransfertId,  string CheminRelatif,  long Taille);
