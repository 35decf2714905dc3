/*
 * Records for identifiers: a stored summary, plus request and response pairs for creating and
 * renaming one.
 */
using System;

namespace BraneRo;

public record IdentifiantInfo(string Id, string Alias, DateTime CreatedUtc);

public record CreerIdentifiantRequest(string Alias, string MotDePasse);
public record CreerIdentifiantResponse(bool Succes, string Erreur);

/// <summary>
/// Points at an existing identifier by its Id.
/// </summary>
public record RenommerIdentifiantRequest(string IdentifiantId, string NouvelAlias, string NouveauMotDePasse);

public record RenommerIdentifiantResponse(bool Succes, string Erreur);
