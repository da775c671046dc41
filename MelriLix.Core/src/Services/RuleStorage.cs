using System;
using System.Collections.Generic;
using System.IO;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Stores user rules as a JSON array in one file. Load validates the whole array and throws on
    /// any schema error rather than returning a partial list.
    /// </summary>
    public class RuleStorage : IRuleStorage
    {
        /// <summary>
        /// Types de règles valides. Correspond exactement aux noms du enum RuleType.
        /// </summary>
        private static readonly HashSet<string> ValidRuleTypes = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "Quantitative", "QC" };

        /// <summary>
        /// Valeurs de sévérité valides.
        /// </summary>
        private static readonly HashSet<string> ValidSeverities = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "Blocking", "Warning", "Info" };

        private readonly string _filePath;

        public RuleStorage()
        {
            // ApplicationData is the roaming profile folder, not the local one, despite the
            // variable name.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var configFolder = Path.Combine(localAppData, "MelriLix", "Config");
            // CreateDirectory does nothing if the folder already exists, so constructing the
            // storage repeatedly is harmless.
            Directory.CreateDirectory(configFolder);

            _filePath = Path.Combine(configFolder, "UserRules.json");
        }

        /// <summary>
        /// A null, empty or whitespace path falls back to the same default file as the
        /// parameterless constructor.
        /// </summary>
        public RuleStorage(string filePath)
        {
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                _filePath = filePath;
                var dir = Path.GetDirectoryName(_filePath);
                // A bare file name gives an empty directory, meaning the current directory, and
                // CreateDirectory would throw on it, so it is skipped.
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var configFolder = Path.Combine(localAppData, "MelriLix", "Config");
                Directory.CreateDirectory(configFolder);
                _filePath = Path.Combine(configFolder, "UserRules.json");
            }
        }

        public string FilePath => _filePath;

        public List<RuleDefinition> Load()
        {
            // A missing file means no rules yet, so it is not treated as an error; only unreadable
            // or malformed content throws.
            if (!File.Exists(_filePath))
            {
                return new List<RuleDefinition>();
            }

            string json;
            try
            {
                json = File.ReadAllText(_filePath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Impossible de lire le fichier de règles : {_filePath}", ex);
            }

            // Parser en JToken — résiste au BOM UTF-8
            // Si le JSON est malformé, on lève une erreur explicite au lieu de
            // retourner une liste vide (qui désactiverait silencieusement tous les checks).
            JArray array;
            try
            {
                var token = JToken.Parse(json);
                // A top-level object or scalar is rejected here, because ToObject on a non-array
                // would not give a rule list.
                if (token.Type != JTokenType.Array)
                {
                    throw new InvalidOperationException(
                        $"Le fichier de règles doit contenir un tableau JSON ([ ... ]) : {_filePath}");
                }
                array = (JArray)token;
            }
            catch (JsonReaderException jex)
            {
                // Only parse errors are wrapped; the InvalidOperationException thrown just above
                // is not a JsonReaderException and propagates as is.
                throw new InvalidOperationException(
                    $"Le fichier de règles n'est pas un JSON valide ({_filePath}) : {jex.Message}", jex);
            }

            // Validation du schéma avant désérialisation
            ValidateRuleArray(array, _filePath);

            // Validation runs before this conversion, so every item is already an object with a
            // RuleId, RuleType and Category.
            return array.ToObject<List<RuleDefinition>>() ?? new List<RuleDefinition>();
        }

        /// <summary>
        /// Valide chaque entrée du tableau de règles avant désérialisation.
        /// Lance InvalidOperationException listant toutes les erreurs si le schéma est invalide.
        ///
        /// Vérifie que :
        ///   - chaque élément est un objet JSON
        ///   - la propriété RuleId est présente et non-vide
        ///   - la propriété RuleType est dans {Quantitative, QC} (PascalCase)
        ///   - la propriété Category est présente et non-vide
        ///   - la propriété Severity (si présente) est dans {Blocking, Warning, Info}
        /// </summary>
        private static void ValidateRuleArray(JArray array, string filePath)
        {
            // Errors are collected across all items so one exception reports every problem, e.g.
            // three bad rules give "3 erreur(s)".
            var errors = new List<string>();

            for (int i = 0; i < array.Count; i++)
            {
                var item = array[i] as JObject;
                if (item == null)
                {
                    errors.Add($"Règle [{i}] : l'élément doit être un objet JSON.");
                    // A non-object item cannot be inspected further, so its other checks are
                    // skipped.
                    continue;
                }

                // RuleId — requis, non-vide
                string ruleId = item["RuleId"]?.Value<string>();
                // Value<string> throws on a property whose value is an object or array; that
                // exception is not caught in Load.
                if (string.IsNullOrWhiteSpace(ruleId))
                {
                    errors.Add($"Règle [{i}] : propriété 'RuleId' manquante ou vide.");
                }

                // RuleType — requis, dans l'enum
                string ruleType = item["RuleType"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(ruleType))
                {
                    errors.Add($"Règle [{i}] (ID={ruleId ?? "?"}) : propriété 'RuleType' manquante.");
                }
                else if (!ValidRuleTypes.Contains(ruleType))
                {
                    errors.Add($"Règle [{i}] (ID={ruleId ?? "?"}) : 'RuleType' invalide '{ruleType}'. Valeurs autorisées : Quantitative, QC.");
                }

                // Category — requis, non-vide
                string category = item["Category"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(category))
                {
                    errors.Add($"Règle [{i}] (ID={ruleId ?? "?"}) : propriété 'Category' manquante ou vide.");
                }

                // Severity — optionnel, mais si présent doit être valide
                string severity = item["Severity"]?.Value<string>();
                // An empty Severity counts as absent, while an unknown non-empty value is an
                // error; the match ignores case.
                if (!string.IsNullOrEmpty(severity) && !ValidSeverities.Contains(severity))
                {
                    errors.Add($"Règle [{i}] (ID={ruleId ?? "?"}) : 'Severity' invalide '{severity}'. Valeurs autorisées : Blocking, Warning, Info.");
                }
            }

            if (errors.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Le fichier de règles contient {errors.Count} erreur(s) de schéma ({filePath}) :{Environment.NewLine}" +
                    string.Join(Environment.NewLine, errors));
            }
        }

        /// <summary>
        /// Overwrites the whole file. Nothing here validates the rules, so a later Load can reject
        /// what Save wrote.
        /// </summary>
        public void Save(List<RuleDefinition> rules)
        {
            string json = JsonConvert.SerializeObject(
                rules,
                Formatting.Indented,
                new Newtonsoft.Json.Converters.StringEnumConverter()
            );

            File.WriteAllText(_filePath, json);
        }
    }
}
