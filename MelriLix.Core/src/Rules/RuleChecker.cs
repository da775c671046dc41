/*
 * Evaluates one validation rule against BIM elements and reports a single pass/fail result.
 * RuleDefinition carries the JSON-configured criteria, RuleChecker runs the check on a thread-pool
 * task, and RuleResult collects the outcome and the ids of failing elements. Only elements whose
 * category matches the rule are checked, first for required parameters and then for a numeric
 * range or an expected boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MelriLix.Core.Models;
using MelriLix.Core.Helper;

namespace MelriLix.Core.Rules
{
    // ----------------------------------------------------------------------
    // Définitions de vérification
    // ----------------------------------------------------------------------
    public class RuleDefinition
    {
        /// <summary>
        /// The JSON names differ from the property names for Id and Type ("RuleId", "RuleType"), so
        /// renaming either side changes the file format.
        /// </summary>
        [JsonProperty("RuleId")]
        public string Id { get; set; }
        [JsonProperty("RuleType")]
        public RuleType Type { get; set; }
        [JsonProperty("Category")]
        public string Category { get; set; }
        [JsonProperty("Parameter")]
        public string Parameter { get; set; }   
        [JsonProperty("Unit")]
        public string Unit { get; set; }
        [JsonProperty("Calculation")]
        public string Calculation { get; set; }
        [JsonProperty("RequiredParameters")]
        public List<string> RequiredParameters { get; set; }
        [JsonProperty("MinValue")]
        public double? MinValue { get; set; }
        [JsonProperty("MaxValue")]
        public double? MaxValue { get; set; }
        [JsonProperty("ExpectedBoolValue")]
        public bool? ExpectedBoolValue { get; set; }
        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
        [JsonProperty("Severity")]
        public SeverityLevel Severity { get; set; }
        [JsonProperty("ElementIds")]
        public List<string> ElementIds { get; set; } = new List<string>();
    }

    public class RuleResult
    {
        public string RuleId { get; set; }
        public bool IsValid { get; set; }
        public double? CalculatedValue { get; set; }
        public SeverityLevel Severity { get; set; }
        public string Message { get; set; }
        public List<string> FailedElementIds { get; set; } = new List<string>();
    }

    public class RuleChecker
    {
        public Task<RuleResult> CheckRuleAsync(
            List<BimElement> elements,
            RuleDefinition rule,
            CancellationToken cancellationToken = default)
        {
            // Task.Run moves the synchronous loop off the caller's thread; the token can cancel
            // the task before it starts and is also checked per element.
            return Task.Run(() => EvaluateRule(elements, rule, cancellationToken), cancellationToken);
        }

        private RuleResult EvaluateRule(
            List<BimElement> elements,
            RuleDefinition rule,
            CancellationToken cancellationToken)
        {
            // The result starts valid with "OK" and only flips on a failure, so a rule matching no
            // elements passes. Each failure overwrites Message, leaving the last failure's text.
            var result = new RuleResult
            {
                RuleId = rule.Id,
                Severity = rule.Severity,
                IsValid = true,
                Message = "OK"
            };

            // Category is compared case-insensitively; a null rule category matches only elements
            // whose category is also null.
            var targets = elements
                .Where(e => string.Equals(e.Category, rule.Category, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var element in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An element missing any required parameter fails and skips the value checks via
                // continue, so it is listed only once.
                if (rule.RequiredParameters != null && rule.RequiredParameters.Any() &&
                    !rule.RequiredParameters.All(p => element.Parameters.ContainsKey(p)))
                {
                    result.IsValid = false;
                    result.Message = rule.ErrorMessage ?? "Paramètres requis manquants";
                    result.FailedElementIds.Add(element.Id);
                    continue;
                }

                // An element lacking rule.Parameter, or a rule with no Parameter, passes the value
                // checks.
                if (rule.Parameter != null && element.Parameters.TryGetValue(rule.Parameter, out object value))
                {
                    // Only a value boxed as double takes the range path; an int or string value
                    // falls to the boolean branch. Example: MinValue 2, MaxValue 5 and a value of
                    // 6.0 fail with "Valeur hors limites (6)" unless ErrorMessage is set.
                    if (value is double numericValue)
                    {
                        if (rule.MinValue.HasValue && numericValue < rule.MinValue ||
                            rule.MaxValue.HasValue && numericValue > rule.MaxValue)
                        {
                            result.IsValid = false;
                            result.Message = rule.ErrorMessage ?? $"Valeur hors limites ({numericValue})";
                            result.FailedElementIds.Add(element.Id);
                        }
                    }
                    else if (rule.ExpectedBoolValue.HasValue)
                    {
                        // Boolean parsing is delegated to BimGeometryHelper.ParseBoolParam, which
                        // reads the same parameter by name.
                        bool actualValue = BimGeometryHelper.ParseBoolParam(element, rule.Parameter);
                        if (actualValue != rule.ExpectedBoolValue.Value)
                        {
                            result.IsValid = false;
                            result.Message = rule.ErrorMessage ??
                                $"Valeur booléenne attendue : {rule.ExpectedBoolValue.Value}, reçue : {actualValue}";
                            result.FailedElementIds.Add(element.Id);
                        }
                    }
                }
            }

            return result;
        }
    }
}
