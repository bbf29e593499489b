using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Layout.Library.Catalogue;

namespace Sellaren.Layout.Library.Transfer;

/// <summary>
/// One correction &#x2014; the match recorded against a title, the decisions and the
/// manual edits made to it, each copy's roms included. Titles rather than
/// subjects &#x2014; the database is this machine's and its paths may not be
/// another's.
/// </summary>
public sealed record LibraryCorrection(
    string Title,
    IReadOnlyList<LibraryCorrectionCopy> Copies,
    DatMatch? Match,
    IReadOnlyList<KeyValuePair<string, string>> Decisions,
    IReadOnlyList<KeyValuePair<string, string>> Edits);

/// <summary>One copy of a corrected title, named by where it was.</summary>
public sealed record LibraryCorrectionCopy(string Folder, string File, IReadOnlyList<LibraryCorrectionRom> Roms);
