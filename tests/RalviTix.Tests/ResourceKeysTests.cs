/*
 * Locates the src folder once and reads the sources from disk at run time. The first test scans
 * every C# file with regular expressions and a small bracket-aware argument splitter (Args),
 * collects each literal resource key and the placeholder names its callers supply, and compares
 * them with the entries in the .resw XML. The second test pairs each case of the generated Connect
 * switch with the XAML element that has the same x:ConnectionId.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RalviTix.Tests;

/// <summary>
/// The strings file and the view checked against the sources that use them: every key that
/// Loc.Get / GetEnglish / Format reads is in Strings/en-US/Resources.resw with the placeholders its
/// callers fill, and MainWindow.xaml carries every element that MainWindow.g.i.cs Connect() names.
/// </summary>
public class ResourceKeysTests
{
    /// <summary>
    /// Resolved when the class is first used. If no src/RalviTix.csproj is found, the exception
    /// inside FindSrc surfaces as a TypeInitializationException in every test.
    /// </summary>
    private static readonly string Src = FindSrc();

    private static string FindSrc()
    {
        // Walks up from the test output folder until a parent has src/RalviTix.csproj.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "RalviTix.csproj")))
                return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src/RalviTix.csproj not found above the test folder");
    }

    /// <summary>Top-level arguments of the call whose '(' is at <paramref name="open"/>.</summary>
    private static List<string> Args(string s, int open)
    {
        // Scanning starts on the '(' itself, so the first opening bracket sets depth to 1. Commas
        // at that depth end an argument, and the bracket that brings depth back to 0 ends the last
        // one. For example, for (“K”, new FormatArg("n", x)) it returns "K" with its quotes and
        // new FormatArg("n", x).
        var args = new List<string>();
        int depth = 0, start = open + 1;
        for (int i = open; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || c == '\'')
            {
                // Quoted text is skipped up to its closing quote, and a backslash skips the
                // character after it, so commas and brackets inside literals do not count.
                for (i++; i < s.Length && s[i] != c; i++)
                    if (s[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                if (--depth == 0) { args.Add(s[start..i].Trim()); return args; }
            }
            else if (c == ',' && depth == 1) { args.Add(s[start..i].Trim()); start = i + 1; }
        }
        // Reached only when the brackets never balance. It returns whatever arguments were
        // complete by then.
        return args;
    }

    /// <summary>Each key read through Loc, with the placeholders its callers fill (null: not a format).</summary>
    private static Dictionary<string, HashSet<string>?> UsedKeys()
    {
        var used = new Dictionary<string, HashSet<string>?>();
        // The first non-null placeholder set recorded for a key is kept. A null entry (a plain
        // lookup) is replaced when a later call gives the same key placeholders.
        void Use(string key, HashSet<string>? placeholders)
        {
            if (!used.TryGetValue(key, out var had) || had == null) used[key] = placeholders;
        }
        foreach (var file in Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories))
        {
            var sep = Path.DirectorySeparatorChar;
            // Generated copies under obj and bin are skipped.
            if (file.Contains($"{sep}obj{sep}") || file.Contains($"{sep}bin{sep}")) continue;
            var s = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(s, @"\bLoc\.(Get|GetEnglish|Format)\s*\("))
            {
                // The regex match ends on the '(', so m.Index + m.Length - 1 is its position.
                var a = Args(s, m.Index + m.Length - 1);
                var key = Regex.Match(a[0], "^\"(.*)\"$");
                if (!key.Success) continue;   // a key passed through a variable (none in the first commit)
                HashSet<string>? ph = null;
                // Format is always treated as a format. Get and GetEnglish count as one only when
                // they get arguments after the key. Each argument is named by its FormatArg name
                // or else by its 0-based position after the key, so Loc.Get("K", a, b) gives {0,
                // 1}.
                if (m.Groups[1].Value == "Format" || a.Count > 1)
                    ph = a.Skip(1).Select((x, i) => Regex.Match(x, "^new FormatArg\\(\"(\\w+)\"") is { Success: true } n
                        ? n.Groups[1].Value : i.ToString()).ToHashSet();
                Use(key.Groups[1].Value, ph);
            }
            // string.Format(Loc.Get("key"), a, b): the key is a format string with {0} and {1}.
            foreach (Match m in Regex.Matches(s, @"\bstring\.Format\s*\("))
            {
                var a = Args(s, m.Index + m.Length - 1);
                // These entries overwrite anything recorded earlier. Positions run 0 to Count-2
                // because the first argument is the format itself: string.Format(Loc.Get("K"), a,
                // b) has Count 3 and gives {0, 1}.
                foreach (Match k in Regex.Matches(a[0], @"\bLoc\.Get\s*\(\s*""([^""]*)""\s*\)"))
                    used[k.Groups[1].Value] = Enumerable.Range(0, a.Count - 1).Select(i => i.ToString()).ToHashSet();
            }
        }
        return used;
    }

    [Fact]
    public void EveryLocKeyIsInTheStringsFileWithItsCallersPlaceholders()
    {
        // PRI resource names are case-insensitive ("Ok" and "OK" are one resource).
        var resw = XDocument.Load(Path.Combine(Src, "Strings", "en-US", "Resources.resw")).Root!
            .Elements("data").ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!,
                StringComparer.OrdinalIgnoreCase);
        var used = UsedKeys();
        // A low key count means the scan silently found nothing, and a missing-key check over an
        // empty set would pass for that reason alone.
        Assert.True(used.Count > 600, $"only {used.Count} keys found: the scan of src/ is broken");

        var missing = used.Keys.Where(k => !resw.ContainsKey(k)).ToList();
        Assert.True(missing.Count == 0, "missing from Resources.resw: " + string.Join(", ", missing));

        // Placeholders are read from the resw value as {word} and compared as sets. A key used as
        // a plain lookup (null) must have none, so "{0} of {1}" fits callers that supply {0, 1}
        // but not a plain Get.
        var wrong = used.Where(u => !Regex.Matches(resw[u.Key], @"\{(\w+)\}").Select(m => m.Groups[1].Value)
                .ToHashSet().SetEquals(u.Value ?? []))
            .Select(u => $"{u.Key} = \"{resw[u.Key]}\" (callers fill {{{string.Join("},{", u.Value ?? [])}}})").ToList();
        Assert.True(wrong.Count == 0, "placeholders differ from the callers': " + string.Join("; ", wrong));
    }

    [Fact]
    public void TheViewCarriesEveryConnectElementOnceWithItsTypeNameAndEvents()
    {
        // The connect namespace holds one attribute per event hookup, named for the event and
        // valued with the handler.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml", connect = "urn:ralvitix:connect";
        var view = XDocument.Load(Path.Combine(Src, "MainWindow.xaml")).Descendants()
            .Where(e => e.Attribute(x + "ConnectionId") != null)
            .GroupBy(e => (int)e.Attribute(x + "ConnectionId")!).ToList();
        // Duplicated ids are reported here first, because Single in the next statement would
        // otherwise throw without naming them.
        Assert.Empty(view.Where(g => g.Count() > 1).Select(g => g.Key));

        var byId = view.ToDictionary(g => g.Key, g => g.Single());
        var gi = File.ReadAllText(Path.Combine(Src, "MainWindow.g.i.cs"));
        // Singleline lets .*? span the case body's lines up to its first break;.
        var cases = Regex.Matches(gi, @"case (\d+):(.*?)break;", RegexOptions.Singleline);
        Assert.True(cases.Count > 200);
        foreach (Match c in cases)
        {
            int id = int.Parse(c.Groups[1].Value);
            // Remove both checks that the id exists and marks it as used, so whatever is left
            // after the loop is in the view but never connected.
            Assert.True(byId.Remove(id, out var el), $"connection id {id} is not in the view");
            // The element type is the last segment of the As<global::…> type argument. A case that
            // assigns no field gives an empty name, which must match an element without x:Name.
            var type = Regex.Match(c.Groups[2].Value, @"As<global::[\w.]+\.(\w+)>").Groups[1].Value;
            var name = Regex.Match(c.Groups[2].Value, @"this\.(\w+) =").Groups[1].Value;
            Assert.Equal((type, name), (el!.Name.LocalName, (string?)el.Attribute(x + "Name") ?? ""));
            // Each hookup becomes "Event=Handler" and is compared, sorted, with the element's
            // connect attributes written the same way.
            var events = Regex.Matches(c.Groups[2].Value, @"\)\.(\w+) \+= this\.(\w+)").Select(m => $"{m.Groups[1]}={m.Groups[2]}");
            Assert.Equal(events.Order(), el.Attributes().Where(a => a.Name.Namespace == connect)
                .Select(a => $"{a.Name.LocalName}={a.Value}").Order());
        }
        Assert.Empty(byId.Keys);   // no id the code does not connect
    }
}
