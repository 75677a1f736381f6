/*
 * Pulls readable text out of two message formats for later classification: raw MIME text, and
 * binary compound documents. ReadMime collects header lines, inline body parts and attachment
 * names, using DecodeWords for encoded header words and QuotedBytes for quoted-printable bodies.
 * ReadCompound walks the compound file's allocation tables and directory to read a chosen set of
 * streams, with size caps and loop checks on each chain it follows.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Organization;

internal static class OrganizationEmailProbe
{
    public static (string Joined, string[] Attachments) ReadMime(string value)
    {
        // Joins header continuation lines (a line break followed by spaces or tabs) back onto
        // their header, so each header matches as one line.
        string unfolded = Regex.Replace(value, @"\r?\n[ \t]+", " ");
        string[] headers = Regex.Matches(unfolded, @"(?im)^(Subject|From|To|Cc|Date):[^\r\n]*").Select(m => DecodeWords(m.Value)).ToArray();
        string[] attachments = Regex.Matches(unfolded, @"(?i)(?:filename|name)\s*=\s*""?([^"";\r\n]+)").Select(m => DecodeWords(m.Groups[1].Value.Trim())).Distinct().ToArray();
        List<string> bodies = [];
        // Splits the raw value, not the unfolded copy, on lines that start with two dashes. A
        // part's headers end at its first blank line, and parts without one are skipped.
        foreach (string part in Regex.Split(value, @"(?m)^--[^\r\n]+\r?$"))
        {
            Match split = Regex.Match(part, @"\r?\n\r?\n");
            if (!split.Success) continue;
            string headers2 = part[..split.Index];
            // Skips parts whose headers mention attachment, application/ or image/, so only inline
            // text bodies are kept.
            if (headers2.Contains("attachment", StringComparison.OrdinalIgnoreCase) ||
                headers2.Contains("application/", StringComparison.OrdinalIgnoreCase) ||
                headers2.Contains("image/", StringComparison.OrdinalIgnoreCase)) continue;
            string body = part[(split.Index + split.Length)..];
            if (headers2.Contains("base64", StringComparison.OrdinalIgnoreCase))
            {
                // A base64 body that fails to decode drops the whole part.
                try { body = Encoding.UTF8.GetString(Convert.FromBase64String(body)); }
                catch (FormatException) { continue; }
            }
            else if (headers2.Contains("quoted-printable", StringComparison.OrdinalIgnoreCase))
            {
                body = DecodeQuoted(body);
            }
            body = Regex.Replace(body, "<[^>]{0,500}>", " ");
            bodies.Add(WebUtility.HtmlDecode(body));
        }
        return (string.Join('\n', headers) + "\n" + string.Join('\n', bodies) + "\nAttachments: " + string.Join(" | ", attachments), attachments);
    }

    static string DecodeWords(string value)
    {
        // Decodes encoded words of the form =?charset?B|Q?text?=, so =?utf-8?Q?Caf=C3=A9?= becomes
        // Café. An unknown charset or bad base64 leaves the word unchanged.
        return Regex.Replace(value, @"=\?([^?]+)\?([bBqQ])\?([^?]+)\?=", m =>
        {
            try
            {
                byte[] data = m.Groups[2].Value.Equals("B", StringComparison.OrdinalIgnoreCase)
                    ? Convert.FromBase64String(m.Groups[3].Value)
                    : QuotedBytes(m.Groups[3].Value.Replace('_', ' '));
                return Encoding.GetEncoding(m.Groups[1].Value).GetString(data);
            }
            catch (ArgumentException) { return m.Value; }
            catch (FormatException) { return m.Value; }
        });
    }

    static byte[] QuotedBytes(string value)
    {
        value = Regex.Replace(value, @"=\r?\n", "");
        using MemoryStream output = new();
        for (int i = 0; i < value.Length; i++)
        {
            // An equals sign followed by two hex digits becomes one byte, so =C3=A9 yields bytes
            // C3 and A9. Any other character, including a stray equals sign, is written as its
            // UTF-8 bytes.
            if (value[i] == '=' && i + 2 < value.Length && byte.TryParse(value.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                output.WriteByte(b);
                i += 2;
            }
            else
            {
                foreach (byte raw in Encoding.UTF8.GetBytes(value[i].ToString())) output.WriteByte(raw);
            }
        }
        return output.ToArray();
    }

    static string DecodeQuoted(string value)
    {
        return Encoding.UTF8.GetString(QuotedBytes(value));
    }

    public static (string Joined, string[] Logical) ReadCompound(Stream source, bool message)
    {
        byte[] header = new byte[512];
        source.ReadExactly(header);
        if (!header[..8].SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) throw new InvalidDataException("Invalid compound document signature.");
        // The header stores the sector size as a power of two, and only 512 or 4096 is accepted.
        int sector = 1 << BitConverter.ToUInt16(header, 30);
        if (sector is not (512 or 4096)) throw new InvalidDataException("Invalid compound sector size.");
        List<uint> difat = [.. Enumerable.Range(0, 109).Select(i => BitConverter.ToUInt32(header, 76 + i * 4)).Where(i => i != uint.MaxValue)];
        byte[] Sector(uint id)
        {
            // The header occupies the first sector-sized slot, so with 512-byte sectors id 3
            // starts at byte 2048. Ids from 0xFFFFFFFA up and sectors past the end of the stream
            // are rejected.
            long offset = checked(((long)id + 1) * sector);
            if (id >= 0xFFFFFFFA || offset + sector > source.Length) throw new InvalidDataException("Compound sector escapes file.");
            byte[] block = new byte[sector];
            source.Position = offset;
            source.ReadExactly(block);
            return block;
        }
        byte[] Chain(uint id, int limit, uint[] table, Func<uint, byte[]> read)
        {
            using MemoryStream output = new();
            HashSet<uint> visited = [];
            // Follows table links until an end marker appears or limit bytes are gathered. A
            // repeated id or an id outside the table throws, which stops cyclic chains.
            while (id != 0xFFFFFFFE && id != 0xFFFFFFFF && output.Length < limit)
            {
                if (id >= (uint)table.Length || !visited.Add(id)) throw new InvalidDataException("Invalid compound chain.");
                byte[] block = read(id);
                output.Write(block, 0, Math.Min(block.Length, limit - (int)output.Length));
                id = table[(int)id];
            }
            return output.ToArray();
        }
        uint nextDiFat = BitConverter.ToUInt32(header, 68);
        HashSet<uint> diFatSeen = [];
        while (nextDiFat != 0xFFFFFFFE && nextDiFat != 0xFFFFFFFF && difat.Count < 16384)
        {
            if (!diFatSeen.Add(nextDiFat)) throw new InvalidDataException("Compound allocation loop.");
            byte[] block = Sector(nextDiFat);
            // Each extra table-list sector holds sector/4 - 1 ids, and its last four bytes point
            // to the next such sector.
            difat.AddRange(Enumerable.Range(0, sector / 4 - 1).Select(i => BitConverter.ToUInt32(block, i * 4)).Where(i => i != uint.MaxValue));
            nextDiFat = BitConverter.ToUInt32(block, sector - 4);
        }
        uint[] fat = difat.Take(16384).SelectMany(id =>
        {
            byte[] block = Sector(id);
            return Enumerable.Range(0, sector / 4).Select(i => BitConverter.ToUInt32(block, i * 4));
        }).ToArray();
        byte[] directory = Chain(BitConverter.ToUInt32(header, 48), 4 * 1024 * 1024, fat, Sector);
        List<(string Name, byte Type, uint Start, long Size)> streams = [];
        // Each directory entry takes 128 bytes. The name's byte length at offset 64 includes the
        // terminator, the type sits at 66, the start sector at 116 and the size at 120. Entries
        // whose name length is outside 2 to 64 are skipped.
        for (int i = 0; i + 128 <= directory.Length; i += 128)
        {
            ushort length = BitConverter.ToUInt16(directory, i + 64);
            if (length < 2 || length > 64) continue;
            streams.Add((Encoding.Unicode.GetString(directory, i, length - 2), directory[i + 66], BitConverter.ToUInt32(directory, i + 116), BitConverter.ToInt64(directory, i + 120)));
        }
        var root = streams.FirstOrDefault(s => s.Type == 5);
        // The root entry (type 5) holds the mini stream of 64-byte blocks, which is read through
        // the main table and capped at 16 MiB.
        byte[] mini = Chain(root.Start, (int)Math.Min(Math.Max(root.Size, 0), 16 * 1024 * 1024), fat, Sector);
        byte[] MiniBlock(uint id)
        {
            long offset = (long)id * 64;
            if (offset < 0 || offset + 64 > mini.Length) throw new InvalidDataException("Invalid mini-stream offset.");
            return mini.AsSpan((int)offset, 64).ToArray();
        }
        byte[] miniFatBytes = Chain(BitConverter.ToUInt32(header, 60), 4 * 1024 * 1024, fat, Sector);
        uint[] miniFat = Enumerable.Range(0, miniFatBytes.Length / 4).Select(i => BitConverter.ToUInt32(miniFatBytes, i * 4)).ToArray();
        var body = new List<string>();
        List<string> logical = [];
        foreach (var stream in streams.Where(s => s.Type == 2 && s.Size > 0).Take(4096))
        {
            string name = stream.Name;
            bool unicode = name.EndsWith("001F", StringComparison.OrdinalIgnoreCase);
            if (message && !Regex.IsMatch(name, @"(?i)^__substg1\.0_(0037|1000|0C1A|0C1F|0E04|0E03|007D|3704|3707)(001F|001E)$")) continue;
            if (!message && name is not ("WordDocument" or "\u0005SummaryInformation")) continue;
            // Streams under 4096 bytes come from the mini stream through the mini table, and
            // larger ones from regular sectors. Each is capped at 24,000 bytes.
            byte[] data = Chain(stream.Start, (int)Math.Min(stream.Size, 24_000), stream.Size < 4096 ? miniFat : fat, stream.Size < 4096 ? MiniBlock : Sector);
            string text = (unicode ? Encoding.Unicode : Encoding.UTF8).GetString(data).TrimEnd('\0');
            text = Regex.Replace(text, @"[^\p{L}\p{N}\p{P}\p{Z}\r\n\t]", " ");
            // Streams named 3704 or 3707 go to the second returned list, 0037 goes first in the
            // body under a Subject label, and any other stream is appended to the body.
            if (name.Contains("3704") || name.Contains("3707")) logical.Add(text); else if (name.Contains("0037")) body.Insert(0, "Subject: " + text); else body.Add(text);
        }
        return (string.Join('\n', body), [.. logical]);
    }
}
