/*
 * Finds installed Steam games by locating Steam install folders and reading their library lists
 * and app manifests. ScanAsync gathers candidate install folders with FindSteamRoots. It uses
 * registry values, uninstall entries named Steam and the Program Files folders, and if any exist
 * it runs ScanRoots on a worker thread. ScanRoots calls ScanFromRoot for each folder and keeps the
 * first game found per full install path. ScanFromRoot parses steamapps/libraryfolders.vdf with
 * ValveKeyValues to find extra libraries, reads each appmanifest_*.acf, and drops incomplete, junk
 * or missing entries. A failure on one file or folder is logged as a warning and the scan goes on.
 */
using FrameGenManagerNext.Core.Features.Library;
using FrameGenManagerNext.Domain.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace FrameGenManagerNext.Infrastructure.Library;

/// <summary>
/// Steam库扫描器（基于libraryfolders.vdf与app_state）。
/// </summary>
public sealed class SteamGameScanner : IGameScanner
{
    /// <summary>
    /// Exact names of Steam entries that are tools or runtimes rather than games, matched ignoring
    /// case after IsJunk trims the name; versioned variants are caught by the prefix rules in
    /// IsJunk.
    /// </summary>
    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Steamworks Common Redistributables",
        "SteamVR",
        "SteamVR Beta",
        "Proton Experimental",
        "Proton Hotfix",
        "Proton - Experimental",
        "Steam Linux Runtime"
    };

    private readonly ILogger<SteamGameScanner> _logger;

    public SteamGameScanner(ILogger<SteamGameScanner> logger)
    {
        _logger = logger;
    }

    public LauncherKind Launcher => LauncherKind.Steam;

    /// <summary>
    /// With no Steam folder found it returns a completed empty list without starting a thread; the
    /// token can only stop the work before it starts, since ScanRoots never checks it.
    /// </summary>
    public Task<IReadOnlyList<GameCandidate>> ScanAsync(CancellationToken cancellationToken)
    {
        var roots = FindSteamRoots();
        if (roots.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<GameCandidate>>([]);
        }

        return Task.Run<IReadOnlyList<GameCandidate>>(() => ScanRoots(roots), cancellationToken);
    }

    /// <summary>
    /// The root itself is always scanned as a library, followed by every library the vdf lists;
    /// each library's steamapps folder is searched for manifests and the result is sorted by name
    /// in the current culture ignoring case.
    /// </summary>
    public IReadOnlyList<GameCandidate> ScanFromRoot(string steamRoot)
    {
        var games = new List<GameCandidate>();
        // Full install paths already added, so one folder reached through two library entries (for
        // example the root listed again in the vdf) yields only the first candidate.
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var libraryRoots = new List<string> { steamRoot };

        var libraryFile = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libraryFile))
        {
            try
            {
                var document = ValveKeyValues.Parse(File.ReadAllText(libraryFile));
                // FindStringValues searches the whole tree, so the nested layout "libraryfolders"
                // > "0" > "path" is found without knowing the depth.
                var paths = document.FindStringValues("path").ToList();
                // When no "path" value is found anywhere, entries with all-digit keys and string
                // values at the top level or one level down (the old layout nests them in
                // "LibraryFolders") are taken as library paths, e.g. "0" "D:\\Games".
                if (paths.Count == 0)
                {
                    paths.AddRange(document.Values.Concat(document.Values.Values.OfType<ValveKeyValues>().SelectMany(child => child.Values))
                        .Where(pair => pair.Key.All(char.IsAsciiDigit) && pair.Value is string)
                        .Select(pair => (string)pair.Value));
                }

                libraryRoots.AddRange(paths);
            }
            catch (Exception ex)
            {
                // An unreadable or malformed vdf is not fatal: the scan continues with the root as
                // its only library.
                _logger.LogWarning(ex, "Could not parse Steam libraryfolders.vdf");
            }
        }

        // Blank paths are dropped, the rest are normalised with TryGetFullPath (rejected paths
        // become null and are removed by OfType), then duplicates are removed ignoring case, so
        // C:\Steam and c:\steam are scanned once.
        foreach (var libraryRoot in libraryRoots
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Select(TryGetFullPath)
                     .OfType<string>()
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var steamApps = Path.Combine(libraryRoot, "steamapps");
            // A library without a steamapps folder is skipped silently.
            if (!Directory.Exists(steamApps))
            {
                continue;
            }

            try
            {
                foreach (var manifest in Directory.EnumerateFiles(steamApps, "appmanifest_*.acf"))
                {
                    // Each manifest has its own try block, so a malformed manifest skips only that
                    // app and the rest of the library is still read.
                    try
                    {
                        var state = ReadAppState(manifest);
                        if (state is null)
                        {
                            continue;
                        }

                        // The appid may be null and is passed on as is; only name and installdir
                        // are required.
                        var appId = GetString(state, "appid");
                        var name = GetString(state, "name");
                        var installDirName = GetString(state, "installdir");
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(installDirName))
                        {
                            continue;
                        }

                        // Junk entries are dropped before any disk check, so runtimes and
                        // redistributables never reach the result.
                        if (IsJunk(name))
                        {
                            continue;
                        }

                        // The install folder is always steamapps/common/<installdir> inside the
                        // same library as the manifest; a manifest whose folder does not exist is
                        // skipped.
                        var installDir = Path.Combine(steamApps, "common", installDirName);
                        // HashSet.Add returns false for a repeat, so a second manifest pointing at
                        // an already added folder is skipped and the first one found wins.
                        if (!Directory.Exists(installDir) || !seenDirectories.Add(Path.GetFullPath(installDir)))
                        {
                            continue;
                        }

                        games.Add(new GameCandidate(name, installDir, LauncherKind.Steam, appId));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not parse Steam manifest {Manifest}", manifest);
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers a failure to list the steamapps folder itself; the
                // remaining libraries are still scanned.
                _logger.LogWarning(ex, "Could not enumerate Steam apps in {Root}", steamApps);
            }
        }

        return games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Several roots may share the same libraries, so games are keyed by full install path ignoring
    /// case and TryAdd keeps the candidate from the earliest root; the merged values are sorted
    /// again by name.
    /// </summary>
    public IReadOnlyList<GameCandidate> ScanRoots(IReadOnlyList<string> roots)
    {
        var games = new Dictionary<string, GameCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            foreach (var game in ScanFromRoot(root))
            {
                var key = Path.GetFullPath(game.InstallDirectory);
                games.TryAdd(key, game);
            }
        }

        return games.Values
            .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Manifests normally wrap their fields in an "AppState" object; when that key is missing or
    /// holds a string, the top level is used instead. Read and parse errors propagate to the
    /// per-manifest catch.
    /// </summary>
    private static ValveKeyValues? ReadAppState(string manifestPath)
    {
        var document = ValveKeyValues.Parse(File.ReadAllText(manifestPath));
        return document.Values.TryGetValue("AppState", out var value)
               && value is ValveKeyValues appState
            ? appState
            : document;
    }

    /// <summary>
    /// Returns null when the key is absent or when its value is a nested object rather than a
    /// string.
    /// </summary>
    private static string? GetString(ValveKeyValues values, string key)
    {
        return values.Values.TryGetValue(key, out var value) ? value as string : null;
    }

    /// <summary>
    /// Examples: "Proton 8.0" is junk because the character at index 7, right after "Proton ", is
    /// the digit 8, while "Proton GE" is kept; "Steam Linux Runtime 3.0" matches the prefix rule.
    /// </summary>
    private static bool IsJunk(string name)
    {
        var trimmed = name.Trim();
        if (JunkNames.Contains(trimmed))
        {
            return true;
        }

        if (trimmed.StartsWith("Steam Linux Runtime ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return trimmed.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase)
               && trimmed.Length > 7
               && char.IsAsciiDigit(trimmed[7]);
    }

    /// <summary>
    /// Candidates are gathered in a fixed order: current-user SteamPath, the 32-bit and native
    /// machine InstallPath, the folder of SteamExe, uninstall entries, then the two Program Files
    /// folders. Only existing folders are added, already normalised by GetFullPath, and Distinct
    /// keeps each path's first position ignoring case.
    /// </summary>
    private static List<string> FindSteamRoots()
    {
        var roots = new List<string>();

        AddIfDirectory(roots, ReadRegistryString(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"));
        AddIfDirectory(roots, ReadRegistryString(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
        AddIfDirectory(roots, ReadRegistryString(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"));

        var steamExe = ReadRegistryString(Registry.CurrentUser, @"Software\Valve\Steam", "SteamExe");
        if (!string.IsNullOrWhiteSpace(steamExe))
        {
            AddIfDirectory(roots, Path.GetDirectoryName(steamExe));
        }

        // Only the machine hive is searched for uninstall entries, in both the native and
        // WOW6432Node views.
        foreach (var hive in new[] { Registry.LocalMachine })
        {
            foreach (var uninstallPath in new[]
                     {
                         @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                         @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                     })
            {
                AddSteamUninstallRoots(roots, hive, uninstallPath);
            }
        }

        AddIfDirectory(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        AddIfDirectory(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));

        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An uninstall entry counts only when its trimmed DisplayName is "Steam" ignoring case and its
    /// non-blank InstallLocation holds a steamapps folder or steam.exe; an IO or access error stops
    /// the search of this key quietly, keeping roots already added.
    /// </summary>
    private static void AddSteamUninstallRoots(List<string> roots, RegistryKey hive, string uninstallPath)
    {
        try
        {
            using var key = hive.OpenSubKey(uninstallPath);
            if (key is null)
            {
                return;
            }

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                // OpenSubKey returns null when the entry cannot be found, hence the
                // null-conditional reads below.
                using var subKey = key.OpenSubKey(subKeyName);
                var displayName = subKey?.GetValue("DisplayName") as string;
                if (!string.Equals(displayName?.Trim(), "Steam", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (subKey?.GetValue("InstallLocation") is not string installLocation ||
                    string.IsNullOrWhiteSpace(installLocation))
                {
                    continue;
                }

                if (Directory.Exists(Path.Combine(installLocation, "steamapps")) ||
                    File.Exists(Path.Combine(installLocation, "steam.exe")))
                {
                    AddIfDirectory(roots, installLocation);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string (a DWORD, for
    /// instance), or when reading fails with an IO or access error; other exception types are not
    /// caught.
    /// </summary>
    private static string? ReadRegistryString(RegistryKey hive, string path, string valueName)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores the normalised path, not the input, so later case-insensitive de-duplication compares
    /// like with like.
    /// </summary>
    private static void AddIfDirectory(List<string> roots, string? path)
    {
        var fullPath = TryGetFullPath(path);
        if (fullPath is not null && Directory.Exists(fullPath))
        {
            roots.Add(fullPath);
        }
    }

    /// <summary>
    /// Blank input and paths that GetFullPath rejects yield null instead of throwing, so callers
    /// filter with a simple null check.
    /// </summary>
    private static string? TryGetFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}

/// <summary>
/// Valve KeyValues/VDF 文本解析器。
/// </summary>
public sealed class ValveKeyValues
{
    /// <summary>
    /// Built by the parser with case-insensitive keys; each value is either a string or a nested
    /// ValveKeyValues.
    /// </summary>
    private readonly Dictionary<string, object> _values;

    private ValveKeyValues(Dictionary<string, object> values)
    {
        _values = values;
    }

    /// <summary>
    /// 已解析的值；子对象为 <see cref="ValveKeyValues"/>。
    /// </summary>
    public IReadOnlyDictionary<string, object> Values => _values;

    /// <summary>
    /// The whole text is read as one root object without braces; empty text gives an empty object,
    /// while a stray closing brace, an unclosed object, an unterminated string or a key with no
    /// value throws FormatException.
    /// </summary>
    public static ValveKeyValues Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var parser = new Parser(text);
        return new ValveKeyValues(parser.ParseObject(isRoot: true));
    }

    public IEnumerable<string> FindStringValues(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return FindStringValues(_values, key);
    }

    /// <summary>
    /// Depth-first in dictionary order, yielding lazily: string values match by key ignoring case,
    /// nested objects are searched whatever their own key, and a key naming an object is never
    /// itself returned. Example: "libraryfolders" { "0" { "path" "C:\\Steam" } } yields C:\Steam.
    /// </summary>
    private static IEnumerable<string> FindStringValues(Dictionary<string, object> values, string key)
    {
        foreach (var pair in values)
        {
            if (pair.Value is string text)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    yield return text;
                }

                continue;
            }

            if (pair.Value is ValveKeyValues child)
            {
                foreach (var value in FindStringValues(child._values, key))
                {
                    yield return value;
                }
            }
        }
    }

    /// <summary>
    /// Single-use cursor over the text; all methods share _index, which only moves forward, so each
    /// call continues where the last one stopped.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        private int _index;

        public Parser(string text)
        {
            _text = text;
        }

        /// <summary>
        /// A key followed by '{' opens a child object, otherwise the next token is its string
        /// value. A repeated key overwrites the earlier value, so "a" "1" "a" { } leaves "a" as an
        /// empty object.
        /// </summary>
        public Dictionary<string, object> ParseObject(bool isRoot)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                SkipTrivia();
                if (_index >= _text.Length)
                {
                    if (isRoot)
                    {
                        return values;
                    }

                    throw new FormatException("Unexpected end of VDF object.");
                }

                // The root has no opening brace, so a '}' there has nothing to close; a nested
                // object consumes its brace and returns to its parent.
                if (_text[_index] == '}')
                {
                    if (isRoot)
                    {
                        throw new FormatException("Unexpected closing brace.");
                    }

                    _index++;
                    return values;
                }

                var key = ReadToken();
                SkipTrivia();
                if (_index < _text.Length && _text[_index] == '{')
                {
                    _index++;
                    values[key] = new ValveKeyValues(ParseObject(isRoot: false));
                }
                else
                {
                    values[key] = ReadToken();
                }
            }
        }

        /// <summary>
        /// Quoted tokens may hold spaces and braces; unquoted ones end at whitespace or a brace, so
        /// key{ splits into the key and an object.
        /// </summary>
        private string ReadToken()
        {
            SkipTrivia();
            if (_index >= _text.Length)
            {
                throw new FormatException("Unexpected end of VDF token.");
            }

            if (_text[_index] == '"')
            {
                return ReadQuoted();
            }

            var start = _index;
            while (_index < _text.Length && !char.IsWhiteSpace(_text[_index]) && _text[_index] is not ('{' or '}'))
            {
                _index++;
            }

            // Reached only when the token position holds a brace, for example "key" } where a
            // value was expected.
            if (start == _index)
            {
                throw new FormatException("Empty VDF token.");
            }

            return _text[start.._index];
        }

        /// <summary>
        /// Entered with _index on the opening quote. \n, \t, \\ and \" are translated; any other
        /// escaped character is kept without its backslash, so \q gives q, and a backslash as the
        /// final character is kept and then fails as unterminated.
        /// </summary>
        private string ReadQuoted()
        {
            _index++;
            var builder = new System.Text.StringBuilder();
            while (_index < _text.Length)
            {
                var ch = _text[_index++];
                if (ch == '"')
                {
                    return builder.ToString();
                }

                if (ch == '\\' && _index < _text.Length)
                {
                    var escaped = _text[_index++];
                    builder.Append(escaped switch
                    {
                        'n' => '\n',
                        't' => '\t',
                        '\\' => '\\',
                        '"' => '"',
                        _ => escaped
                    });
                    continue;
                }

                builder.Append(ch);
            }

            throw new FormatException("Unterminated VDF string.");
        }

        /// <summary>
        /// Skips whitespace and // comments up to the line break, which the next pass consumes as
        /// whitespace; there are no block comments.
        /// </summary>
        private void SkipTrivia()
        {
            while (_index < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_index]))
                {
                    _index++;
                    continue;
                }

                if (_text[_index] == '/' && _index + 1 < _text.Length && _text[_index + 1] == '/')
                {
                    _index += 2;
                    while (_index < _text.Length && _text[_index] is not ('\r' or '\n'))
                    {
                        _index++;
                    }

                    continue;
                }

                break;
            }
        }
    }
}
