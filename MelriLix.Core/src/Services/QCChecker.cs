/*
 * Checks BIM elements against the QC-type rules and returns one result per such rule. For each
 * rule, only elements whose category matches the rule's category, ignoring case, are examined. Up
 * to three checks run in a fixed order: required parameters, numeric bounds, then an expected
 * boolean value. They share one set of failed element Ids, so an element that fails an earlier
 * check is skipped by the later ones and is listed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Helper;

namespace MelriLix.Core.Services
{
    public class QCChecker
    {
        public List<RuleResult> CheckRules(List<BimElement> elements, List<RuleDefinition> rules)
        {
            var results = new List<RuleResult>();

            foreach (var rule in rules.Where(r => r.Type == RuleType.QC))
            {
                var ruleResult = new RuleResult
                {
                    RuleId = rule.Id,
                    Severity = rule.Severity
                };
                // The comparison ignores case, so a rule for "Walls" also matches elements whose
                // category is "WALLS".
                var elementsInCategory = elements
    .Where(e => string.Equals(e.Category, rule.Category, StringComparison.OrdinalIgnoreCase))
    .ToList();
                // A set, so elements sharing the same Id collapse into one failure entry.
                var failedIds = new HashSet<string>();

                // Vérification des paramètres requis
                if (rule.RequiredParameters != null)
                {
                    foreach (var elem in elementsInCategory)
                    {
                        if (!rule.RequiredParameters.All(p => elem.Parameters.ContainsKey(p)))
                        {
                            failedIds.Add(elem.Id);
                            ruleResult.IsValid = false;
                            // The message is overwritten on each failure, so it reflects the last
                            // failing element.
                            ruleResult.Message = rule.ErrorMessage;
                        }
                    }
                }

                // Vérification des valeurs min/max (param numérique ou string de nombre)
                if (rule.MinValue != null || rule.MaxValue != null)
                {
                    foreach (var elem in elementsInCategory)
                    {
                        if (!failedIds.Contains(elem.Id))
                        {
                            // If the parameter is absent, or is a string that is not a number, the
                            // value stays null and the element passes this check.
                            double? value = null;
                            if (elem.Parameters.TryGetValue(rule.Parameter, out var val))
                            {
                                // Strings are parsed with the invariant culture. With MinValue 2,
                                // the text "1.5" parses to 1.5 and fails, giving the message
                                // "ErrorMessage : 1.5 Unit".
                                if (val is double d) value = d;
                                else if (val is int i) value = (double)i;
                                else if (val is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dval)) value = dval;
                            }
                            if (value.HasValue &&
                                ((rule.MinValue != null && value.Value < rule.MinValue.Value) ||
                                 (rule.MaxValue != null && value.Value > rule.MaxValue.Value)))
                            {
                                failedIds.Add(elem.Id);
                                ruleResult.IsValid = false;
                                ruleResult.Message = $"{rule.ErrorMessage} : {value.Value} {rule.Unit}";
                            }
                        }
                    }
                }

                // Vérification booléenne
                if (rule.ExpectedBoolValue != null)
                {
                    foreach (var elem in elementsInCategory)
                    {
                        if (!failedIds.Contains(elem.Id))
                        {
                            bool actual = BimGeometryHelper.ParseBoolParam(elem, rule.Parameter);
                            if (actual != rule.ExpectedBoolValue.Value)
                            {
                                failedIds.Add(elem.Id);
                                ruleResult.IsValid = false;
                                // The rule's own message takes priority; the generated text is
                                // used only when ErrorMessage is null.
                                ruleResult.Message = rule.ErrorMessage ?? $"Valeur booléenne attendue : {rule.ExpectedBoolValue.Value}, reçue : {actual}";
                            }
                        }
                    }
                }

                ruleResult.FailedElementIds = failedIds.ToList();
                // When nothing failed, including when no element is in the category, the result is
                // set to valid with "OK".
                if (ruleResult.FailedElementIds.Count == 0)
                {
                    ruleResult.IsValid = true;
                    ruleResult.Message = "OK";
                }

                results.Add(ruleResult);
            }

            return results;
        }
    }
}
