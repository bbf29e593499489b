using System;

namespace Sellaren.Layout.Library.Transfer;

/// <summary>
/// One tag, named by the title it hangs on rather than the rom path &#x2014; the
/// database is this machine's and its paths may not be another's, so the subject
/// is recomputed on the way in, the way collection members are.
/// </summary>
public sealed record ExportedTag(string Subject, string Tag, DateTime AddedUtc);
