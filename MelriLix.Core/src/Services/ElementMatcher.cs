/*
 * Pairs the elements of two model versions by Id and sorts each pair into exact, modified, added
 * or deleted. FindMatches does the pairing. For Ids present in both lists it calls
 * AreElementsEqual, which checks category and family first, then the parameter dictionaries
 * through ArePropertiesEqual, then a fixed set of numeric properties read by reflection in
 * GetTypedValue. Those numeric values are compared against the tolerance passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    public class ElementMatcher
    {
        /// <summary>
        /// Largest absolute difference allowed between two numeric geometry values for the pair to
        /// stay Exact. A difference exactly equal to it still counts as equal.
        /// </summary>
        private double _tolerance;

        public ElementMatcher(double tolerance)
        {
            _tolerance = tolerance;
        }

        /// <summary>
        /// The result holds one entry per current element, in current-list order, followed by one
        /// Deleted entry per baseline element whose Id is absent from current. Added entries leave
        /// Baseline null and Deleted entries leave Current null.
        /// </summary>
        public List<ElementMatch> FindMatches(List<BimElement> baseline, List<BimElement> current)
        {
            var matches = new List<ElementMatch>();

            // Create lookup dictionaries for faster matching
            var currentDict = current.ToDictionary(e => e.Id);
            // ToDictionary throws when a list holds the same Id twice, here or in the line above,
            // so each list needs unique Ids before matching.
            var baselineDict = baseline.ToDictionary(e => e.Id);

            // Find matches based on ID
            foreach (var currentElem in current)
            {
                if (baselineDict.TryGetValue(currentElem.Id, out var baselineElem))
                {
                    // Element exists in both
                    matches.Add(new ElementMatch
                    {
                        Baseline = baselineElem,
                        Current = currentElem,
                        Type = AreElementsEqual(baselineElem, currentElem) ? MatchType.Exact : MatchType.Modified
                    });
                }
                else
                {
                    // Element added
                    matches.Add(new ElementMatch
                    {
                        Current = currentElem,
                        Type = MatchType.Added
                    });
                }
            }

            // Find deleted elements
            foreach (var baselineElem in baseline)
            {
                if (!currentDict.ContainsKey(baselineElem.Id))
                {
                    matches.Add(new ElementMatch
                    {
                        Baseline = baselineElem,
                        Type = MatchType.Deleted
                    });
                }
            }

            return matches;
        }

        /// <summary>
        /// Cheap checks run first and any mismatch returns false at once. Parameters are compared
        /// exactly, and only the listed geometry properties get the tolerance.
        /// </summary>
        private bool AreElementsEqual(BimElement a, BimElement b)
        {
            // Quick checks
            if (a.Category != b.Category || a.Family != b.Family)
                return false;

            // Compare parameters
            if (!ArePropertiesEqual(a.Parameters, b.Parameters))
                return false;

            // Compare key geometry properties with threshold
            var propertiesToCompare = new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness", "Diameter", "CrossSectionArea" };
            foreach (var propName in propertiesToCompare)
            {
                var aValue = GetTypedValue(a, propName);
                var bValue = GetTypedValue(b, propName);

                // Both must have values or both must not
                if (aValue.HasValue != bValue.HasValue)
                    return false;

                // Example with tolerance 0.01: Area 10.000 against 10.005 stays equal, while
                // 10.000 against 10.02 makes the pair Modified. A property absent on both sides
                // passes.
                if (aValue.HasValue && Math.Abs(aValue.Value - bValue.Value) > _tolerance)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up a public instance property by name, ignoring case, and returns its value only
        /// when it is declared as double or double?. A missing property, another type, a null value
        /// or any reflection exception all give null.
        /// </summary>
        private static double? GetTypedValue(BimElement element, string propertyName)
        {
            try
            {
                var prop = element.GetType().GetProperty(propertyName, 
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                
                if (prop != null && (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?)))
                {
                    var val = prop.GetValue(element);
                    if (val is double d) return d;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Equal counts plus every key of a being found in b together imply the same key set.
        /// Values use object.Equals, so a boxed 1 (int) and 1.0 (double) differ, and no tolerance
        /// applies here.
        /// </summary>
        private bool ArePropertiesEqual(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            if (a.Count != b.Count)
                return false;

            foreach (var key in a.Keys)
            {
                if (!b.ContainsKey(key))
                    return false;

                if (!object.Equals(a[key], b[key]))
                    return false;
            }

            return true;
        }
    }
}
