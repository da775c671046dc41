/*
 * Builds RuleDefinition objects in three ways: by copying the defaults of one of three built-in
 * templates and then overriding properties by name from a dictionary, by deserializing JSON and
 * checking its required fields, or by writing a JSON condition script as text. The constructor
 * fills the template list once, and the builder only reads it afterwards. Only the JSON path runs
 * the required-field checks in ValidateRule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Constructeur de règles dynamiques à partir de templates.
    /// </summary>
    public class DynamicRuleBuilder
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Assigned only by LoadTemplates from the constructor. Lookups compare Id with
        /// case-sensitive string equality and take the first match, so template ids must stay
        /// unique.
        /// </summary>
        private List<RuleTemplate> _templates;

        public DynamicRuleBuilder(ILogger logger)
        {
            _logger = logger;
            LoadTemplates();
        }

        public RuleDefinition CreateRuleFromTemplate(string templateId, Dictionary<string, object> parameters)
        {
            var template = _templates.FirstOrDefault(t => t.Id == templateId);
            if (template == null)
                throw new ArgumentException($"Template {templateId} non trouvé");

            // The id is the template id plus the first 8 of the 32 hex digits of a new GUID, for
            // example AreaCheck_3f2a9c1b. Eight hex digits give about 4.3 billion values, so
            // clashes are unlikely but still possible.
            var rule = new RuleDefinition
            {
                Id = $"{templateId}_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                Type = template.Type,
                Category = template.Category,
                Parameter = template.DefaultParameter,
                Unit = template.DefaultUnit,
                Calculation = template.DefaultCalculation,
                Severity = template.DefaultSeverity
            };

            // Application des paramètres utilisateur
            ApplyParameters(rule, parameters);
            
            // Parameters are applied after the defaults, so a dictionary entry replaces the
            // template value for the same property. No validation runs here: a ParameterExistence
            // rule keeps its empty Parameter even though it is a QC rule.
            _logger.Info($"Règle créée depuis template: {rule.Id}");
            return rule;
        }

        public RuleDefinition CreateRuleFromJson(string jsonRule)
        {
            // Any exception from parsing or from ValidateRule is logged with its message only and
            // then rethrown by throw;, which keeps the original stack trace.
            try
            {
                var rule = JsonConvert.DeserializeObject<RuleDefinition>(jsonRule);
                ValidateRule(rule);
                return rule;
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur création règle depuis JSON: {ex.Message}", null);
                throw;
            }
        }

        /// <summary>
        /// The doubled braces in the interpolated verbatim string are literal braces. The result is
        /// indented text that starts with a line break, and a condition such as Height &gt; 3
        /// appears as "Condition": "Height &gt; 3".
        /// </summary>
        public string CreateRuleScript(string category, string condition)
        {
            // The condition is inserted into the JSON text as an escaped JSON string, so a quote or
            // backslash inside it keeps the JSON structure intact.
            var script = $@"
{{
    ""Condition"": {JsonConvert.ToString(condition)},
    ""Action"": ""FlagAsWarning"",
    ""Message"": ""Élément ne respecte pas les critères""
}}";
            return script;
        }

        /// <summary>
        /// Each key must match a public RuleDefinition property name exactly. Unknown or read-only
        /// keys are skipped without notice. An enum property takes a member name or number; any
        /// other value that Convert.ChangeType cannot turn into the property type throws, and the
        /// rule is not returned.
        /// </summary>
        private void ApplyParameters(RuleDefinition rule, Dictionary<string, object> parameters)
        {
            foreach (var param in parameters)
            {
                var property = typeof(RuleDefinition).GetProperty(param.Key);
                if (property != null && property.CanWrite)
                {
                    // Unwrapping Nullable lets a value for an int? property convert to int. For an
                    // enum, a string such as "Warning" goes through Enum.Parse, which is
                    // case-sensitive here, and a number such as 2 goes through Enum.ToObject.
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(rule, !type.IsEnum ? Convert.ChangeType(param.Value, type)
                        : param.Value is string name ? Enum.Parse(type, name) : Enum.ToObject(type, param.Value));
                }
            }
        }

        private void ValidateRule(RuleDefinition rule)
        {
            // The checks run in the order Id, Category, then Parameter for QC rules only. The
            // first failure throws, so the message names a single missing field.
            if (string.IsNullOrEmpty(rule.Id))
                throw new ArgumentException("RuleId est requis");
            if (string.IsNullOrEmpty(rule.Category))
                throw new ArgumentException("Category est requis");
            if (rule.Type == RuleType.QC && string.IsNullOrEmpty(rule.Parameter))
                throw new ArgumentException("Parameter est requis pour les règles QC");
        }

        private void LoadTemplates()
        {
            // AreaCheck and ParameterExistence leave DefaultCalculation null, and
            // ParameterExistence also leaves DefaultUnit null. Rules built from them keep null
            // there unless the parameters set it.
            _templates = new List<RuleTemplate>
            {
                new RuleTemplate
                {
                    Id = "AreaCheck",
                    Name = "Vérification de surface",
                    Description = "Vérifie que la surface est dans les limites spécifiées",
                    Type = RuleType.QC,
                    Category = "Walls",
                    DefaultParameter = "Area",
                    DefaultUnit = "m²",
                    DefaultSeverity = SeverityLevel.Warning
                },
                new RuleTemplate
                {
                    Id = "ParameterExistence",
                    Name = "Présence de paramètre",
                    Description = "Vérifie que des paramètres requis sont présents",
                    Type = RuleType.QC,
                    Category = "All",
                    DefaultParameter = "",
                    DefaultSeverity = SeverityLevel.Blocking
                },
                new RuleTemplate
                {
                    Id = "TotalQuantity",
                    Name = "Quantité totale",
                    Description = "Calcule la quantité totale d'une catégorie",
                    Type = RuleType.Quantitative,
                    Category = "Walls",
                    DefaultParameter = "Volume",
                    DefaultUnit = "m³",
                    DefaultCalculation = "Sum",
                    DefaultSeverity = SeverityLevel.Info
                }
            };
        }
    }

    /// <summary>
    /// Holds the values that CreateRuleFromTemplate copies into a new rule. The builder never reads
    /// Name or Description.
    /// </summary>
    public class RuleTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public RuleType Type { get; set; }
        public string Category { get; set; }
        public string DefaultParameter { get; set; }
        public string DefaultUnit { get; set; }
        public string DefaultCalculation { get; set; }
        public SeverityLevel DefaultSeverity { get; set; }
    }
}
