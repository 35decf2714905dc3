using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRo;

public record ChangerMotDePasseRequest(string AncienMotDePasse, string NouveauMotDePasse);

public record ChangerMotDePasseResponse(bool Succes, string Erreur);
