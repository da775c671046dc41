/*
 * Checks an IFC file on disk against a fixed series of model-quality rules and returns a
 * ValidationReport with one CheckResult per rule, plus one per category for the parameter rule.
 * ValidateCore opens the file once with xbim's IfcStore. It takes the expected categories and
 * required parameters from the options or from the static defaults, then calls each check in turn
 * and appends its result, so the call order is the report order. Each check queries
 * model.Instances on its own and shares only the open model and the static tables, so no check
 * depends on another's result. The schema and MVD checks also reread the raw STEP header from the
 * file path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Ifc.Adapters
{
    /// <summary>
    /// Holds only a readonly logger and static readonly lookup tables; each validation call opens
    /// and disposes its own model, so nothing carries over from one file to the next.
    /// </summary>
    public class IfcValidator : IIfcValidator
    {
        /// <summary>
        /// Receives the start, summary and error messages; it is set once in the constructor and is
        /// never null afterwards.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Category names checked for presence when the options give no non-empty list.
        /// CountElementsByCategory matches them case-insensitively, and a name it does not know
        /// counts as zero elements, so that name is reported missing.
        /// </summary>
        private static readonly List<string> DefaultExpectedCategories = new List<string>
        {
            "Walls", "Doors", "Windows", "Slabs", "Columns", "Beams", "Roofs"
        };

        /// <summary>
        /// Fallback map from category to required property names. Roofs has no entry, so no
        /// PARAM_ROOFS result appears by default. "Name" is satisfied by the element's own Name
        /// attribute, which GetElementPropertyNames reports as a pseudo-property alongside real
        /// property names.
        /// </summary>
        private static readonly Dictionary<string, List<string>> DefaultRequiredParameters = new Dictionary<string, List<string>>
        {
            { "Walls", new List<string> { "Name" } },
            { "Doors", new List<string> { "Name" } },
            { "Windows", new List<string> { "Name" } },
            { "Slabs", new List<string> { "Name" } },
            { "Columns", new List<string> { "Name" } },
            { "Beams", new List<string> { "Name" } }
        };

        // Table de reference IFC standard : classe IFC entitee -> Property Sets standards attendus
        // Sans ces Psets, les parametres Revit (types) ne sont pas exportes
        // et les proprietaires BET ne peuvent pas valider au moment du transfert documentaire.
        //
        // Reference : buildingSMART IFC4 Property Sets (Common)
        // https://standards.buildingsmart.org/IFC/RELEASE/IFC2x3/TC1/HTML/
        private static readonly Dictionary<string, List<string>> ExpectedStandardPsets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "IIfcWall", new List<string> { "Pset_WallCommon" } },
            { "IIfcDoor", new List<string> { "Pset_DoorCommon" } },
            { "IIfcWindow", new List<string> { "Pset_WindowCommon" } },
            { "IIfcSlab", new List<string> { "Pset_SlabCommon" } },
            { "IIfcColumn", new List<string> { "Pset_ColumnCommon" } },
            { "IIfcBeam", new List<string> { "Pset_BeamCommon" } },
            { "IIfcRoof", new List<string> { "Pset_RoofCommon" } }
        };

        // Table des MVD (Model View Definition) connues pour validation
        private static readonly HashSet<string> KnownValidMvds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CoordinationView_V2.0", "CoordinationView",
            "ReferenceView_V1.2", "ReferenceView_V1.1", "ReferenceView_V1.0", "ReferenceView",
            "DesignTransferView_V1.0", "DesignTransferView",
            "QuantityTakeoffAddOnView",
            "Structural Analysis View"
        };

        /// <summary>
        /// Rejects a null logger at construction, so every check can log without testing for null.
        /// </summary>
        public IfcValidator(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The cast selects the options overload, which then falls back to the default categories
        /// and required parameters.
        /// </summary>
        public Task<ValidationReport> ValidateAsync(string filePath)
            => ValidateAsync(filePath, (IfcValidationOptions?)null);

        public async Task<ValidationReport> ValidateAsync(string filePath, IfcValidationOptions options)
        {
            // All validation work runs synchronously inside ValidateCore on the caller's thread;
            // Task.FromResult only wraps the finished report, so the returned task is already
            // complete.
            return await Task.FromResult(ValidateCore(filePath, options));
        }

        /// <summary>
        /// Always yields a report. A missing file gives a single FILE result. Any exception while
        /// opening or checking adds an ERR result after the results already appended, so a report
        /// may hold some checks followed by ERR.
        /// </summary>
        private ValidationReport ValidateCore(string filePath, IfcValidationOptions? options)
        {
            var report = new ValidationReport { FilePath = filePath };

            // Tested before IfcStore.Open, so a missing path returns early with the FILE result
            // and never reaches the logger or the catch block.
            if (!File.Exists(filePath))
            {
                report.Checks.Add(CheckResult.Ko("FILE", "Fichier IFC", $"Fichier introuvable : {filePath}"));
                return report;
            }

            try
            {
                // Disposed when the try block ends, after the last check; every check receives
                // this same open model.
                using var model = IfcStore.Open(filePath);

                _logger.Info($"Validation IFC démarrée : {filePath}");

                // A null or empty list both fall back to the defaults, so passing an empty list
                // cannot switch the category check off.
                var categories = (options?.ExpectedCategories != null && options.ExpectedCategories.Count > 0)
                    ? options.ExpectedCategories
                    : DefaultExpectedCategories;

                // A non-empty map replaces the defaults entirely rather than merging with them:
                // passing only {"Doors": ["FireRating"]} produces a single PARAM_DOORS result and
                // no other parameter results.
                var requiredParams = (options?.RequiredParametersByCategory != null && options.RequiredParametersByCategory.Count > 0)
                    ? options.RequiredParametersByCategory
                    : DefaultRequiredParameters;

                // 0. IFC Schema & Syntax
                report.Checks.Add(CheckIfcSchema(model, filePath));

                // 1. Catégories présentes
                report.Checks.Add(CheckCategories(model, categories));

                // 2. Parameter mapping par catégorie
                report.Checks.AddRange(CheckParameterMapping(model, requiredParams));

                // 3. Détection IfcBuildingElementProxy
                report.Checks.Add(DetectProxies(model));

                // 4. Structure spatiale IFC — ISO 19650-2 §17.3
                //    Vérifie : chaque élément est rattaché à IfcSpatialStructureElement
                //    (IfcSite / IfcBuilding / IfcStorey) via IfcRelContainedInSpatialStructure
                //    ou IfcRelAggregates
                report.Checks.Add(CheckSpatialStructure(model));

                // 5. Géoréférencement
                //    Vérifie RefLatitude/RefLongitude/RefElevation sur IfcSite
                //    Coordonnées aberrantes → game-breaker pour la coordination BET
                report.Checks.Add(CheckGeoreferencing(model));

                // 6. Ouvertures (HAB)
                //    Vérifie que les IfcOpeningElement sont bien associés à une porte/fenêtre
                //    via IfcRelFillsElement (remplissage). Un trou non rempli est une erreur
                //    fréquente du transfert Revit → IFC.
                report.Checks.Add(CheckEmptyOpenings(model));

                // 7. Informations projet IFC (EIR exigence projet)
                //    Vérifie IfcProject (Name, Description, OwnerHistory) et IfcBuilding.Name
                report.Checks.Add(CheckProjectInfo(model));

                // 8. Système de classification (EIR exigence classification)
                //    Vérifie la présence de IfcClassification et des références de classification
                report.Checks.Add(CheckClassificationSystem(model));

                // 9. Unités du projet (EIR exigence unités)
                //    Vérifie IfcUnitAssignment : longueur = mètres
                report.Checks.Add(CheckProjectUnits(model));

                // 10. Property Sets standard (Pset_WallCommon, Pset_DoorCommon, etc.)
                //     Parametres Revit non exportes sans ces Psets
                report.Checks.Add(CheckStandardPropertySets(model));

                // 11. MVD declaree dans FILE_DESCRIPTION
                //     buildingSMART MVD (Model View Definition) conformite
                report.Checks.Add(CheckMvdDeclaration(model, filePath));

                // 12. Geometrie exportable en IFC (IfcShapeRepresentation par element)
                report.Checks.Add(CheckGeometryRepresentation(model));

                // Each per-category parameter result is its own entry in Checks, so the totals
                // here include them one by one.
                _logger.Info($"Validation terminée : {report.PassedChecks}/{report.TotalChecks} OK");
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the report; the full exception object goes to
                // the logger.
                _logger.Error("Erreur validation IFC : " + ex.Message, ex);
                report.Checks.Add(CheckResult.Ko("ERR", "Erreur système", $"Impossible de valider le fichier : {ex.Message}"));
            }

            return report;
        }

        /// <summary>
        /// Counts each expected category through CountElementsByCategory. A positive count is
        /// recorded with its number, for example "Walls (42)", and zero marks the category missing.
        /// One missing category is enough to make the whole check KO, with one detail per missing
        /// name and the present ones still listed in the message.
        /// </summary>
        private CheckResult CheckCategories(IfcStore model, List<string> expectedCategories)
        {
            var found = new List<string>();
            var missing = new List<string>();

            foreach (var category in expectedCategories)
            {
                var count = CountElementsByCategory(model, category);
                if (count > 0)
                {
                    found.Add($"{category} ({count})");
                }
                else
                {
                    missing.Add(category);
                }
            }

            if (missing.Count == 0)
            {
                return CheckResult.Ok("CAT",
                    "Catégories IFC",
                    "Toutes les catégories attendues sont présentes : " + string.Join(", ", found));
            }

            // The detail Type comes from GetIfcTypeForCategory, which has no entry for "Floors",
            // so a missing Floors category shows its own name as the type.
            var missingDetails = missing.Select(c => new CheckDetail
            {
                Issue = "Catégorie absente du fichier IFC",
                Type = GetIfcTypeForCategory(c),
                ElementName = c
            }).ToList();

            return CheckResult.Ko("CAT",
                "Catégories IFC",
                $"Catégories manquantes : {string.Join(", ", missing)}. " +
                $"Présentes : {string.Join(", ", found)}",
                missingDetails);
        }

        /// <summary>
        /// Produces one result per map entry, with id PARAM_ plus the upper-cased category, for
        /// example PARAM_DOORS. Names available on each product come from GetElementPropertyNames
        /// and are compared case-insensitively with each required name. Each absent
        /// element/parameter pair becomes one detail.
        /// </summary>
        private List<CheckResult> CheckParameterMapping(IfcStore model, Dictionary<string, List<string>> requiredParametersByCategory)
        {
            var results = new List<CheckResult>();

            foreach (var categoryEntry in requiredParametersByCategory)
            {
                var category = categoryEntry.Key;
                var requiredParams = categoryEntry.Value;
                var checkId = "PARAM_" + category.ToUpper();

                var products = GetProductsByCategory(model, category);

                // Zero products counts as not applicable and passes. A category name that
                // GetProductsByCategory does not recognise also lands here, because that helper
                // returns an empty list for it.
                if (products.Count == 0)
                {
                    results.Add(CheckResult.Ok(checkId, $"Paramètres {category}",
                        $"Aucun élément {category} dans le modèle (non applicable)"));
                    continue;
                }

                var missingDetails = new List<CheckDetail>();
                foreach (var product in products)
                {
                    var props = GetElementPropertyNames(product);
                    foreach (var requiredParam in requiredParams)
                    {
                        // props is built anew for each product, so a name found on one element
                        // never satisfies the requirement for another.
                        if (!props.Any(p => string.Equals(p, requiredParam, StringComparison.OrdinalIgnoreCase)))
                        {
                            missingDetails.Add(new CheckDetail
                            {
                                ElementId = product.GlobalId,
                                ElementName = product.Name ?? "Sans nom",
                                Type = product.GetType().Name,
                                Issue = $"Paramètre manquant : {requiredParam}"
                            });
                        }
                    }
                }

                if (missingDetails.Count == 0)
                {
                    results.Add(CheckResult.Ok(checkId, $"Paramètres {category}",
                        $"Tous les {products.Count} éléments {category} ont les paramètres requis " +
                        $"({string.Join(", ", requiredParams)})"));
                }
                else
                {
                    // Details are per missing parameter, so elements are counted by distinct
                    // GlobalId. Three doors each missing two parameters give six details, but the
                    // message reads 3/N.
                    var uniqueElements = missingDetails.Select(d => d.ElementId).Distinct().Count();
                    results.Add(CheckResult.Ko(checkId, $"Paramètres {category}",
                        $"{uniqueElements}/{products.Count} éléments {category} " +
                        $"ont des paramètres manquants",
                        missingDetails));
                }
            }

            return results;
        }

        /// <summary>
        /// Any IfcBuildingElementProxy makes this KO, and every proxy is listed with no cap.
        /// ObjectType is shown in the detail because the proxy class itself carries no category.
        /// </summary>
        private CheckResult DetectProxies(IfcStore model)
        {
            var proxies = model.Instances.OfType<IIfcBuildingElementProxy>().ToList();

            if (proxies.Count == 0)
            {
                return CheckResult.Ok("PROXY", "Détection proxys", "Aucun IfcBuildingElementProxy détecté — mapping IFC correct");
            }

            var details = proxies.Select(p => new CheckDetail
            {
                ElementId = p.GlobalId,
                ElementName = p.Name ?? "Sans nom",
                Type = "IfcBuildingElementProxy",
                Issue = $"Élément exporté en proxy (ObjectType: {p.ObjectType ?? "non défini"})"
            }).ToList();

            return CheckResult.Ko("PROXY", "Détection proxys",
                $"{proxies.Count} IfcBuildingElementProxy détecté(s) — " +
                $"ces éléments sont mal classés dans l'export IFC",
                details);
        }

        /// <summary>
        /// Combines the schema version reported by the store with a raw text scan of the STEP
        /// header. An unreadable version, a failed file read or any missing header keyword each add
        /// an issue, and one issue is enough for KO.
        /// </summary>
        private CheckResult CheckIfcSchema(IfcStore model, string filePath)
        {
            var issues = new List<CheckDetail>();
            string schemaName = "Inconnu";

            try
            {
                var version = model.SchemaVersion;
                // IFC4 and IFC4x1 both display as "IFC4"; any other version shows its enum name.
                if (version == XbimSchemaVersion.Ifc2X3)
                    schemaName = "IFC2x3";
                else if (version == XbimSchemaVersion.Ifc4 || version == XbimSchemaVersion.Ifc4x1)
                    schemaName = "IFC4";
                else
                    schemaName = version.ToString();
            }
            catch
            {
                issues.Add(new CheckDetail { Issue = "Impossible de déterminer le schéma IFC du fichier" });
            }

            // Check STEP header properties from raw file
            bool hasFileDescription = false;
            bool hasFileName = false;
            bool hasFileSchema = false;

            try
            {
                // The file is opened again as plain text, separately from the store. The scan
                // reads at most 50 lines and stops early at the DATA; line that closes the header.
                using var reader = new StreamReader(filePath);
                int linesRead = 0;
                string? line;
                while ((line = reader.ReadLine()) != null && linesRead < 50)
                {
                    linesRead++;
                    // Upper-casing makes the keyword test case-insensitive. A keyword counts only
                    // when it begins a trimmed line, so a keyword that follows another on the same
                    // line is not seen.
                    var trimmed = line.Trim().ToUpper();
                    if (trimmed.StartsWith("FILE_DESCRIPTION")) hasFileDescription = true;
                    if (trimmed.StartsWith("FILE_NAME")) hasFileName = true;
                    if (trimmed.StartsWith("FILE_SCHEMA")) hasFileSchema = true;
                    if (trimmed == "DATA;") break; // Stop at data section
                }
            }
            catch
            {
                issues.Add(new CheckDetail { Issue = "Impossible de lire les entêtes STEP du fichier IFC" });
            }

            // These tests also run after a read failure, when all three flags are still false. A
            // failed read therefore yields four issues: the read error plus three missing headers.
            if (!hasFileDescription)
                issues.Add(new CheckDetail { Issue = "En-tête STEP manquant : FILE_DESCRIPTION" });
            if (!hasFileName)
                issues.Add(new CheckDetail { Issue = "En-tête STEP manquant : FILE_NAME" });
            if (!hasFileSchema)
                issues.Add(new CheckDetail { Issue = "En-tête STEP manquant : FILE_SCHEMA" });

            if (issues.Count == 0)
                return CheckResult.Ok("IFC_SCHEMA", "Schéma IFC",
                    $"Schéma {schemaName} détecté — entêtes STEP valides (FILE_DESCRIPTION, FILE_NAME, FILE_SCHEMA)");

            return CheckResult.Ko("IFC_SCHEMA", "Schéma IFC",
                $"Schéma {schemaName} — {issues.Count} problème(s) d’entête STEP détecté(s)", issues);
        }

        /// <summary>
        /// Builds a set of GlobalIds that some relationship ties into the hierarchy, then flags
        /// every IfcBuildingElement whose id is not in that set. Containment, aggregation, voiding
        /// and filling relations all count, so a door or window that fills an opening passes even
        /// when it is not contained in a storey.
        /// </summary>
        private CheckResult CheckSpatialStructure(IfcStore model)
        {
            // Collecte des IDs des éléments rattachés à une structure spatiale
            var attachedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rel in model.Instances.OfType<IIfcRelContainedInSpatialStructure>())
            {
                foreach (var related in rel.RelatedElements)
                {
                    attachedIds.Add(related.GlobalId);
                }
            }

            // Only products are recorded from aggregation. Other related objects are skipped,
            // since anything that is not a product cannot be one of the building elements tested
            // below.
            foreach (var rel in model.Instances.OfType<IIfcRelAggregates>())
            {
                foreach (var related in rel.RelatedObjects)
                {
                    if (related is IIfcProduct product)
                        attachedIds.Add(product.GlobalId);
                }
            }

            // Ouverture + remplissage association aussi = élément bien rattaché
            foreach (var rel in model.Instances.OfType<IIfcRelVoidsElement>())
            {
                attachedIds.Add(rel.RelatedOpeningElement.GlobalId);
            }
            // RelatedBuildingElement is the door or window placed in the opening; adding it here
            // is what lets such fillers pass the test.
            foreach (var rel in model.Instances.OfType<IIfcRelFillsElement>())
            {
                attachedIds.Add(rel.RelatedBuildingElement.GlobalId);
            }

            // Tous les éléments de construction du modèle
            var allElements = model.Instances.OfType<IIfcBuildingElement>().ToList();

            var issues = new List<CheckDetail>();
            foreach (var elem in allElements)
            {
                // The id set ignores letter case, so two GlobalIds that differ only in case are
                // treated as the same element.
                if (!attachedIds.Contains(elem.GlobalId))
                {
                    issues.Add(new CheckDetail
                    {
                        ElementId = elem.GlobalId,
                        ElementName = elem.Name ?? "Sans nom",
                        Type = elem.GetType().Name,
                        Issue = "Élément non rattaché à la structure spatiale (IfcRelContainedInSpatialStructure / IfcRelAggregates absent)"
                    });
                }
            }

            if (issues.Count == 0)
            {
                return CheckResult.Ok("IFC_SPATIAL", "Structure spatiale IFC",
                    $"Tous les {allElements.Count} éléments sont rattachés à la hiérarchie spatiale");
            }

            // The message counts every unattached element, but only the first 100 details are
            // attached: 250 floating elements give "250/N" with 100 details.
            var unattachedCount = issues.Count;
            var totalCount = allElements.Count;
            return CheckResult.Ko("IFC_SPATIAL", "Structure spatiale IFC",
                $"{unattachedCount}/{totalCount} élément(s) non rattaché(s) à la structure spatiale (éléments flottants)",
                issues.Take(100).ToList());
        }

        /// <summary>
        /// Collects issues from four independent sources into one list: IfcSite reference angles
        /// and elevation, the first building's distance from the origin, the TrueNorth of model
        /// contexts, and IfcMapConversion with its projected CRS. The last three blocks each catch
        /// their own exceptions, so a failure in one keeps the earlier issues and the check still
        /// returns.
        /// </summary>
        private CheckResult CheckGeoreferencing(IfcStore model)
        {
            var issues = new List<CheckDetail>();

            // Récupérer IfcSite (géoréférencement via RefLatitude/RefLongitude/RefElevation)
            var sites = model.Instances.OfType<IIfcSite>().ToList();
            // With no site there is one issue here. The loop below then does nothing and
            // anySiteCoordPresent stays false, which also feeds the TrueNorth test further down.
            if (sites.Count == 0)
            {
                issues.Add(new CheckDetail
                {
                    Type = "IfcSite",
                    Issue = "Aucun IfcSite trouvé — géoréférencement impossible (coordonnées partagées absentes)"
                });
            }

            // Becomes true when any site has a latitude or a longitude. A missing TrueNorth is
            // then only reported when no site carries either angle.
            bool anySiteCoordPresent = false;

            // Vérifie les coordonnées de RefLatitude/RefLongitude/RefElevation (IfcCompoundPlaneAngleMeasure)
            foreach (var site in sites)
            {
                bool hasLat = site.RefLatitude.HasValue;
                bool hasLon = site.RefLongitude.HasValue;

                if (hasLat || hasLon) anySiteCoordPresent = true;

                // Validation latitude [-90, 90]
                if (hasLat)
                {
                    // ConvertCompoundPlaneAngle gives decimal degrees: (-33, 52, 4, 0) becomes
                    // -33.8678 and passes, while (95, 0, 0, 0) becomes 95 and is flagged. The
                    // bounds themselves are allowed.
                    double lat = ConvertCompoundPlaneAngle(site.RefLatitude);
                    if (lat < -90 || lat > 90)
                    {
                        issues.Add(new CheckDetail
                        {
                            ElementId = site.GlobalId,
                            ElementName = site.Name ?? "IfcSite",
                            Type = "IfcSite",
                            Issue = $"Latitude aberrante : {lat:F4}° (plage valide : -90 à +90)"
                        });
                    }
                }

                // Validation longitude [-180, 180]
                if (hasLon)
                {
                    double lon = ConvertCompoundPlaneAngle(site.RefLongitude);
                    if (lon < -180 || lon > 180)
                    {
                        issues.Add(new CheckDetail
                        {
                            ElementId = site.GlobalId,
                            ElementName = site.Name ?? "IfcSite",
                            Type = "IfcSite",
                            Issue = $"Longitude aberrante : {lon:F4}° (plage valide : -180 à +180)"
                        });
                    }
                }

                // Élévation de référence (tolérée jusqu'à 10 000 m)
                if (site.RefElevation.HasValue && Math.Abs(site.RefElevation.Value) > 10000.0)
                {
                    // The elevation is compared by absolute value with no unit conversion, so
                    // -12000 is flagged just like 12000, and exactly 10000 passes.
                    issues.Add(new CheckDetail
                    {
                        ElementId = site.GlobalId,
                        ElementName = site.Name ?? "IfcSite",
                        Type = "IfcSite",
                        Issue = $"Élévation de référence aberrante : {site.RefElevation.Value:F1} m (> 10 000 m)"
                    });
                }

                // Site sans aucune coordonnée = problème (import Revit non géoréférencé)
                if (!hasLat && !hasLon)
                {
                    // Only a site lacking both angles gets this issue; a site with just a latitude
                    // or just a longitude passes this test.
                    issues.Add(new CheckDetail
                    {
                        ElementId = site.GlobalId,
                        ElementName = site.Name ?? "IfcSite",
                        Type = "IfcSite",
                        Issue = "IfcSite sans RefLatitude ni RefLongitude — aucune géolocalisation définie"
                    });
                }
            }

            // Coordonnées projet aberrantes : placement IfcProject beaucoup trop loin
            // (impossible de coordonner avec un voisin/infra)
            var project = model.Instances.OfType<IIfcProject>().FirstOrDefault();
            if (project != null)
            {
                try
                {
                    // The project only has to exist; its own placement is not read. Only the first
                    // IfcBuilding is examined, and only when it has a local placement relative to
                    // a 3D axis placement; any other placement shape is skipped without an issue.
                    var firstBuilding = model.Instances.OfType<IIfcBuilding>().FirstOrDefault();
                    if (firstBuilding != null)
                    {
                        var bldPlacement = firstBuilding.ObjectPlacement as IIfcLocalPlacement;
                        if (bldPlacement != null)
                        {
                            var relativePlacement = bldPlacement.RelativePlacement as IIfcAxis2Placement3D;
                            if (relativePlacement != null && relativePlacement.Location is not null)
                            {
                                var coords = relativePlacement.Location.Coordinates.ToList();
                                if (coords.Count >= 2)
                                {
                                    double x = (double)coords[0];
                                    double y = (double)coords[1];
                                    // Horizontal distance only, with Z ignored and raw coordinate
                                    // values used. x=9000, y=6000 gives about 10817 and is
                                    // flagged, while x=6000, y=8000 gives exactly 10000 and
                                    // passes, because the test is strictly greater.
                                    double distance = Math.Sqrt(x * x + y * y);
                                    // Plage tolérable : ±10 000 m
                                    if (distance > 10000.0)
                                    {
                                        issues.Add(new CheckDetail
                                        {
                                            ElementId = firstBuilding.GlobalId,
                                            ElementName = firstBuilding.Name ?? "IfcBuilding",
                                            Type = "IfcBuilding",
                                            Issue = $"Coordonnées projet éloignées de l'origine : " +
                                                    $"X={x:F1}, Y={y:F1} ({distance:F0} m de l'origine — seuil 10000 m) — coordination/clash impossible"
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* best-effort */ }
            }

            // TrueNorth (geolocalisation IFC pour bureaux d'etudes)
            // Verifie dans IfcGeometricRepresentationContext si TrueNorth est defini
            try
            {
                // Only contexts whose ContextType text equals "Model", ignoring case, are
                // examined. When there are none, nothing about TrueNorth is reported, even for a
                // model with no site angles.
                var contexts = model.Instances.OfType<IIfcGeometricRepresentationContext>()
                    .Where(c => string.Equals(c.ContextType?.ToString(), "Model", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (contexts.Count > 0)
                {
                    bool hasTrueNorth = false;

                    foreach (var ctx in contexts)
                    {
                        // TrueNorth est defini ?
                        if (ctx.TrueNorth != null)
                        {
                            // Only the first context with a TrueNorth is checked, because of the
                            // break below. A direction such as (0.0005, 0.0005) has a magnitude of
                            // about 0.0007, below the 0.001 limit, and is flagged.
                            hasTrueNorth = true;
                            // Verifier validite : direction non nulle
                            var trueNorth = ctx.TrueNorth;
                            var dirs = trueNorth.DirectionRatios.ToList();
                            if (dirs.Count >= 2)
                            {
                                double x = (double)dirs[0];
                                double y = (double)dirs[1];
                                // Direction nulle = invalide
                                if (Math.Sqrt(x * x + y * y) < 0.001)
                                {
                                    issues.Add(new CheckDetail
                                    {
                                        Type = "IfcGeometricRepresentationContext",
                                        Issue = $"TrueNorth direction invalide : ({x:F4}, {y:F4}) — magnitude nulle"
                                    });
                                }
                            }
                            break;
                        }
                    }

                    // TrueNorth absent ET aucune coordonnee IfcSite = pas de geolocalisation BIM
                    if (!hasTrueNorth && !anySiteCoordPresent)
                    {
                        issues.Add(new CheckDetail
                        {
                            Type = "IfcGeometricRepresentationContext",
                            Issue = "TrueNorth non défini et aucune géolocalisation IfcSite — orientation géographique du modèle inconnue"
                        });
                    }
                }
            }
            catch { /* best-effort */ }

            // IfcMapConversion — géocodage géographique IFC4
            // Requis pour la coordination BIM multi-discipline et l'interopérabilité bureaux d'études
            try
            {
                var mapConversions = model.Instances.OfType<IIfcMapConversion>().ToList();
                if (mapConversions.Count > 0)
                {
                    foreach (var mapConv in mapConversions)
                    {
                        // Both offsets within 0.001 of zero are read as an unset origin. A real
                        // offset in either value lets that conversion pass, and each conversion is
                        // judged separately.
                        double eastings = (double)mapConv.Eastings;
                        double northings = (double)mapConv.Northings;

                        // Eastings et Northings égaux à zéro = point d'origine non défini
                        if (Math.Abs(eastings) < 0.001 && Math.Abs(northings) < 0.001)
                        {
                            issues.Add(new CheckDetail
                            {
                                Type = "IfcMapConversion",
                                Issue = $"IfcMapConversion avec Eastings={eastings:F1} et Northings={northings:F1} — géoréférencement CRS non configuré"
                            });
                        }
                    }

                    // IfcProjectedCRS absent = système de coordonnées non identifié
                    var projectedCRS = model.Instances.OfType<IIfcProjectedCRS>().ToList();
                    // The CRS test runs once, and only when at least one map conversion exists. A
                    // model with no IfcMapConversion, which includes any IFC2x3 file since that
                    // schema has no such entity, raises nothing in this block.
                    if (projectedCRS.Count == 0)
                    {
                        issues.Add(new CheckDetail
                        {
                            Type = "IfcProjectedCRS",
                            Issue = "IfcMapConversion présent mais IfcProjectedCRS absent — système de coordonnées non identifié (EPSG manquant)"
                        });
                    }
                }
            }
            catch { /* best-effort */ }

            // The OK message mentions only the site count. Any issue, whatever block raised it,
            // makes the whole check KO, and its message counts all of them.
            if (issues.Count == 0)
            {
                return CheckResult.Ok("IFC_GEOREF", "Géoréférencement",
                    $"Coordonnées projet cohérentes ({(sites.Count > 0 ? $"{sites.Count} IfcSite détecté(s)" : "aucun IfcSite")})");
            }

            return CheckResult.Ko("IFC_GEOREF", "Géoréférencement",
                $"{issues.Count} problème(s) de géoréférencement détecté(s) — coordination impossible",
                issues);
        }

        /// <summary>
        /// Convertit un IfcCompoundPlaneAngleMeasure (degrés + minutes + secondes + microsecondes)
        /// en angle décimal (degrés). Format IFC : DMS avec 4 composants.
        /// </summary>
        private static double ConvertCompoundPlaneAngle(IEnumerable<long> components)
        {
            // IfcCompoundPlaneAngleMeasure = (Deg, Min, Sec, MicroSec)
            // Exemple : (48, 51, 30, 0) = 48 + 51/60 + 30/3600 + 0/3_600_000_000 = 48.8583 degrés
            var list = components.ToList();
            // Trailing components that are absent default to zero, so (45, 30) gives 45.5 and an
            // empty sequence gives 0.
            double deg = list.Count > 0 ? list[0] : 0;
            double min = list.Count > 1 ? list[1] : 0;
            double sec = list.Count > 2 ? list[2] : 0;
            double micro = list.Count > 3 ? list[3] : 0;

            // The sign comes from the degree component alone and is applied after adding the
            // absolute degrees to the other parts as given. For (-33, 52, 4, 0) that is -(33 +
            // 0.8667 + 0.0011) = -33.8678.
            double sign = deg < 0 ? -1 : 1;
            return sign * (Math.Abs(deg) + min / 60.0 + sec / 3600.0 + micro / 3_600_000_000.0);
        }

        /// <summary>
        /// Treats an opening as filled when any IfcRelFillsElement names it. Every other opening is
        /// reported together with the element it cuts.
        /// </summary>
        private CheckResult CheckEmptyOpenings(IfcStore model)
        {
            // Collecte des ouvertures remplies (porte/fenetre associee)
            var filledOpeningIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in model.Instances.OfType<IIfcRelFillsElement>())
            {
                // A fills relation with no opening is skipped, so reading its GlobalId is never
                // attempted.
                if (rel.RelatingOpeningElement != null)
                {
                    filledOpeningIds.Add(rel.RelatingOpeningElement.GlobalId);
                }
            }

            var openings = model.Instances.OfType<IIfcOpeningElement>().ToList();
            var emptyOpenings = new List<CheckDetail>();

            foreach (var opening in openings)
            {
                if (!filledOpeningIds.Contains(opening.GlobalId))
                {
                    // Retrouver l'element host via IfcRelVoidsElement
                    var relatedHosts = model.Instances.OfType<IIfcRelVoidsElement>()
                        .Where(r => r.RelatedOpeningElement.GlobalId == opening.GlobalId)
                        .ToList();
                    // For each unfilled opening the host lookup scans every voids relation again
                    // and keeps the first match. An opening with no voids relation is reported
                    // with an unknown host.
                    string hostInfo = "hôte inconnu";
                    if (relatedHosts.Count > 0)
                    {
                        var host = relatedHosts[0].RelatingBuildingElement;
                        hostInfo = $"{host.GetType().Name} \"{host.Name ?? "Sans nom"}\" (Id={host.GlobalId})";
                    }

                    emptyOpenings.Add(new CheckDetail
                    {
                        ElementId = opening.GlobalId,
                        ElementName = opening.Name ?? "Sans nom",
                        Type = "IfcOpeningElement",
                        Issue = $"Ouverture sans remplissage (pas de porte/fenêtre associée) — hôte : {hostInfo}"
                    });
                }
            }

            if (emptyOpenings.Count == 0)
            {
                return CheckResult.Ok("IFC_OPENING", "Ouvertures IFC",
                    $"Toutes les {openings.Count} ouverture(s) sont remplies (porte/fenêtre associée)");
            }

            // At most 100 details are attached, but the message uses the full count of empty
            // openings.
            return CheckResult.Ko("IFC_OPENING", "Ouvertures IFC",
                $"{emptyOpenings.Count}/{openings.Count} ouverture(s) sans remplissage (trou(s) non rempli(s))",
                emptyOpenings.Take(100).ToList());
        }

        /// <summary>
        /// Checks the first IfcProject found, its OwnerHistory and the first IfcBuilding; each gap
        /// adds one detail, and any detail makes the check KO. Without a project it returns at once
        /// with that single issue and skips the building test.
        /// </summary>
        private CheckResult CheckProjectInfo(IfcStore model)
        {
            var issues = new List<CheckDetail>();
            var project = model.Instances.OfType<IIfcProject>().FirstOrDefault();
            if (project == null)
            {
                issues.Add(new CheckDetail { Issue = "Aucun IfcProject trouvé dans le fichier" });
                return CheckResult.Ko("IFC_PROJECT_INFO", "Informations projet (EIR)",
                    "IfcProject absent du fichier IFC", issues);
            }

            // Nom de projet
            if (string.IsNullOrWhiteSpace(project.Name?.ToString()))
            {
                issues.Add(new CheckDetail
                {
                    ElementId = project.GlobalId,
                    Type = "IfcProject",
                    Issue = "IfcProject.Name non renseigné (requis par l'EIR)"
                });
            }

            // Description du projet
            if (string.IsNullOrWhiteSpace(project.Description?.ToString()))
            {
                issues.Add(new CheckDetail
                {
                    ElementId = project.GlobalId,
                    Type = "IfcProject",
                    Issue = "IfcProject.Description non renseigné"
                });
            }

            // OwnerHistory — contient les infos auteur/application/date
            var ownerHistory = project.OwnerHistory;
            // Without an OwnerHistory the application and user tests are skipped, so the whole
            // history yields one issue instead of several.
            if (ownerHistory == null)
            {
                issues.Add(new CheckDetail
                {
                    ElementId = project.GlobalId,
                    Type = "IfcProject",
                    Issue = "OwnerHistory absent — impossible d'identifier l'auteur/application"
                });
            }
            else
            {
                // Application (OwningApplication)
                if (ownerHistory.OwningApplication == null ||
                    string.IsNullOrWhiteSpace(ownerHistory.OwningApplication.ApplicationFullName))
                {
                    issues.Add(new CheckDetail
                    {
                        ElementId = project.GlobalId,
                        Type = "IfcOwnerHistory",
                        Issue = "OwningApplication.ApplicationFullName non renseigné"
                    });
                }

                // Personne/organisation (OwningUser)
                if (ownerHistory.OwningUser == null)
                {
                    issues.Add(new CheckDetail
                    {
                        ElementId = project.GlobalId,
                        Type = "IfcOwnerHistory",
                        Issue = "OwningUser absent — auteur du modèle non identifiable"
                    });
                }
                else
                {
                    // Vérifier que la personne ou l'organisation est renseignée
                    if (ownerHistory.OwningUser.ThePerson == null && ownerHistory.OwningUser.TheOrganization == null)
                    {
                        issues.Add(new CheckDetail
                        {
                            ElementId = project.GlobalId,
                            Type = "IfcOwnerHistory",
                            Issue = "OwningUser sans personne ni organisation identifiée"
                        });
                    }
                }
            }

            // IfcBuilding avec Name
            var building = model.Instances.OfType<IIfcBuilding>().FirstOrDefault();
            if (building == null)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "Aucun IfcBuilding trouvé — structure spatiale incomplète"
                });
            }
            else
            {
                if (string.IsNullOrWhiteSpace(building.Name?.ToString()))
                {
                    issues.Add(new CheckDetail
                    {
                        ElementId = building.GlobalId,
                        Type = "IfcBuilding",
                        Issue = "IfcBuilding.Name non renseigné"
                    });
                }
            }

            if (issues.Count == 0)
            {
                // On this path ownerHistory and its OwningApplication are both non-null, because
                // either being null would have added an issue; the null-conditional chain only
                // guards the display text.
                return CheckResult.Ok("IFC_PROJECT_INFO", "Informations projet (EIR)",
                    $"Projet \"{project.Name}\" — application \"{ownerHistory?.OwningApplication?.ApplicationFullName ?? ""}\" — informations complètes");
            }

            return CheckResult.Ko("IFC_PROJECT_INFO", "Informations projet (EIR)",
                $"{issues.Count} information(s) projet manquante(s) (exigences EIR)", issues);
        }

        /// <summary>
        /// Applies two independent tests. A classification system or reference must exist somewhere
        /// in the model, and no more than 10% of building elements may lack a link through
        /// IfcRelAssociatesClassification.
        /// </summary>
        private CheckResult CheckClassificationSystem(IfcStore model)
        {
            var classifications = model.Instances.OfType<IIfcClassification>().ToList();
            var classificationReferences = model.Instances.OfType<IIfcClassificationReference>().ToList();
            var associatesClassifications = model.Instances.OfType<IIfcRelAssociatesClassification>().ToList();

            // Vérifier aussi les références associées aux éléments
            var classifiedElementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only products are recorded, so an association attached to a type or another
            // non-product object does not make an element classified.
            foreach (var assoc in associatesClassifications)
            {
                foreach (var related in assoc.RelatedObjects)
                {
                    if (related is IIfcProduct product)
                    {
                        classifiedElementIds.Add(product.GlobalId);
                    }
                }
            }

            // Compter les éléments du modèle
            int totalElements = model.Instances.OfType<IIfcBuildingElement>().Count();

            int classifiedCount = 0;
            // Building elements are enumerated a second time to match ids; totalElements equals
            // the number visited here.
            foreach (var elem in model.Instances.OfType<IIfcBuildingElement>())
            {
                if (classifiedElementIds.Contains(elem.GlobalId))
                    classifiedCount++;
            }

            var issues = new List<CheckDetail>();

            // Système de classification déclaré
            if (classifications.Count == 0 && classificationReferences.Count == 0)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "Aucun système de classification détecté (IfcClassification absent) — exigence EIR non satisfaite"
                });
            }

            // Taux de classification des éléments (tolérance : plus de 10% non classifiés = problème)
            if (totalElements > 0 && classifiedCount == 0)
            {
                // When no element is classified, the ratio branch is skipped and this single issue
                // is raised instead.
                issues.Add(new CheckDetail
                {
                    Issue = $"Aucun des {totalElements} éléments n'est classifié (IfcRelAssociatesClassification absent)"
                });
            }
            else if (totalElements > 0 && classifiedCount < totalElements)
            {
                int unclassifiedCount = totalElements - classifiedCount;
                double ratio = (double)unclassifiedCount / totalElements;
                // The limit is strictly above 10%. With 50 elements, 45 classified leaves 5
                // (exactly 10%) and passes, while 44 leaves 6 and is reported as "6/50 (12%)". A
                // model with no building elements passes this part whenever a system exists.
                if (ratio > 0.10) // plus de 10% non classifiés
                {
                    issues.Add(new CheckDetail
                    {
                        Issue = $"{unclassifiedCount}/{totalElements} élément(s) non classifié(s) ({ratio * 100:F0}%)"
                    });
                }
            }

            if (issues.Count == 0)
            {
                // System names are listed on success. When only references exist the name list is
                // empty, and the reference count is shown instead.
                var names = string.Join(", ", classifications.Select(c => !string.IsNullOrEmpty(c.Name) ? c.Name.ToString() : "Sans nom"));
                if (string.IsNullOrEmpty(names))
                    names = $"{classificationReferences.Count} référence(s)";

                return CheckResult.Ok("IFC_CLASSIFICATION", "Système de classification (EIR)",
                    $"Classification présente : {names} — {classifiedCount}/{totalElements} élément(s) classifié(s)");
            }

            return CheckResult.Ko("IFC_CLASSIFICATION", "Système de classification (EIR)",
                $"{issues.Count} problème(s) de classification détecté(s)", issues);
        }

        /// <summary>
        /// Reads the unit assignment of the first project and requires a length, an area and a
        /// volume unit. The length unit must be an SI metre, or a conversion-based unit whose name
        /// matches none of the imperial keywords.
        /// </summary>
        private CheckResult CheckProjectUnits(IfcStore model)
        {
            var issues = new List<CheckDetail>();
            var project = model.Instances.OfType<IIfcProject>().FirstOrDefault();
            // A missing project and a missing unit assignment produce the same single issue.
            if (project == null || project.UnitsInContext == null)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "IfcUnitAssignment absent — unités du projet non définies"
                });
                return CheckResult.Ko("IFC_UNITS", "Unités du projet (EIR)",
                    "Unités du projet non définies", issues);
            }

            var unitsInContext = project.UnitsInContext;
            var units = unitsInContext.Units.ToList();

            bool foundLength = false;
            bool foundArea = false;
            bool foundVolume = false;

            foreach (var unit in units)
            {
                // IfcSIUnit
                if (unit is IIfcSIUnit siUnit)
                {
                    // Only Name is compared, not the prefix, so a millimetre (METRE with a MILLI
                    // prefix) counts as metric and passes.
                    if (siUnit.UnitType == IfcUnitEnum.LENGTHUNIT)
                    {
                        foundLength = true;
                        if (siUnit.Name != IfcSIUnitName.METRE)
                        {
                            issues.Add(new CheckDetail
                            {
                                Issue = $"Unité de longueur non métrique : {siUnit.Name} (EIR exige METRE)"
                            });
                        }
                    }
                    if (siUnit.UnitType == IfcUnitEnum.AREAUNIT) foundArea = true;
                    if (siUnit.UnitType == IfcUnitEnum.VOLUMEUNIT) foundVolume = true;
                }
                else if (unit is IIfcConversionBasedUnit convUnit)
                {
                    // Unité convertie (pouces, pieds, etc.)
                    var unitName = convUnit.Name != null ? convUnit.Name.ToString() : "";
                    // A conversion-based length unit counts as found and is flagged only by
                    // lower-cased English or French keywords; a name such as "yard" raises
                    // nothing. Conversion-based area or volume units never set foundArea or
                    // foundVolume.
                    if (convUnit.UnitType == IfcUnitEnum.LENGTHUNIT)
                    {
                        foundLength = true;
                        // Signaler si non métrique
                        if (unitName.ToLower().Contains("foot") || unitName.ToLower().Contains("feet") ||
                            unitName.ToLower().Contains("inch") || unitName.ToLower().Contains("pied") ||
                            unitName.ToLower().Contains("pouce"))
                        {
                            issues.Add(new CheckDetail
                            {
                                Issue = $"Unité de longueur impériale détectée : \"{unitName}\" — EIR exige des unités métriques (mètres)"
                            });
                        }
                    }
                }
            }

            // Each missing unit type is a separate issue, so a model that defines only a length
            // unit gets two issues here.
            if (!foundLength)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "Unité de longueur (LENGTHUNIT) non définie dans IfcUnitAssignment"
                });
            }
            if (!foundArea)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "Unité de surface (AREAUNIT) non définie dans IfcUnitAssignment"
                });
            }
            if (!foundVolume)
            {
                issues.Add(new CheckDetail
                {
                    Issue = "Unité de volume (VOLUMEUNIT) non définie dans IfcUnitAssignment"
                });
            }

            if (issues.Count == 0)
            {
                return CheckResult.Ok("IFC_UNITS", "Unités du projet (EIR)",
                    $"Unités SI conformes — {units.Count} unité(s) définie(s) (longueur, surface, volume)");
            }

            return CheckResult.Ko("IFC_UNITS", "Unités du projet (EIR)",
                $"{issues.Count} problème(s) d'unités détecté(s) — conformité EIR non satisfaite", issues);
        }

        // ===========================================================
        // Property Sets standard IFC manquants
        // ===========================================================
        // Cette validation detecte les elements IFC pour lesquels les Property Sets
        // standards (Pset_*Common) ne sont pas presents. Sans ces Psets :
        // - les parametres Revit (types) ne sont pas exportes vers IFC
        // - les bureaux d'etudes ne peuvent pas exploiter ces proprietes
        // - lors d'un transfert documentaire, c'est le debut de l'erreur BET
        private CheckResult CheckStandardPropertySets(IfcStore model)
        {
            // Takes each element of the types keyed in ExpectedStandardPsets and collects the
            // names of property sets attached through IsDefinedBy. It counts each expected set the
            // element lacks and gathers any names that do not start with Pset_, Qto_ or
            // BaseQuantities. Missing standard sets make the check KO; custom names alone only
            // change the OK message.
            var issues = new List<CheckDetail>();
            int totalElements = 0;
            // Counts missing element/set pairs. With one expected set per type, this equals the
            // number of elements lacking their set, which the summary's
            // "missingCount/totalElements" wording assumes.
            int missingCount = 0;

            // Set pour identifier les Psets additionnels (non-standard)
            var nonStandardPsetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int elementsOnlyWithCustomPsets = 0;

            foreach (var kvp in ExpectedStandardPsets)
            {
                var ifcTypeName = kvp.Key;
                var expectedPsets = kvp.Value;

                // Recupere tous les elements de ce type
                var elements = GetBuildingElementsByIfcType(model, ifcTypeName);
                // A key that GetBuildingElementsByIfcType does not list yields no elements, so any
                // new entry in the table also needs a matching case in that switch.
                if (elements.Count == 0) continue;

                foreach (var elem in elements)
                {
                    totalElements++;
                    var foundPsetNames = new List<string>();

                    // Parcourt IsDefinedBy (IfcRelDefinesByProperties) pour trouver les Psets
                    try
                    {
                        var obj = elem as IIfcObject;
                        // continue skips both the expected-set test and the custom-name scan for
                        // this element, although totalElements has already counted it.
                        if (obj == null) continue;

                        foreach (var relDef in obj.IsDefinedBy)
                        {
                            var propSetDef = relDef.RelatingPropertyDefinition;

                            // Soit directement un IfcPropertySet
                            if (propSetDef is IIfcPropertySet psSet)
                            {
                                // A null set name is stored as an empty string, so the comparisons
                                // below never meet null, and empty names are later left out of the
                                // custom list.
                                foundPsetNames.Add(psSet.Name ?? "");
                            }
                            // Soit IfcPropertySetDefinitionSelect = selection
                            else if (propSetDef != null)
                            {
                                try
                                {
                                    // For a definition that is not itself a property set, any
                                    // property sets inside its PropertySetDefinitions are taken.
                                    // An error here is swallowed per relation, so the other
                                    // relations are still read.
                                    var selectType = propSetDef.PropertySetDefinitions;
                                    if (selectType is System.Collections.IEnumerable enumerable)
                                    {
                                        foreach (var item in enumerable)
                                        {
                                            if (item is IIfcPropertySet psNested)
                                            {
                                                foundPsetNames.Add(psNested.Name ?? "");
                                            }
                                        }
                                    }
                                }
                                catch { /* best-effort */ }
                            }
                        }
                    }
                    catch { /* best-effort */ }

                    // Verifie si les Psets standard attendus sont presents
                    foreach (var expectedPset in expectedPsets)
                    {
                        bool found = foundPsetNames.Any(n =>
                            string.Equals(n, expectedPset, StringComparison.OrdinalIgnoreCase));
                        if (!found)
                        {
                            missingCount++;
                            // Details stop at 100, but missingCount keeps counting, so the summary
                            // still reflects every gap.
                            if (issues.Count < 100)
                            {
                                issues.Add(new CheckDetail
                                {
                                    ElementId = elem.GlobalId,
                                    ElementName = elem.Name ?? "Sans nom",
                                    Type = elem.GetType().Name,
                                    Issue = $"Property Set standard manquant : {expectedPset} — " +
                                            "propriétés Revit non mappées vers IFC"
                                });
                            }
                        }
                    }

                    // Collecte des Psets non-standard
                    foreach (var psetName in foundPsetNames)
                    {
                        // Standard prefixes are skipped regardless of case: "Pset_WallCommon" and
                        // "Qto_WallBaseQuantities" are ignored, while a name such as "Custom Data"
                        // is stored once for the whole model because the set ignores case.
                        if (!string.IsNullOrEmpty(psetName) &&
                            !psetName.StartsWith("Pset_", StringComparison.OrdinalIgnoreCase) &&
                            !psetName.StartsWith("Qto_", StringComparison.OrdinalIgnoreCase) &&
                            !psetName.StartsWith("BaseQuantities", StringComparison.OrdinalIgnoreCase))
                        {
                            nonStandardPsetNames.Add(psetName);
                        }
                    }
                }
            }

            // totalElements is zero only when none of the keyed types exist, so a model containing
            // slabs alone is still checked.
            if (totalElements == 0) {
                // Modèle vide ou catégories non pertinentes : nothing to validate
                return CheckResult.Ok("IFC_PSET", "Property Sets standard (interopérabilité)",
                    "Aucun élément à vérifier (modèle vide ou catégories non mappées)");
            }

            // Signalement si des Psets non-standard sont presents
            if (nonStandardPsetNames.Count > 0 && issues.Count < 100)
            {
                // Up to ten names are listed; with 13 custom names the text ends with "... (+3)".
                // This summary detail is appended only while fewer than 100 details exist.
                string psetList = string.Join(", ", nonStandardPsetNames.Take(10));
                if (nonStandardPsetNames.Count > 10)
                    psetList += $"... (+{nonStandardPsetNames.Count - 10})";

                issues.Add(new CheckDetail
                {
                    Type = "IfcPropertySet",
                    Issue = $"{nonStandardPsetNames.Count} Property Set(s) non-standard détecté(s) : {psetList} — conventions BET spécifiques, interopérabilité réduite"
                });
            }

            // Reached only when elements exist. OK here requires both no missing standard set and
            // no custom name.
            if (missingCount == 0 && nonStandardPsetNames.Count == 0)
            {
                return CheckResult.Ok("IFC_PSET", "Property Sets standard (interopérabilité)",
                    $"{totalElements} élément(s) vérifiés — tous les Pset_*Common standard sont présents");
            }

            // Psets standard manquants = KO ; sinon simple signalement des conventions non-standard
            string summary = missingCount > 0
                ? $"{missingCount}/{totalElements} élément(s) sans Property Set standard (perte de données Revit → IFC)"
                : $"Psets standard présents — {nonStandardPsetNames.Count} convention(s) BET non-standard détectée(s)";

            // When only custom names were found, the result is OK and the issues list, including
            // the custom-name detail, is not attached.
            return missingCount > 0
                ? CheckResult.Ko("IFC_PSET", "Property Sets standard (interopérabilité)", summary, issues)
                : CheckResult.Ok("IFC_PSET", "Property Sets standard (interopérabilité)", summary);
        }

        // ===========================================================
        // MVD (Model View Definition) manquante dans FILE_DESCRIPTION
        // ===========================================================
        // Detecte l'absence de la MVD (Model View Definition) dans le bloc FILE_DESCRIPTION
        // du header STEP IFC. La MVD declare le sous-ensemble IFC utilise pour l'echange
        // (CoordinationView_V2.0, ReferenceView_V1.2, etc.). Sans MVD declaree, le bureau
        // d'etudes recepteur ne peut pas savoir quel sous-ensemble IFC attendre/utiliser.
        private CheckResult CheckMvdDeclaration(IfcStore model, string filePath)
        {
            // Finds the view definition by scanning at most 50 raw lines for the first line that
            // starts with FILE_DESCRIPTION. It then takes the bracketed name that follows
            // ViewDefinition on that same line. A missing name is KO, and so is a name that is not
            // in KnownValidMvds.
            var issues = new List<CheckDetail>();
            string foundMvd = "";

            // Lecture du header STEP (premieres 50 lignes)
            try
            {
                using var reader = new StreamReader(filePath);
                int linesRead = 0;
                string? line;
                while ((line = reader.ReadLine()) != null && linesRead < 50)
                {
                    linesRead++;
                    if (line.Trim().StartsWith("FILE_DESCRIPTION", StringComparison.OrdinalIgnoreCase))
                    {
                        // Format STEP : FILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');
                        var match = Regex.Match(line, @"ViewDefinition\s*\[([^\]]+)\]", RegexOptions.IgnoreCase);
                        // For example, a line containing ViewDefinition [ReferenceView_V1.2]
                        // captures ReferenceView_V1.2, which the known set accepts. The bracket
                        // must be on the FILE_DESCRIPTION line itself, because the scan stops
                        // there either way.
                        if (match.Success)
                        {
                            foundMvd = match.Groups[1].Value.Trim();
                            break; // arrete au premier FILE_DESCRIPTION (il peut y en avoir un seul en principe)
                        }
                        else
                        {
                            // FILE_DESCRIPTION present mais sans MVD declaree
                            break;
                        }
                    }
                    // Stops at the start of the data section, so data lines are never searched for
                    // a header.
                    if (line.Trim().ToUpper() == "DATA;") break;
                }
            }
            catch { /* best-effort */ }

            // A read error leaves foundMvd empty, so that case also ends here as KO.
            if (string.IsNullOrEmpty(foundMvd))
            {
                issues.Add(new CheckDetail
                {
                    Type = "FILE_DESCRIPTION",
                    Issue = "Aucune MVD (Model View Definition) déclarée dans FILE_DESCRIPTION — " +
                            "le sous-ensemble IFC attendu est indéfini, risque de perte à l'échange"
                });
                return CheckResult.Ko("IFC_MVD", "MVD (Model View Definition)",
                    "MVD absente du fichier IFC — sous-ensemble d'échange non défini", issues);
            }

            // Verifier la validite connue
            if (!KnownValidMvds.Contains(foundMvd))
            {
                // The lookup ignores case; the message shows only the first five names as the set
                // enumerates them.
                issues.Add(new CheckDetail
                {
                    Type = "FILE_DESCRIPTION",
                    Issue = $"MVD non-standard détectée : \"{foundMvd}\" — MVDs reconnues : " +
                            string.Join(", ", KnownValidMvds.Take(5)) + "..."
                });
            }

            if (issues.Count == 0)
            {
                return CheckResult.Ok("IFC_MVD", "MVD (Model View Definition)",
                    $"MVD déclarée : {foundMvd} — conforme pour l'échange");
            }

            // Severite : KO (non standard). Les bureaux d'etudes recommandent
            // CoordinationView / ReferenceView minimum
            return CheckResult.Ko("IFC_MVD", "MVD (Model View Definition)",
                $"MVD \"{foundMvd}\" — non reconnue comme standard d'échange", issues);
        }

        // ===========================================================
        // Géométrie exportable en IFC
        // ===========================================================
        // Verifie que chaque element de construction a une representation geometrique
        // non vide (IfcShapeRepresentation avec au moins un item).
        private CheckResult CheckGeometryRepresentation(IfcStore model)
        {
            // An element has geometry when at least one representation in its product shape holds
            // at least one item. A missing representation, an empty list, or an exception while
            // reading it all count as no geometry.
            var elements = model.Instances.OfType<IIfcBuildingElement>().ToList();
            var issues = new List<CheckDetail>();

            foreach (var elem in elements)
            {
                // Verifier que l'element a une representation non vide
                bool hasGeometry = false;
                try
                {
                    if (elem.Representation != null && elem.Representation.Representations != null)
                    {
                        foreach (var rep in elem.Representation.Representations)
                        {
                            // Une representation vide (Items nul ou count=0) = PAS de geometrie
                            if (rep.Items != null && rep.Items.Any())
                            {
                                hasGeometry = true;
                                break;
                            }
                        }
                    }
                }
                catch { /* best-effort */ }

                // Details stop at 100, and the message counts those details, so with more than 100
                // elements lacking geometry it still reads 100/N.
                if (!hasGeometry && issues.Count < 100)
                {
                    issues.Add(new CheckDetail
                    {
                        ElementId = elem.GlobalId,
                        ElementName = elem.Name ?? "Sans nom",
                        Type = elem.GetType().Name,
                        Issue = "Élément sans représentation géométrique (IfcShapeRepresentation absente) — invisible après échange IFC"
                    });
                }
            }

            if (issues.Count == 0)
            {
                return CheckResult.Ok("IFC_GEOM_REPR", "Géométrie exportable (pré-échange)",
                    $"Tous les {elements.Count} élément(s) ont une représentation géométrique — aucune perte à l'échange");
            }

            return CheckResult.Ko("IFC_GEOM_REPR", "Géométrie exportable (pré-échange)",
                $"{issues.Count}/{elements.Count} élément(s) sans représentation géométrique — seront invisibles après échange IFC",
                issues);
        }

        // Helper : retourne les instances de tous les IIfcXXX
        private static List<IIfcBuildingElement> GetBuildingElementsByIfcType(IfcStore model, string ifcTypeName)
        {
            // Matches the name exactly and case-sensitively, unlike the case-insensitive table
            // keys it is called with; any other name returns an empty list.
            return ifcTypeName switch
            {
                "IIfcWall" => model.Instances.OfType<IIfcWall>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcDoor" => model.Instances.OfType<IIfcDoor>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcWindow" => model.Instances.OfType<IIfcWindow>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcSlab" => model.Instances.OfType<IIfcSlab>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcColumn" => model.Instances.OfType<IIfcColumn>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcBeam" => model.Instances.OfType<IIfcBeam>().Cast<IIfcBuildingElement>().ToList(),
                "IIfcRoof" => model.Instances.OfType<IIfcRoof>().Cast<IIfcBuildingElement>().ToList(),
                _ => new List<IIfcBuildingElement>()
            };
        }

        /// <summary>
        /// Maps a lower-cased English category name to an instance count. Floors counts slabs and
        /// Furniture counts furnishing elements, neither of which is in the defaults, and any
        /// unknown name returns 0.
        /// </summary>
        private int CountElementsByCategory(IfcStore model, string category)
        {
            var cat = category.ToLower();

            if (cat == "walls")
                return model.Instances.OfType<IIfcWall>().Count();

            if (cat == "doors")
                return model.Instances.OfType<IIfcDoor>().Count();

            if (cat == "windows")
                return model.Instances.OfType<IIfcWindow>().Count();

            // Les extracteurs rangent les dalles sous "floors"
            if (cat == "slabs" || cat == "floors")
                return model.Instances.OfType<IIfcSlab>().Count();

            if (cat == "columns")
                return model.Instances.OfType<IIfcColumn>().Count();

            if (cat == "beams")
                return model.Instances.OfType<IIfcBeam>().Count();

            if (cat == "roofs")
                return model.Instances.OfType<IIfcRoof>().Count();

            if (cat == "furniture")
                return model.Instances.OfType<IIfcFurnishingElement>().Count();

            return 0;
        }

        /// <summary>
        /// Uses the same name mapping as CountElementsByCategory but returns the products
        /// themselves. The two must stay in step, or the category and parameter checks will
        /// disagree about the same name.
        /// </summary>
        private List<IIfcProduct> GetProductsByCategory(IfcStore model, string category)
        {
            var cat = category.ToLower();

            if (cat == "walls")
                return model.Instances.OfType<IIfcWall>().Cast<IIfcProduct>().ToList();

            if (cat == "doors")
                return model.Instances.OfType<IIfcDoor>().Cast<IIfcProduct>().ToList();

            if (cat == "windows")
                return model.Instances.OfType<IIfcWindow>().Cast<IIfcProduct>().ToList();

            if (cat == "slabs" || cat == "floors")
                return model.Instances.OfType<IIfcSlab>().Cast<IIfcProduct>().ToList();

            if (cat == "columns")
                return model.Instances.OfType<IIfcColumn>().Cast<IIfcProduct>().ToList();

            if (cat == "beams")
                return model.Instances.OfType<IIfcBeam>().Cast<IIfcProduct>().ToList();

            if (cat == "roofs")
                return model.Instances.OfType<IIfcRoof>().Cast<IIfcProduct>().ToList();

            if (cat == "furniture")
                return model.Instances.OfType<IIfcFurnishingElement>().Cast<IIfcProduct>().ToList();

            return new List<IIfcProduct>();
        }

        /// <summary>
        /// Returns a flat list of the names a product provides. It adds the pseudo-entries Name and
        /// Description when those attributes are non-empty, every property name from attached
        /// property sets, and every quantity name from element quantities. Duplicates are kept, and
        /// the set names themselves are not included.
        /// </summary>
        private List<string> GetElementPropertyNames(IIfcProduct product)
        {
            var props = new List<string>();

            // On any exception the names gathered so far are returned, so the parameter check
            // reports the remaining required names as missing rather than failing.
            try
            {
                // Name et Description sont des propriétés standard IFC
                if (product is IIfcObject obj)
                {
                    if (!string.IsNullOrEmpty(obj.Name?.ToString()))
                        props.Add("Name");
                    if (!string.IsNullOrEmpty(obj.Description?.ToString()))
                        props.Add("Description");

                    // Récupère les property sets
                    var definedProperties = obj.IsDefinedBy
                        .SelectMany(r => r.RelatingPropertyDefinition.PropertySetDefinitions)
                        .OfType<IIfcPropertySet>();

                    foreach (var pset in definedProperties)
                    {
                        foreach (var prop in pset.HasProperties)
                        {
                            props.Add(prop.Name);
                        }
                    }

                    // Récupère aussi les quantités (Qto_) de type IfcElementQuantity
                    var quantities = obj.IsDefinedBy
                        .SelectMany(r => r.RelatingPropertyDefinition.PropertySetDefinitions)
                        .OfType<IIfcElementQuantity>();

                    foreach (var qto in quantities)
                    {
                        foreach (var q in qto.Quantities)
                        {
                            props.Add(q.Name);
                        }
                    }
                }
            }
            catch
            {
                // Lecture best-effort : on continue sur d'autres éléments pour produire un rapport partiel
            }

            return props;
        }

        /// <summary>
        /// Gives the interface name shown as Type in missing-category details. Unmatched names,
        /// including "floors", are returned unchanged in their original case.
        /// </summary>
        private string GetIfcTypeForCategory(string category)
        {
            var cat = category.ToLower();

            if (cat == "walls") return "IIfcWall";
            if (cat == "doors") return "IIfcDoor";
            if (cat == "windows") return "IIfcWindow";
            if (cat == "slabs") return "IIfcSlab";
            if (cat == "columns") return "IIfcColumn";
            if (cat == "beams") return "IIfcBeam";
            if (cat == "roofs") return "IIfcRoof";
            if (cat == "furniture") return "IIfcFurnishingElement";

            return category;
        }
    }
}
