/*
 * Stores the add-on's switched-off character ids and its character roster as files under a given
 * directory. ReadDisabled and SaveDisabled share disabled.txt, one trimmed id per line, compared
 * without regard to case. SaveDisabled writes through WriteAtomic, which fills a temp file and
 * then swaps it in. Encode and ReadRoster share roster.tsv's layout: five tab-separated fields,
 * with text fields percent-escaped and flags written as 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace Zennolia.CharacterDisabler
{
    public sealed class CharacterRow
    {
        public string Id;
        public string Name;
        public string Kind;
        public bool Selectable;
        public bool Coop;
    }

    public static class Settings
    {
        public static HashSet<string> ReadDisabled(string directory)
        {
            string path = Path.Combine(directory, "disabled.txt");
            // A missing file gives an empty set, blank lines are dropped, and ids that differ only
            // in case collapse into one entry.
            return new HashSet<string>(
                File.Exists(path)
                ? File.ReadAllLines(path).Where(s => s.Trim().Length > 0).Select(s => s.Trim())
                : new string[0],
                StringComparer.OrdinalIgnoreCase);
        }

        public static void WriteAtomic(string path, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temp name beside the target keeps concurrent saves from overwriting each
            // other's temp file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
            try
            {
                // File.Move throws if the destination exists, so an existing file is swapped with
                // File.Replace instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // The temp file is still present only if the swap failed, so this removes the
                // leftover.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static void SaveDisabled(string directory, IEnumerable<string> ids)
        {
            // Case-insensitive sorting makes the same set of ids always produce the same file.
            WriteAtomic(
                Path.Combine(directory, "disabled.txt"),
                ids.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        }

        public static string Encode(CharacterRow r)
        {
            // Escaping stops tabs or line breaks inside text from breaking the five-column layout;
            // for example, "A\tB" becomes "A%09B".
            return string.Join("\t", new[] {
                Uri.EscapeDataString(r.Id),
                Uri.EscapeDataString(r.Name),
                Uri.EscapeDataString(r.Kind),
                r.Selectable ? "1" : "0",
                r.Coop ? "1" : "0"
            });
        }

        public static List<CharacterRow> ReadRoster(string directory)
        {
            string path = Path.Combine(directory, "roster.tsv");
            var rows = new List<CharacterRow>();
            if (!File.Exists(path)) return rows;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] c = line.Split('\t');
                // Lines without exactly five fields are skipped without any error.
                if (c.Length != 5) continue;
                // Any flag text other than "1", including "true", reads as false.
                rows.Add(new CharacterRow {
                    Id = Uri.UnescapeDataString(c[0]),
                    Name = Uri.UnescapeDataString(c[1]),
                    Kind = Uri.UnescapeDataString(c[2]),
                    Selectable = c[3] == "1",
                    Coop = c[4] == "1"
                });
            }
            return rows;
        }
    }
}
