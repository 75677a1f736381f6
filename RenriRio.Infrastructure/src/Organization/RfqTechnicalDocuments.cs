/*
 * Scans a project folder for technical documents (PDF, drawings, Word and Excel files) and
 * suggests which ones relate to bill-of-quantities items, then turns a chosen suggestion into a
 * hashed attachment. Find walks the folder tree under a lock and caches the sorted file list for
 * one root for five minutes. It then matches each file to items by shared alphanumeric reference
 * codes or by at least two shared description words. It skips files already used as item sources
 * and paths that look obsolete or commercial. Select checks that a suggestion still lies under the
 * root and still has the size and write time recorded in it before hashing it with SHA-256.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.LocalBridge;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

#nullable enable
namespace RenriRio.Infrastructure.Organization;

public sealed partial class RfqTechnicalDocuments
{
  /// <summary>
  /// Looked up with the result of Path.GetExtension, which returns only the last extension and
  /// ignores case, so "A.PDF" is kept and "a.pdf.bak" is not.
  /// </summary>
  private static readonly HashSet<string> Extensions = new HashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase)
  {
    ".pdf",
    ".dwg",
    ".dxf",
    ".docx",
    ".xlsx",
    ".xlsm"
  };
  /// <summary>
  /// Filler terms dropped by Words before item and file names are compared. Lookups use lowercased
  /// tokens, so "Supply and install" adds nothing toward the two-word match.
  /// </summary>
  private static readonly HashSet<string> StopWords = new HashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase)
  {
    "supply",
    "install",
    "installation",
    "including",
    "complete",
    "with",
    "and",
    "for",
    "the",
    "system",
    "systems",
    "specification",
    "specifications",
    "drawing",
    "drawings",
    "approved",
    "technical",
    "schedule",
    "details",
    "equipment",
    "توريد",
    "وتركيب",
    "شامل",
    "نظام"
  };
  /// <summary>
  /// Held for the whole scan and every read or write of the cache fields below, so concurrent
  /// callers wait for one scan instead of each starting their own.
  /// </summary>
  private readonly object gate = new object();
  private string cachedRoot = "";
  private RfqTechnicalDocuments.Entry[] cached = Array.Empty<RfqTechnicalDocuments.Entry>();
  private DateTime cachedAt;
  /// <summary>
  /// Remembers whether the cached snapshot was truncated, so a later cache hit still reports it as
  /// incomplete.
  /// </summary>
  private bool cachedIncomplete;

  public RfqDocumentSearch Find(
    string root,
    IReadOnlyList<BoqItem> items,
    bool refresh = false,
    CancellationToken token = default (CancellationToken))
  {
    root = Path.GetFullPath(root);
    if (!Directory.Exists(root))
      throw new DirectoryNotFoundException("Project document root is unavailable.");
    BridgePaths.RejectLinks(root);
    RfqTechnicalDocuments.Entry[] entryArray;
    bool flag;
    bool incomplete;
    lock (this.gate)
    {
      // Reuses the snapshot only for the same root (ignoring case), without refresh, and while it
      // is under five minutes old. A scan from four minutes ago is reused, and one from five
      // minutes ago is redone.
      flag = !refresh && string.Equals(root, this.cachedRoot, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow - this.cachedAt < TimeSpan.FromMinutes(5.0);
      if (!flag)
      {
        List<RfqTechnicalDocuments.Entry> entryList = new List<RfqTechnicalDocuments.Entry>();
        Stack<string> stringStack = new Stack<string>();
        stringStack.Push(root);
        int num1 = 0;
        incomplete = false;
        // Depth-first walk with an explicit stack. The counter covers every file and folder seen,
        // not just matching documents, and is capped at 10,000.
        while (stringStack.Count > 0 && num1 < 10000)
        {
          token.ThrowIfCancellationRequested();
          string path = stringStack.Pop();
          try
          {
            foreach (string fileSystemEntry in Directory.EnumerateFileSystemEntries(path))
            {
              token.ThrowIfCancellationRequested();
              if (++num1 > 10000)
              {
                incomplete = true;
                break;
              }
              FileAttributes attributes = File.GetAttributes(fileSystemEntry);
              // Reparse points such as symbolic links and junctions are skipped whether they are
              // files or folders, so the walk stays inside the real tree.
              if ((attributes & FileAttributes.ReparsePoint) == 0)
              {
                if ((attributes & FileAttributes.Directory) != 0)
                {
                  // Only folders whose names start with a dot are skipped. Dot-prefixed files are
                  // still considered.
                  if (!Path.GetFileName(fileSystemEntry).StartsWith('.'))
                    stringStack.Push(fileSystemEntry);
                }
                else if (RfqTechnicalDocuments.Extensions.Contains(Path.GetExtension(fileSystemEntry)))
                {
                  FileInfo fileInfo = new FileInfo(fileSystemEntry);
                  entryList.Add(new RfqTechnicalDocuments.Entry(fileSystemEntry, Path.GetRelativePath(root, fileSystemEntry), fileInfo.Length, fileInfo.LastWriteTimeUtc));
                }
              }
            }
          }
          catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
          {
            // A folder that cannot be read marks the scan incomplete but does not stop it. Entries
            // already added from that folder are kept, and the other queued folders are still
            // visited.
            incomplete = true;
          }
        }
        // Folders left on the stack after the cap were never visited.
        if (stringStack.Count > 0)
          incomplete = true;
        // Sorting by relative path keeps the suggestion order stable between scans.
        this.cached = ((IEnumerable<RfqTechnicalDocuments.Entry>) entryList.OrderBy<RfqTechnicalDocuments.Entry, string>((Func<RfqTechnicalDocuments.Entry, string>) (e => e.Relative), (IComparer<string>) StringComparer.OrdinalIgnoreCase)).ToArray<RfqTechnicalDocuments.Entry>();
        this.cachedRoot = root;
        this.cachedAt = DateTime.UtcNow;
        this.cachedIncomplete = incomplete;
      }
      entryArray = this.cached;
      incomplete = this.cachedIncomplete;
    }
    // Counts files that share a base name once the extension and revision suffix are removed.
    // "Mech/PU-101 Rev A.pdf" and "Mech/PU-101 rev B.dwg" both become "Mech/PU-101", giving a
    // count of 2. "Mech/PU-101.pdf" and "Mech/PU-101.dwg" also count as 2.
    Dictionary<string, int> dictionary = ((IEnumerable<IGrouping<string, RfqTechnicalDocuments.Entry>>) ((IEnumerable<RfqTechnicalDocuments.Entry>) entryArray).GroupBy<RfqTechnicalDocuments.Entry, string>((Func<RfqTechnicalDocuments.Entry, string>) (e => RfqTechnicalDocuments.Revision().Replace(Path.ChangeExtension(e.Relative, (string) null), "").Trim()), (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase)).ToDictionary<IGrouping<string, RfqTechnicalDocuments.Entry>, string, int>((Func<IGrouping<string, RfqTechnicalDocuments.Entry>, string>) (g => g.Key), (Func<IGrouping<string, RfqTechnicalDocuments.Entry>, int>) (g => g.Count<RfqTechnicalDocuments.Entry>()), (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
    List<RfqDocumentSuggestion> suggestions = new List<RfqDocumentSuggestion>();
    HashSet<string> existing = ((IEnumerable<string>) items.Select<BoqItem, string>((Func<BoqItem, string>) (i => i.SourceFile))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
    // Word and code sets are built once per item instead of once per file-item pair.
    var array = items.Select(i => new
    {
      Item = i,
      Words = RfqTechnicalDocuments.Words(i.Description + " " + i.Specification),
      Codes = RfqTechnicalDocuments.References(i.ItemNumber + " " + i.Specification + " " + i.Description)
    }).ToArray();
    foreach (RfqTechnicalDocuments.Entry entry in entryArray)
    {
      token.ThrowIfCancellationRequested();
      // Both patterns are tested against the whole relative path, so a folder named "Superseded"
      // excludes every file beneath it.
      if (!existing.Contains(entry.Path) && !RfqTechnicalDocuments.Obsolete().IsMatch(entry.Relative) && !RfqTechnicalDocuments.Commercial().IsMatch(entry.Relative))
      {
        // Words come from the file name only, but codes come from the full relative path, so a
        // code in a folder name still counts.
        HashSet<string> words = RfqTechnicalDocuments.Words(Path.GetFileNameWithoutExtension(entry.Path));
        HashSet<string> codes = RfqTechnicalDocuments.References(entry.Relative);
        // An item matches on any shared code, or on at least two shared words. Take(2) stops
        // counting once two common words are found.
        var array2 = array.Where(i => i.Codes.Overlaps((IEnumerable<string>) codes) || i.Words.Intersect<string>((IEnumerable<string>) words).Take<string>(2).Count<string>() == 2).ToArray();
        if (array2.Length != 0)
        {
          bool explicitMatch = array2.Any(i => i.Codes.Overlaps((IEnumerable<string>) codes));
          string str1 = RfqTechnicalDocuments.Revision().Replace(Path.ChangeExtension(entry.Relative, (string) null), "").Trim();
          // The key always exists, because the dictionary was built from these same entries with
          // the same expression.
          string str2 = dictionary[str1] > 1 ? "Conflicting revisions — engineer must verify the current issue. " : "";
          string reason = str2 + "Approval and document content not verified; review before attaching.";
          suggestions.Add(new RfqDocumentSuggestion(entry.Path, entry.Relative, entry.Length, entry.Modified, array2.Select(i => i.Item.Id).Distinct<Guid>().ToArray<Guid>(), explicitMatch ? "Explicit alphanumeric reference match" : "Description terms match — uncertain", reason));
          // Stops after 200 suggestions and reports the result as incomplete.
          if (suggestions.Count >= 200)
          {
            incomplete = true;
            break;
          }
        }
      }
    }
    return new RfqDocumentSearch((IReadOnlyList<RfqDocumentSuggestion>) suggestions, entryArray.Length, flag, incomplete);
  }

  public static RfqAttachment Select(
    string root,
    RfqDocumentSuggestion suggestion,
    Guid draftId)
  {
    // The trailing separator stops a root such as "C:\Proj" from accepting a path in
    // "C:\Project2".
    string str1 = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
    string fullPath = Path.GetFullPath(suggestion.Path);
    if (!fullPath.StartsWith(str1, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Attachment is outside the reviewed project root.");
    BridgePaths.RejectLinks(fullPath);
    FileInfo fileInfo = new FileInfo(fullPath);
    // Any change in existence, size or UTC write time since the scan rejects the suggestion and
    // forces a new search.
    if (!fileInfo.Exists || fileInfo.Length != suggestion.Length || fileInfo.LastWriteTimeUtc != suggestion.LastWriteUtc)
      throw new IOException("Suggested document changed; refresh and review it again.");
    // FileShare.Read lets other readers open the file but blocks writers while the hash is
    // computed.
    using (FileStream fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
    {
      return new RfqAttachment()
      {
        DraftId = new Guid?(draftId),
        Path = fullPath,
        FileName = fileInfo.Name,
        Sha256 = Convert.ToHexString(SHA256.HashData((Stream) fileStream))
      };
    }
  }

  private static HashSet<string> Words(string value)
  {
    // Lowercases the text, splits it into runs of letters and digits, and drops tokens shorter
    // than three characters and stop words. "Supply of HVAC Pumps" gives {"hvac", "pumps"}.
    return ((IEnumerable<string>) ((IEnumerable<Match>) RfqTechnicalDocuments.Tokens().Matches(value.ToLowerInvariant())).Select<Match, string>((Func<Match, string>) (m => m.Value))).Where<string>((Func<string, bool>) (w => w.Length >= 3 && !RfqTechnicalDocuments.StopWords.Contains(w))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.Ordinal);
  }

  private static HashSet<string> References(string value)
  {
    // The Code pattern also matches revision tags such as "Rev-03", so tokens starting with "rev-"
    // or "rev_" are removed before matching.
    return ((IEnumerable<string>) ((IEnumerable<Match>) RfqTechnicalDocuments.Code().Matches(value)).Select<Match, string>((Func<Match, string>) (m => m.Value))).Where<string>((Func<string, bool>) (code => !code.StartsWith("rev-", StringComparison.OrdinalIgnoreCase) && !code.StartsWith("rev_", StringComparison.OrdinalIgnoreCase))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
  }

  [GeneratedRegex("[\\p{L}\\p{N}]+", RegexOptions.CultureInvariant)]
  private static partial Regex Tokens();

  /// <summary>
  /// One to eight letters, a dash or underscore, two to eight digits, then optional suffix
  /// segments. "PU-101" and "AHU-12-B" match, while "PU101" does not.
  /// </summary>
  [GeneratedRegex("\\b[A-Za-z]{1,8}[-_]\\d{2,8}(?:[-_][A-Za-z0-9]{1,12})*\\b", RegexOptions.CultureInvariant)]
  private static partial Regex Code();

  /// <summary>
  /// Matches a separator, "rev" or "revision", then the revision mark. For example " Rev A" in
  /// "PU-101 Rev A" is matched and removed.
  /// </summary>
  [GeneratedRegex("[ _-]+(?:rev(?:ision)?)[ _.-]*[A-Z0-9]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
  private static partial Regex Revision();

  /// <summary>
  /// The keywords must be bounded by a non-letter, non-digit character or the string edge, so
  /// "Pump_void" matches and "avoid" does not.
  /// </summary>
  [GeneratedRegex("(?:^|[^\\p{L}\\p{N}])(?:obsolete|superseded|cancelled|void)(?:$|[^\\p{L}\\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
  private static partial Regex Obsolete();

  /// <summary>
  /// Excludes pricing material such as "BOQ_Pumps.xlsx" or "Quotation/pumps.pdf" from suggestions.
  /// </summary>
  [GeneratedRegex("(?:^|[^\\p{L}\\p{N}])(?:boqs?|priced|pricing|quotation|quotations|cost|rates|commercial)(?:$|[^\\p{L}\\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
  private static partial Regex Commercial();

  /// <summary>
  /// Snapshot of one scanned file, holding its full path, its path relative to the root, its size
  /// and its UTC write time. A later suggestion carries these same values.
  /// </summary>
  private sealed record Entry(string Path, string Relative, long Length, DateTime Modified);
}
