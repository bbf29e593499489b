/*
 * Records one exported favourite as its subject and the UTC time it was added.
 */
namespace Sellaren.Layout.Library.Transfer;

public sealed record ExportedFavourite(string Subject, DateTime AddedUtc);
