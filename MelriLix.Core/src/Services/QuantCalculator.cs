/*
 * Aggregates one parameter over the elements whose Category matches the rule's Category, ignoring
 * case, using the rule's Calculation as the method. The result holds one entry, keyed by the
 * parameter name for Sum and Average or by "Count" for Count. Any other Calculation value,
 * including the same word in different letter case, gives an empty dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    public class QuantCalculator
    {
        public Dictionary<string, double> CalculateQuantities(List<BimElement> elements, RuleDefinition rule)
        {
            var result = new Dictionary<string, double>();
            
            var filtered = elements.Where(e => string.Equals(e.Category, rule.Category, System.StringComparison.OrdinalIgnoreCase)).ToList();

            switch (rule.Calculation)
            {
                case "Sum":
                    result[rule.Parameter] = SumParameter(filtered, rule.Parameter);
                    break;
                case "Count":
                    result["Count"] = filtered.Count;
                    break;
                case "Average":
                    result[rule.Parameter] = AverageParameter(filtered, rule.Parameter);
                    break;
            }

            return result;
        }

        private double SumParameter(List<BimElement> elements, string paramName)
        {
            double sum = 0;
            foreach (var e in elements)
            {
                // Values stored as double are added directly and strings are parsed with the
                // current culture; any other type or unparseable string is skipped.
                if (e.Parameters.TryGetValue(paramName, out var val))
                {
                    if (val is double d) sum += d;
                    else if (val is string s && double.TryParse(s, out double parsed)) sum += parsed;
                }
            }
            return sum;
        }

        private double AverageParameter(List<BimElement> elements, string paramName)
        {
            var values = new List<double>();
            foreach (var e in elements)
            {
                if (e.Parameters.TryGetValue(paramName, out var val))
                {
                    if (val is double d) values.Add(d);
                    else if (val is string s && double.TryParse(s, out double parsed)) values.Add(parsed);
                }
            }
            // Returns 0 when no element had a usable value, which a caller cannot tell apart from
            // a real average of 0.
            return values.Any() ? values.Average() : 0;
        }
    }
}
