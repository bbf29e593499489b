using System;

namespace Sellaren.Layout.Library.Store;

/// <summary>One scan's vital signs, named for the thing they describe: a report, not a bare row of numbers.</summary>
public sealed record LibraryScanSummary(DateTime FinishedUtc, int LayoutsSeen, int OpenedOnlineOnly);
