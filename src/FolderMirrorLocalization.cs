/*
 * Reads "*.lng" files from one directory into language packs and looks up display strings in the
 * selected pack. Reload rebuilds the list, picks a default pack and then reapplies the language
 * that was selected before. SetLanguage switches among the loaded packs. Get looks in the current
 * pack, then the default pack, and otherwise uses the key itself as the text. Until Reload finds
 * at least one pack, Get returns keys unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FolderMirror;

internal sealed class FolderMirrorLanguagePack
{
    public FolderMirrorLanguagePack(string code, string name, string filePath, IReadOnlyDictionary<string, string> strings)
    {
        Code = code;
        Name = name;
        FilePath = filePath;
        Strings = strings;
    }

    public string Code { get; }
    public string Name { get; }
    public string FilePath { get; }
    public IReadOnlyDictionary<string, string> Strings { get; }

    public override string ToString() => Name;
}

internal sealed class FolderMirrorLocalization
{
    private const string DefaultLanguageCode = "EN";
    private readonly string languageDirectory;
    private readonly List<FolderMirrorLanguagePack> languages = new();
    private FolderMirrorLanguagePack? currentLanguage;
    private FolderMirrorLanguagePack? defaultLanguage;

    public FolderMirrorLocalization(string languageDirectory)
    {
        this.languageDirectory = languageDirectory;
    }

    public IReadOnlyList<FolderMirrorLanguagePack> Languages => languages;
    /// <summary>
    /// Falls back from the current pack to the default pack, then to "EN" when nothing is loaded,
    /// so it never returns null.
    /// </summary>
    public string CurrentLanguageCode => currentLanguage?.Code ?? defaultLanguage?.Code ?? DefaultLanguageCode;

    public void Reload()
    {
        // Captured before clearing so the same language can be reselected afterwards. If that code
        // is gone, SetLanguage falls back to the default pack.
        var selectedCode = CurrentLanguageCode;
        languages.Clear();
        currentLanguage = null;
        defaultLanguage = null;

        // Any directory or enumeration failure keeps the packs added so far, and sorting and
        // default selection still run.
        try
        {
            if (!Directory.Exists(languageDirectory))
                return;

            foreach (var filePath in Directory.GetFiles(languageDirectory, "*.lng", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var pack = TryLoadLanguagePack(filePath);
                // Files are visited in case-insensitive path order, so the first file claiming a
                // code wins. For example, "a.lng" and "b.lng" that both declare LanguageCode=DE
                // keep only "a.lng".
                if (pack == null || languages.Any(x => string.Equals(x.Code, pack.Code, StringComparison.OrdinalIgnoreCase)))
                    continue;

                languages.Add(pack);
            }
        }
        catch
        {
        }

        // Puts the "EN" pack first and orders the rest by display name in the current culture.
        languages.Sort((left, right) =>
        {
            var leftDefault = string.Equals(left.Code, DefaultLanguageCode, StringComparison.OrdinalIgnoreCase);
            var rightDefault = string.Equals(right.Code, DefaultLanguageCode, StringComparison.OrdinalIgnoreCase);
            if (leftDefault != rightDefault)
                return leftDefault ? -1 : 1;

            return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
        });

        // Prefers the "EN" pack and otherwise takes the first sorted pack. It stays null only when
        // no pack loaded.
        defaultLanguage = languages.FirstOrDefault(x => string.Equals(x.Code, DefaultLanguageCode, StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault();
        SetLanguage(selectedCode);
    }

    public bool SetLanguage(string? languageCode)
    {
        FolderMirrorLanguagePack? selected = null;
        if (!string.IsNullOrWhiteSpace(languageCode))
            selected = languages.FirstOrDefault(x => string.Equals(x.Code, languageCode, StringComparison.OrdinalIgnoreCase));
        // A blank or unknown code selects the default pack. The result is false only when no packs
        // are loaded, which leaves currentLanguage unchanged.
        selected ??= defaultLanguage;
        if (selected == null)
            return false;

        currentLanguage = selected;
        return true;
    }

    public string Get(string key, params object[] args)
    {
        var format = key;
        if (currentLanguage != null && currentLanguage.Strings.TryGetValue(key, out var localizedFormat))
            format = localizedFormat;
        else if (defaultLanguage != null && defaultLanguage.Strings.TryGetValue(key, out var defaultFormat))
            format = defaultFormat;

        // Without arguments the template is returned as is, so literal braces in the text cannot
        // throw.
        if (args.Length == 0)
            return format;

        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A malformed template or too few arguments yields the raw template instead of an
            // exception.
            return format;
        }
    }

    private static FolderMirrorLanguagePack? TryLoadLanguagePack(string filePath)
    {
        try
        {
            // The file name gives the initial code, which a LanguageCode entry can override. The
            // name falls back to the code.
            var code = Path.GetFileNameWithoutExtension(filePath).Trim();
            var name = code;
            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawLine in File.ReadAllLines(filePath, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal))
                    continue;

                // The line is split at the first '=', so values may contain '='. A line with
                // nothing before '=' is skipped, and a whitespace-only key is dropped further
                // down.
                var separatorIndex = rawLine.IndexOf('=');
                if (separatorIndex <= 0)
                    continue;

                var key = rawLine[..separatorIndex].Trim();
                var value = Unescape(rawLine[(separatorIndex + 1)..].Trim());
                if (string.Equals(key, "LanguageCode", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        code = value.Trim();
                    continue;
                }

                if (string.Equals(key, "LanguageName", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        name = value.Trim();
                    continue;
                }

                if (string.IsNullOrWhiteSpace(key))
                    continue;

                // Keys compare case-insensitively, and a later duplicate overwrites an earlier
                // one.
                strings[key] = value;
            }

            if (string.IsNullOrWhiteSpace(code))
                return null;

            if (string.IsNullOrWhiteSpace(name))
                name = code;

            // The code is upper-cased, so "de" and "DE" count as the same language.
            return new FolderMirrorLanguagePack(code.ToUpperInvariant(), name, filePath, strings);
        }
        catch
        {
            return null;
        }
    }

    private static string Unescape(string value)
    {
        // Turns the two-character sequences \r, \n and \t written in a file into real control
        // characters, so "A\nB" becomes two lines.
        return value
            .Replace("\\r", "\r", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\t", "\t", StringComparison.Ordinal);
    }
}
