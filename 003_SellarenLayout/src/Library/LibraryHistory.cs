namespace Sellaren.Layout.Library;

using System;
using Sellaren.Layout.Bundles;

/// <summary>How often and how recently one entry was opened, and how long it was played.</summary>
public sealed record LibraryHistory(string Subject, DateTime LastOpenedUtc, int TimesOpened, long SecondsPlayed = 0);
