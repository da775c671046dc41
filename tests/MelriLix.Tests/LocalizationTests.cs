using System.Globalization;
using System.Text.RegularExpressions;
using MelriLix.Core.Localization;
using Newtonsoft.Json;

namespace MelriLix.Tests;

// La langue est un état statique : ces tests ne tournent pas en parallèle avec les autres.
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public class LocalizationCollection { }

[Collection(nameof(LocalizationTests))]
public class LocalizationTests
{
    [Fact]
    public void EveryKeyOfTheCodeHasAFrenchAndEnglishStringTakingTheCallersArguments()
    {
        var keys = ReadKeysFromCode();
        Assert.True(keys.Count > 200, $"Seulement {keys.Count} clés lues dans le code");

        try
        {
            foreach (var culture in new[] { "fr-FR", "en-US" })
            {
                // Get retombe sur fr-FR quand une clé manque : la table de la langue est donc lue aussi.
                var table = ReadTable(culture);
                LocalizationService.SetLanguage(culture);

                foreach (var (key, argCounts) in keys)
                {
                    var text = LocalizationService.Get(key);
                    Assert.True(table.ContainsKey(key) && text != key, $"{culture} : pas de texte pour {key}");
                    Assert.True(argCounts.Count <= 1, $"{key} : appelée avec {string.Join("/", argCounts)} arguments");

                    // Une clé lue par Get seul ne prend aucun argument.
                    var n = argCounts.SingleOrDefault();
                    var args = Enumerable.Range(0, n).Select(i => (object)i).ToArray();
                    var error = Record.Exception(() => string.Format(CultureInfo.InvariantCulture, text, args));
                    Assert.True(error == null, $"{culture} : {key} : {error?.Message}");
                    var used = Regex.Matches(text, @"(?<!\{)\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
                    Assert.True(used.SequenceEqual(Enumerable.Range(0, n)), $"{culture} : {key} doit utiliser {{0}}..{{{n - 1}}} : {text}");
                }
            }
        }
        finally
        {
            LocalizationService.SetLanguage("fr-FR");
        }
    }

    /// <summary>Clés des appels LocalizationService.Get/Format("Clé", ...) du code, avec le nombre d'arguments passés à Format.</summary>
    private static Dictionary<string, HashSet<int>> ReadKeysFromCode()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root != null && !File.Exists(Path.Combine(root.FullName, "MelriLix.sln")))
            root = root.Parent;
        Assert.NotNull(root);

        var call = new Regex(@"LocalizationService\s*\.\s*(Get|Format)\s*\(\s*""(\w+)""");
        var keys = new Dictionary<string, HashSet<int>>();
        foreach (var file in Directory.EnumerateFiles(root!.FullName, "*.cs", SearchOption.AllDirectories))
        {
            var folders = Path.GetRelativePath(root.FullName, file).Split(Path.DirectorySeparatorChar);
            if (folders.Any(f => f is "bin" or "obj" or "tests" or ".git"))
                continue;

            var code = File.ReadAllText(file);
            foreach (Match m in call.Matches(code))
            {
                var key = m.Groups[2].Value;
                if (!keys.TryGetValue(key, out var counts))
                    keys[key] = counts = new HashSet<int>();
                if (m.Groups[1].Value == "Format")
                    counts.Add(CountArguments(code, m.Index + m.Length));
            }
        }
        return keys;
    }

    /// <summary>Compte les arguments de premier niveau qui suivent la clé, jusqu'à la parenthèse fermante de l'appel.</summary>
    private static int CountArguments(string code, int i)
    {
        int depth = 0, args = 0;
        for (; ; i++)
        {
            var c = code[i];
            if (c is '"' or '\'')
            {
                for (i++; code[i] != c; i++)
                    if (code[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                if (depth-- == 0) return args;
            }
            else if (c == ',' && depth == 0) args++;
        }
    }

    private static Dictionary<string, string> ReadTable(string culture)
    {
        using var stream = typeof(LocalizationService).Assembly
            .GetManifestResourceStream($"MelriLix.Core.Localization.Strings.{culture}.json");
        Assert.NotNull(stream);
        using var reader = new StreamReader(stream!);
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())!;
    }
}
