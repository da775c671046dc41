using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Helper
{
    /// <summary>
    /// Helpers BIM mutualisées : normalisation de géométrie, parsing de paramètres natifs
    /// (IsExternal, LoadBearing, Material composite) et validation de cohérence dimensionnelle.
    /// </summary>
    public static class BimGeometryHelper
    {
        /// <summary>
        /// Hauteur maximale plausible pour un mur standard (2,5–3 m résidentiel), au-delà → permutation Length/Height probable.
        /// </summary>
        private const double MAX_WALL_HEIGHT = 5.0;

        /// <summary>
        /// Longueur minimale plausible d'un mur ; en deçà, combinée à une hauteur excessive → permutation probable.
        /// </summary>
        private const double MIN_WALL_LENGTH = 1.0;

        /// <summary>
        /// Épaisseur maximale plausible (au-delà → mur courbe ou aberration géométrique).
        /// </summary>
        private const double MAX_WALL_THICKNESS = 1.5;

        /// <summary>
        /// U-Value minimale plausible (W/m².K).
        /// </summary>
        private const double MIN_UVALUE_PHYSICAL = 0.05;

        /// <summary>
        /// U-Value maximale matérielle (mur non isolé en pierre, ~4–5 W/m².K).
        /// </summary>
        private const double MAX_UVALUE_PHYSICAL = 6.0;

        /// <summary>
        /// Référentiel U-Value par défaut (W/m².K) issu de la RT 2012 et des DPE standards.
        /// Utilisé en fallback quand l'élément n'a pas de paramètre ThermalTransmittance.
        /// </summary>
        private static readonly Dictionary<string, double> DefaultUValuesByWallType =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                // Parois extérieures
                { "Ext. Voile BA 16 + Isolant 120", 0.28 },
                { "Ext. Voile BA 16 + 2 + 2", 0.65 },
                { "Ext. Voile BA 20", 1.85 },
                { "Voile BA 20 + Isolant 60", 0.45 },
                { "Voile BA 20 + Isolant 120", 0.27 },
                { "Voile BA 20 + etancheite", 1.80 },
                { "Voile BA 18 + 6", 0.55 },
                { "Voile BA 18 + 1 + 1", 1.60 },
                // Cloisons intérieures
                { "Int. Parpaing 100 mm", 3.20 },
                { "Int. Brique 70 mm", 2.80 },
                { "Int. Plâtre 70 mm", 3.50 },
                { "Int. Pregy 72/48", 0.62 },
                // Génériques
                { "Voile BA 20", 3.30 },
                { "Voile BA 16", 3.50 },
            };

        /// <summary>
        /// Normalise les dimensions d'un mur en corrigeant une permutation probable Length↔Height.
        /// Détecté : Height > 5m ET Length < 1m → permutation évidente.
        /// Les paramètres Height et Length sont intervertis après correction.
        /// </summary>
        /// <param name="wall">Mur à normaliser.</param>
        /// <param name="logger">Logger optionnel.</param>
        /// <returns>True si une correction a été appliquée.</returns>
        public static bool NormalizeWallLengthHeight(Wall wall, ILogger logger = null)
        {
            // A null wall is reported as "no correction" rather than an error, so batch callers
            // can pass mixed or sparse input.
            if (wall == null)
            {
                return false;
            }

            // Each value comes from the parameter dictionary first, then from a same-named double
            // property, and is 0 when neither gives a number.
            double height = GetDoubleParam(wall, "Height");
            double length = GetDoubleParam(wall, "Length");
            // Thickness is read but plays no part in the swap decision.
            double thickness = GetDoubleParam(wall, "Thickness");

            // A zero or negative dimension means "unknown", so no swap is attempted on incomplete
            // data.
            if (height <= 0 || length <= 0)
            {
                return false;
            }

            // Both conditions must hold. A tall wall alone or a short wall alone is left as is.
            // Example: Height 6.2 and Length 0.4 give a swap, while Height 6.2 and Length 3.0 do
            // not.
            bool heightTooLarge = height > MAX_WALL_HEIGHT;
            bool lengthTooSmall = length < MIN_WALL_LENGTH;

            // After the swap, Height 6.2 and Length 0.4 become Height 0.4 and Length 6.2.
            if (heightTooLarge && lengthTooSmall)
            {
                // Swap Length ↔ Height
                SetDoubleParam(wall, "Height", length);
                // The dictionary entries are always written as doubles, so later reads see the
                // swapped values even if the originals were strings.
                SetDoubleParam(wall, "Length", height);

                // The typed properties are only overwritten when they already hold a positive
                // value. A property left at 0 stays at 0, and only the dictionary carries the
                // corrected value.
                if (wall.Length > 0)
                {
                    wall.Length = height;
                }
                if (wall.Height > 0)
                {
                    wall.Height = length;
                }

                // The message logs the values from before the swap, so the log shows both the
                // original and the corrected figures.
                logger?.Warning($"BimGeometryHelper: permutation Length/Height corrigée sur mur Id={wall.Id} " +
                                $"(Height={height:F3} → {length:F3}, Length={length:F3} → {height:F3})");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applique <see cref="NormalizeWallLengthHeight"/> à tous les murs d'une liste d'éléments BIM.
        /// </summary>
        /// <param name="elements">Éléments à traiter.</param>
        /// <param name="logger">Logger optionnel.</param>
        /// <returns>Nombre de corrections appliquées.</returns>
        public static int NormalizeWallDimensions(IEnumerable<BimElement> elements, ILogger logger = null)
        {
            // The result counts only walls that were actually swapped. Non-wall elements and
            // unchanged walls are not counted.
            var corrections = 0;
            if (elements == null)
            {
                return corrections;
            }

            foreach (var element in elements)
            {
                // The pattern match skips null entries and every element that is not a Wall.
                if (element is Wall wall && NormalizeWallLengthHeight(wall, logger))
                {
                    corrections++;
                }
            }

            return corrections;
        }

        /// <summary>
        /// Parse une valeur booléenne depuis un paramètre élément (supporte bool natif, "true"/"1", "false"/"0").
        /// </summary>
        public static bool ParseBoolParam(BimElement element, string paramName)
        {
            // A missing element, dictionary or key reads as false, so "absent" and "explicitly
            // false" cannot be told apart.
            if (element == null || element.Parameters == null)
            {
                return false;
            }

            if (!element.Parameters.TryGetValue(paramName, out var value) || value == null)
            {
                return false;
            }

            // A native bool is returned directly, before any string conversion.
            if (value is bool b)
            {
                return b;
            }

            // Trimming lets padded values such as " 1 " or "True " match.
            var str = value.ToString().Trim();
            if (string.Equals(str, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(str, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(str, "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(str, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Any other text, for example "yes" or "-1", reads as false.
            return false;
        }

        /// <summary>
        /// Retourne <c>true</c> si l'élément a le paramètre natif <c>LoadBearing</c> à true.
        /// </summary>
        public static bool IsLoadBearing(BimElement element)
        {
            return ParseBoolParam(element, "LoadBearing");
        }

        /// <summary>
        /// Retourne <c>true</c> si l'élément a le paramètre natif <c>IsExternal</c> à true.
        /// </summary>
        public static bool IsExternalByParam(BimElement element)
        {
            return ParseBoolParam(element, "IsExternal");
        }

        /// <summary>
        /// Retourne l'U-Value (W/m².K) d'un élément, soit depuis le paramètre natif <c>ThermalTransmittance</c>,
        /// soit depuis le référentiel <see cref="DefaultUValuesByWallType"/> sur le nom explicite de l'élément.
        /// </summary>
        /// <param name="element">Élément BIM.</param>
        /// <param name="fallbackUsed">True si le référentiel a été utilisé en lieu et place du paramètre natif.</param>
        public static double? GetUValue(BimElement element, out bool fallbackUsed)
        {
            // The out flag is reset first, so it is false on every path that does not use the
            // reference table.
            fallbackUsed = false;
            if (element == null)
            {
                return null;
            }

            // 1. Paramètre natif ThermalTransmittance
            if (element.Parameters.TryGetValue("ThermalTransmittance", out var v)
                && v != null && TryParseDouble(v, out double uVal)
                && uVal >= MIN_UVALUE_PHYSICAL && uVal <= MAX_UVALUE_PHYSICAL)
            {
                // A native value is used only when it parses and lies within 0.05–6.0 W/m².K. A
                // value outside that range falls through to the name-based lookup instead of being
                // returned.
                return uVal;
            }

            // 2. Fallback sur le nom brut de l'élément (Reference, puis Type)
            var reference = GetStringParam(element, "Reference") ?? GetStringParam(element, "Type") ?? string.Empty;
            // Matching is by substring, and the first key found wins. Some keys are contained in
            // others ("Voile BA 20" appears inside "Ext. Voile BA 20"), so the result depends on
            // the dictionary's enumeration order.
            foreach (var kvp in DefaultUValuesByWallType)
            {
                if (reference.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fallbackUsed = true;
                    return kvp.Value;
                }
            }

            // Null means no usable U-Value, and callers must handle it. It is never 0.
            return null;
        }

        /// <summary>
        /// Retourne <c>true</c> si l'élément appartient à l'enveloppe thermique (paroi extérieure détectée
        /// par le paramètre IsExternal ET le nom contenant un indicateur d'isolation).
        /// </summary>
        public static bool IsEnvelopeWall(BimElement element)
        {
            if (element == null)
            {
                return false;
            }

            // Both conditions are required: the IsExternal parameter must be true and the name
            // must match below.
            if (!IsExternalByParam(element))
            {
                return false;
            }

            var reference = GetStringParam(element, "Reference") ?? string.Empty;
            // An "Int." prefix excludes the element even when IsExternal is true.
            if (reference.StartsWith("Int.", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Any one indicator is enough: an "Ext." prefix, "etancheite", or "isolant" anywhere
            // in the name.
            return reference.StartsWith("Ext.", StringComparison.OrdinalIgnoreCase)
                   || reference.IndexOf("etancheite", StringComparison.OrdinalIgnoreCase) >= 0
                   || (reference.IndexOf("isolant", StringComparison.OrdinalIgnoreCase) >= 0
                       && !reference.StartsWith("Int.", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parse un Material composite de la forme <c>"Couche1 + Couche2 + Couche3"</c> en liste de couches.
        /// </summary>
        public static List<string> ParseCompositeMaterial(string material)
        {
            var layers = new List<string>();
            if (string.IsNullOrWhiteSpace(material))
            {
                return layers;
            }

            // The separator is " + " with its surrounding spaces, so "A+B" stays a single layer.
            var parts = material.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Empty pieces left by extra spaces are dropped, so the list never contains blank
                // layers.
                var trimmed = part.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    layers.Add(trimmed);
                }
            }

            return layers;
        }

        /// <summary>
        /// Retourne le matériau dominant d'un Material composite (première couche), utile pour
        /// le matching de prix ou de facteurs d'émission.
        /// </summary>
        public static string GetDominantMaterial(string material)
        {
            var layers = ParseCompositeMaterial(material);
            // With no layers, the input is returned unchanged, which may be null or whitespace.
            return layers.Count > 0 ? layers[0] : material;
        }

        /// <summary>
        /// Valide la cohérence dimensionnelle d'un élément (Volume ≈ Area × Thickness, Thickness &lt; MAX).
        /// Retourne <c>false</c> + raison explicite si incohérent.
        /// </summary>
        public static bool IsGeometryConsistent(BimElement element, out string reason)
        {
            reason = null;
            if (element == null)
            {
                reason = "Élément null";
                return false;
            }

            // Missing values read as 0, and a 0 disables the corresponding check below.
            var thickness = GetDoubleParam(element, "Thickness");
            var area = GetDoubleParam(element, "Area");
            var volume = GetDoubleParam(element, "Volume");

            // 1. Thickness > MAX_WALL_THICKNESS → incohérent (mur courbe / données corrompues)
            if (thickness > MAX_WALL_THICKNESS)
            {
                reason = $"Épaisseur aberrante ({thickness:F3}m > {MAX_WALL_THICKNESS}m) — probable mur courbe ou données corrompues";
                return false;
            }

            // 2. Volume ≠ Area × Thickness à 20% près (si les 3 sont renseignés)
            if (thickness > 0 && area > 0 && volume > 0)
            {
                // Example: Area 10 and Thickness 0.2 give an expected volume of 2.0. A Volume of
                // 2.5 deviates by 25% and is rejected, while 2.3 deviates by 15% and is accepted.
                var expectedVolume = area * thickness;
                var ratio = Math.Abs(volume - expectedVolume) / expectedVolume;
                if (ratio > 0.20)
                {
                    reason = $"Incohérence Volume/Area×Thickness : Volume={volume:F3}, Area×Thick={expectedVolume:F3}, écart={ratio:P0}";
                    return false;
                }
            }

            return true;
        }

        // ==================== HELPERS PRIVÉS ====================

        private static double GetDoubleParam(BimElement element, string paramName)
        {
            // A dictionary value that cannot be parsed falls through to the property lookup below.
            if (element.Parameters.TryGetValue(paramName, out var value) && TryParseDouble(value, out var result))
            {
                return result;
            }

            // Fallback sur la propriété publique de même nom (insensible à la casse)
            try
            {
                // The property lookup ignores case, so "height" also finds Height. Only properties
                // declared as double are used.
                var property = element.GetType().GetProperty(paramName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                if (property != null && property.PropertyType == typeof(double)
                    && property.GetValue(element) is double propertyValue)
                {
                    return propertyValue;
                }
            }
            catch
            {
                // Propriété ambiguë ou inaccessible : valeur par défaut
            }

            // 0.0 is the shared "unknown" value that every caller tests with > 0.
            return 0.0;
        }

        private static void SetDoubleParam(BimElement element, string paramName, double value)
        {
            // This overwrites or adds the key and stores a boxed double.
            element.Parameters[paramName] = value;
        }

        private static string GetStringParam(BimElement element, string paramName)
        {
            if (element.Parameters.TryGetValue(paramName, out var value) && value != null)
            {
                var str = value.ToString().Trim();
                // A whitespace-only value is treated as missing, so the ?? chains move on to the
                // next parameter.
                return string.IsNullOrEmpty(str) ? null : str;
            }
            return null;
        }

        private static bool TryParseDouble(object value, out double result)
        {
            result = 0.0;
            if (value == null)
            {
                return false;
            }

            // Only double, float, int, long and string are understood. Other types, such as
            // decimal, return false.
            switch (value)
            {
                case double dbl:
                    result = dbl;
                    return true;
                case float fl:
                    result = fl;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                default:
                    string str = value as string;
                    // Strings are parsed with the invariant culture, so "0.28" is accepted and
                    // "0,28" is rejected.
                    return str != null && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            }
        }
    }
}
