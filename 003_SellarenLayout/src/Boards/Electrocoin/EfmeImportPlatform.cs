using System.Collections.Generic;
using System.IO;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// Reads an .efme archive through the existing <see cref="LayoutBundleReader"/>. The file extension
/// is the only external difference between the two interchange formats, so serialization,
/// extraction, and manifest validation remain shared.
/// </summary>
public sealed class EfmeImportPlatform : IImportPlatform
{
    /// <summary>Electrocoin's board key; set as the imported bundle's board.</summary>
    public string Board => "electrocoin";

    public string SourceName => "EFME";
    public IReadOnlyList<string> Extensions => [".efme"];

    public LayoutBundle Import(Stream stream)
    {
        LayoutBundle bundle = LayoutBundleReader.Read(stream);
        // The board is set to electrocoin whatever the archive's manifest named, so the bundle
        // loads on this board.
        bundle.Manifest = bundle.Manifest with { Board = Board };
        return bundle;
    }
}
