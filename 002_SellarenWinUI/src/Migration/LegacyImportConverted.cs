/*
 * Decides whether a legacy Office file has already been converted by matching the GUID id in its
 * layout.json against the ids in the .sellaren files at the top level of a layouts folder.
 * ReadIdentity pulls id and legacySource.fileName out of one zip. ConvertedIds builds a
 * case-insensitive map from id to recorded file names and caches it under a lock. AlreadyConverted
 * combines the two lookups. Only the last scanned folder is cached, so files added later stay
 * unseen until Reset runs or a different folder is scanned.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// 标记"这份 Office 文件已经转换过了"的判据:转换后的 .sellaren 的 <c>layout.json</c> 里带着
/// <c>id</c>(GUID)和 <c>legacySource.fileName</c>(原文件名)。文件被搬走 / 改名之后按
/// <c>id</c> 仍然能认出来;这个判据也不依赖输出文件的命名格式。
/// </summary>
internal static class LegacyImportConverted
{
    /// <summary>
    /// Guards s_folder and s_ids together, so a cached map is never paired with another folder's
    /// name.
    /// </summary>
    private static readonly object Gate = new();

    private static string? s_folder;
    private static Dictionary<string, List<string?>>? s_ids;

    /// <summary>
    /// 预扫描入口:<paramref name="legacyPath"/> 读出来的 GUID 在
    /// <paramref name="layoutsDir"/>(仅顶层)里有转换结果在,返回 true。判据带一个
    /// <c>legacySource.fileName</c> 双保险:候选没有记录原文件名,或者记录的文件名命中才算。
    /// </summary>
    public static bool AlreadyConverted(string legacyPath, string layoutsDir)
    {
        var identity = ReadIdentity(legacyPath);
        // A file with no readable identity or an empty id can never count as converted.
        if (identity is not { } found || found.Id is not { Length: > 0 } id)
        {
            return false;
        }

        if (!ConvertedIds(layoutsDir).TryGetValue(id, out var recorded))
        {
            return false;
        }

        var name = Path.GetFileName(legacyPath);
        // A null entry means the result has no legacySource, and it matches any name. Example: id
        // A is recorded as ["plan.PPTX", "Other.pptx"], so "Plan.pptx" gives true; with only
        // ["Other.pptx"] it gives false.
        return recorded.Any(source => source is null || string.Equals(source, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>清掉内存里缓存的映射,强制下一次预扫描重新读盘。</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            s_folder = null;
            s_ids = null;
        }
    }

    /// <summary>按布局文件夹缓存 GUID → 底层 Office 文件名(可能缺失,键存在)的映射。</summary>
    private static Dictionary<string, List<string?>> ConvertedIds(string layoutsDir)
    {
        lock (Gate)
        {
            // The cache hits only for the same folder, compared case-insensitively. Switching
            // folders rescans and replaces the cache.
            if (s_ids is not null && string.Equals(s_folder, layoutsDir, StringComparison.OrdinalIgnoreCase))
            {
                return s_ids;
            }

            var map = new Dictionary<string, List<string?>>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(layoutsDir))
            {
                string[] files;
                try
                {
                    // ToArray forces enumeration inside the try, so errors raised mid-enumeration
                    // are caught too. An unreadable folder yields an empty map, and that empty map
                    // is still cached.
                    files = Directory.EnumerateFiles(layoutsDir, "*.sellaren", SearchOption.TopDirectoryOnly).ToArray();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    files = [];
                }

                foreach (var file in files)
                {
                    var source = ReadIdentity(file);
                    if (source is not { Id: { Length: > 0 } id })
                    {
                        continue;
                    }

                    if (!map.TryGetValue(id, out var recorded))
                    {
                        map[id] = recorded = [];
                    }

                    // Several results can share one id, so the list can hold several names,
                    // including nulls.
                    recorded.Add(source.Value.SourceFileName);
                }
            }

            s_folder = layoutsDir;
            s_ids = map;
            return map;
        }
    }

    /// <summary>
    /// 读 <c>.sellaren</c> zip 里 <c>layout.json</c> 的识别字段:GUID <c>id</c> 和
    /// <c>legacySource.fileName</c>。没有 <c>legacySource</c> 的旧文件,文件名那一项返回
    /// <c>null</c>。读不出来才整体返回 <c>null</c>。条目名按不区分大小写再找一遍。
    /// </summary>
    private static (string? Id, string? SourceFileName)? ReadIdentity(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            // The exact-name lookup runs first, and the case-insensitive scan runs only when it
            // misses.
            var entry = archive.GetEntry("layout.json")
                ?? archive.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName, "layout.json", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                return null;
            }

            using var stream = entry.Open();
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing or non-string id becomes null, which AlreadyConverted treats as no match.
            string? id = document.RootElement.TryGetProperty("id", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString()
                : null;
            string? sourceFileName = document.RootElement.TryGetProperty("legacySource", out var source)
                    && source.ValueKind == JsonValueKind.Object
                    && source.TryGetProperty("fileName", out var fileName)
                    && fileName.ValueKind == JsonValueKind.String
                ? fileName.GetString()
                : null;
            return (id, sourceFileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or NotSupportedException)
        {
            // A corrupt zip, bad JSON or an access failure is treated the same as a missing
            // layout.json.
            return null;
        }
    }
}
