/*
 * Immutable pair of a category id and its display name.
 */
namespace AppBack.Infrastructure;

public sealed record KnownCategory(string Id, string Name);
