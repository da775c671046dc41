/*
 * Evaluates rule definitions against BIM elements, either computing a quantity or checking each
 * element against a quality-control rule. Both public execute methods check the licence first and
 * keep only rules of their own type from the list they are given. They filter elements by each
 * rule's category and run each rule on its own, logging and dropping any rule that throws. QC
 * checks read values from the element's Parameters dictionary and fall back to public properties
 * of the element type. Those properties are looked up through a static reflection cache that
 * QuantityCalculator also uses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Helper;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    public class RuleEngine : IRuleEngine
    {
        // Cache thread-safe des PropertyInfo par type+propriété.
        // Évite GetProperty() par-élément dans les boucles d'évaluation.
        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> _propertyCache
            = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        private readonly List<RuleDefinition> _rules;
        private readonly ILogger _logger;
        private readonly Licensing.ILicenseManager _licenseManager;

        public RuleEngine(List<RuleDefinition> initialRules, ILogger logger, Licensing.ILicenseManager licenseManager = null)
        {
            // The given list is kept by reference, not copied, so AddDynamicRule and RemoveRule
            // change the caller's list too. A null list is replaced by a new empty one.
            _rules = initialRules ?? new List<RuleDefinition>();
            _logger = logger;
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. It evaluates the rules
        /// argument, not the engine's own rule list.
        /// </summary>
        public Task<List<RuleResult>> ExecuteQuantitativeRulesAsync(List<BimElement> elements, List<RuleDefinition> rules)
        {
            // Protection licence Pro
            LicenseGuard.EnsureValid(_licenseManager);

            var results = new List<RuleResult>();

            foreach (var rule in rules.Where(r => r.Type == RuleType.Quantitative).ToList())
            {
                try
                {
                    var result = ExecuteQuantitativeRule(elements, rule);
                    results.Add(result);
                }
                catch (Exception ex)
                {
                    // A failing rule is logged and left out, so the result list can be shorter
                    // than the number of quantitative rules.
                    _logger.Error($"Erreur exécution règle quantitative {rule.Id}: {ex.Message}", ex);
                }
            }

            return Task.FromResult(results);
        }

        /// <summary>
        /// Same flow as the quantitative path, but each result lists the failed element ids.
        /// Results are ordered by Severity in ascending enum order, and rules of equal severity
        /// keep their input order because OrderBy is stable.
        /// </summary>
        public Task<List<RuleResult>> ExecuteQCRulesAsync(List<BimElement> elements, List<RuleDefinition> rules)
        {
            // Protection licence Pro
            LicenseGuard.EnsureValid(_licenseManager);

            var results = new List<RuleResult>();

            foreach (var rule in rules.Where(r => r.Type == RuleType.QC).ToList())
            {
                try
                {
                    var result = ExecuteQCRule(elements, rule);
                    results.Add(result);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Erreur exécution règle QC {rule.Id}: {ex.Message}", ex);
                }
            }

            // Tri par sévérité pour faciliter la priorisation
            return Task.FromResult(results.OrderBy(r => r.Severity).ToList());
        }

        /// <summary>
        /// A quantitative result is always marked valid. The message joins value and unit, so 12.5
        /// with unit m2 gives "12.5 m2".
        /// </summary>
        private RuleResult ExecuteQuantitativeRule(List<BimElement> elements, RuleDefinition rule)
        {
            var filtered = FilterElementsByCategory(elements, rule.Category);
            var calculator = new QuantityCalculator();
            var result = calculator.Calculate(filtered, rule);

            return new RuleResult
            {
                RuleId = rule.Id,
                IsValid = true,
                CalculatedValue = result,
                Severity = rule.Severity,
                Message = $"{result} {rule.Unit}"
            };
        }

        private RuleResult ExecuteQCRule(List<BimElement> elements, RuleDefinition rule)
        {
            var result = new RuleResult
            {
                RuleId = rule.Id,
                Severity = rule.Severity
            };

            var filtered = FilterElementsByCategory(elements, rule.Category);
            var failedElements = EvaluateRule(filtered, rule);

            result.FailedElementIds = failedElements;
            // A rule with no elements in its category has nothing to fail and is therefore valid.
            result.IsValid = failedElements.Any() == false;
            result.Message = result.IsValid ? "OK" : rule.ErrorMessage;

            return result;
        }

        /// <summary>
        /// Returns the Id of each element that fails, in input order.
        /// </summary>
        private List<string> EvaluateRule(List<BimElement> elements, RuleDefinition rule)
        {
            var failedIds = new List<string>();

            foreach (var element in elements)
            {
                bool isValid = CheckRule(element, rule);
                if (!isValid)
                    failedIds.Add(element.Id);
            }

            return failedIds;
        }

        /// <summary>
        /// Checks run in this order and the first failure stops: required parameters, then the
        /// numeric range, then the expected boolean. Bounds are inclusive, so with MinValue 0.2 and
        /// MaxValue 0.5 a value of 0.5 passes and 0.6 fails.
        /// </summary>
        private bool CheckRule(BimElement element, RuleDefinition rule)
        {
            // Vérifier les paramètres requis (dict OU propriété typée du modèle)
            foreach (var requiredParam in rule.RequiredParameters ?? new List<string>())
            {
                // A typed property of any type satisfies this check, not only a numeric one.
                if (!element.Parameters.ContainsKey(requiredParam) &&
                    !HasTypedProperty(element, requiredParam))
                    return false;
            }

            // Vérifier la valeur du paramètre (dict OU propriété typée du modèle)
            var paramValue = GetNumericValue(element, rule.Parameter);

            if (paramValue.HasValue)
            {
                if (rule.MinValue.HasValue && paramValue.Value < rule.MinValue.Value)
                    return false;
                if (rule.MaxValue.HasValue && paramValue.Value > rule.MaxValue.Value)
                    return false;
            }
            else if (rule.MinValue.HasValue || rule.MaxValue.HasValue)
            {
                // Règle attend une valeur numérique mais elle n'existe pas -> invalide
                return false;
            }

            // Vérifier les autres conditions (IsExternal, etc.)
            if (rule.ExpectedBoolValue.HasValue)
            {
                // The boolean comes from the same Parameter as the numeric range, so a rule with
                // both checks applies them to one value.
                var actualValue = BimGeometryHelper.ParseBoolParam(element, rule.Parameter);
                if (actualValue != rule.ExpectedBoolValue.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A null or empty name gives null, so a rule with bounds but no Parameter fails every
        /// element.
        /// </summary>
        private double? GetNumericValue(BimElement element, string paramName)
        {
            if (string.IsNullOrEmpty(paramName))
                return null;

            // Tentative 1: Paramètre dynamique
            if (element.Parameters.TryGetValue(paramName, out var value))
            {
                // Only double, int and strings that parse in invariant culture count: "2.5" gives
                // 2.5. "2,5", or a value of any other type, falls through to the typed property.
                if (value is double d)
                    return d;
                else if (value is int i)
                    return i;
                else if (value is string str && double.TryParse(str, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }

            // Tentative 2: Propriété typée
            return GetTypedPropertyValue(element, paramName);
        }

        /// <summary>
        /// Cache un PropertyInfo statique pour éviter la réflexion répétée dans les boucles hot-path.
        /// </summary>
        internal static PropertyInfo GetCachedProperty(Type type, string propertyName)
        {
            // Keys use the lowercased name and the lookup ignores case, so "Area" and "AREA" share
            // one entry. A lookup that finds no property is stored as null, so repeated misses
            // skip reflection.
            return _propertyCache.GetOrAdd(
                (type, propertyName.ToLowerInvariant()),
                key => key.Item1.GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase));
        }

        private bool HasTypedProperty(BimElement element, string propertyName)
        {
            return GetCachedProperty(element.GetType(), propertyName) != null;
        }

        /// <summary>
        /// Only double or double? properties give a value, and a double? holding null gives null.
        /// </summary>
        private double? GetTypedPropertyValue(BimElement element, string propertyName)
        {
            var property = GetCachedProperty(element.GetType(), propertyName);
            if (property != null && (property.PropertyType == typeof(double) ||
                property.PropertyType == typeof(double?)))
            {
                if (property.GetValue(element) is double d)
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Ajoute une règle dynamique au moteur
        /// </summary>
        public void AddDynamicRule(RuleDefinition rule)
        {
            // Ids are compared exactly and case-sensitively; a duplicate throws and leaves the
            // list unchanged.
            if (_rules.Any(r => r.Id == rule.Id))
                throw new InvalidOperationException($"Règle {rule.Id} existe déjà");

            _rules.Add(rule);
            _logger.Info($"Règle dynamique ajoutée: {rule.Id}");
        }

        /// <summary>
        /// Supprime une règle existante
        /// </summary>
        public void RemoveRule(string ruleId)
        {
            // Only the first rule with that Id is removed. An unknown Id does nothing and logs
            // nothing.
            var rule = _rules.FirstOrDefault(r => r.Id == ruleId);
            if (rule != null)
            {
                _rules.Remove(rule);
                _logger.Info($"Règle supprimée: {ruleId}");
            }
        }

        /// <summary>
        /// Récupère toutes les règles chargées
        /// </summary>
        public List<RuleDefinition> GetRules()
        {
            // Returns the live list, not a copy, so callers can change the engine's rules
            // directly.
            return _rules;
        }

        /// <summary>
        /// The Slabs alias works one way only: a rule for floors does not pick up elements
        /// categorised as Slabs. Each call returns a new list.
        /// </summary>
        private List<BimElement> FilterElementsByCategory(List<BimElement> elements, string category)
        {
            // The category match ignores case. A null rule category matches only elements whose
            // category is also null. Les extracteurs rangent les dalles sous "floors" : une règle "Slabs" les retrouve.
            return elements.Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(category, "Slabs", StringComparison.OrdinalIgnoreCase) && string.Equals(e.Category, "floors", StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
