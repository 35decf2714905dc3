/*
 * Request and response records for password change, account sign-in and workstation attachment;
 * each response pairs a success flag with an error string.
 */
namespace BraneRo;

public record ChangerMotDePasseRequest(string AncienMotDePasse, string NouveauMotDePasse);

public record ChangerMotDePasseResponse(bool Succes, string Erreur);

public record ConnexionCompteRequest(string Email, string Identifiant, string MotDePasse);

public record ConnexionCompteResponse(bool Succes, string Erreur);

public record RattacherPosteRequest(string PersistentId, string MotDePasseHash, string Libelle);

public record RattacherPosteResponse(bool Succes, string Erreur);
