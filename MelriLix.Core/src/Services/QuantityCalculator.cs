/*
 * Turns a list of BIM elements into one number for a quantitative rule. The rule's Calculation
 * picks sum, count or average. Each element's value for the rule's Parameter is read first through
 * GetDouble. If that yields nothing, it is read from a double property of the same name, found
 * through RuleEngine's shared property cache. Elements with no value are skipped rather than
 * counted as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    public class QuantityCalculator
    {
        public double Calculate(List<BimElement> elements, RuleDefinition rule)
        {
            // An empty list yields 0 for every calculation, before the rule is even read.
            if (!elements.Any())
                return 0;

            // Matching ignores case, and a null or unrecognised Calculation falls to the default
            // branch and sums.
            var calculation = rule.Calculation?.ToLower();

            switch (calculation)
            {
                case "sum":
                    return SumParameter(elements, rule.Parameter);

                case "count":
                    // Count ignores Parameter and counts every element, including those with no
                    // value.
                    return elements.Count;

                case "average":
                    return AverageParameter(elements, rule.Parameter);

                default:
                    return SumParameter(elements, rule.Parameter);
            }
        }

        private double SumParameter(List<BimElement> elements, string paramName)
        {
            double total = 0;

            foreach (var element in elements)
            {
                // Tentative 1: Paramètre dynamique
                var value = element.GetDouble(paramName);

                // Tentative 2: Propriété typée (ex: HostedSurfaceArea)
                if (!value.HasValue)
                {
                    value = GetTypedPropertyValue(element, paramName);
                }

                if (value.HasValue)
                    total += value.Value;
            }

            return total;
        }

        /// <summary>
        /// Divides only by the elements that have a value: values 2, none and 5 give 3.5, not 7/3.
        /// With no values at all the result is 0.
        /// </summary>
        private double AverageParameter(List<BimElement> elements, string paramName)
        {
            var values = new List<double>();

            foreach (var element in elements)
            {
                // Tentative 1: Paramètre dynamique
                var value = element.GetDouble(paramName);

                // Tentative 2: Propriété typée (ex: HostedSurfaceArea)
                if (!value.HasValue)
                {
                    value = GetTypedPropertyValue(element, paramName);
                }

                if (value.HasValue)
                    values.Add(value.Value);
            }

            return values.Any() ? values.Average() : 0;
        }

        /// <summary>
        /// Only double or double? properties qualify, and a double? holding null returns null
        /// because the pattern match fails.
        /// </summary>
        private static double? GetTypedPropertyValue(BimElement element, string propertyName)
        {
            var property = RuleEngine.GetCachedProperty(element.GetType(), propertyName);
            if (property != null && (property.PropertyType == typeof(double) ||
                property.PropertyType == typeof(double?)))
            {
                if (property.GetValue(element) is double d)
                    return d;
            }
            return null;
        }
    }
}
