/*
 * Bundles a Match and a Tournament into one immutable record value.
 */
namespace PelbeNex;

public sealed record MatchRef(Match Match, Tournament Tournament);
