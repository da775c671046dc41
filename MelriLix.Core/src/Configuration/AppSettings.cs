using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelriLix.Core.Configuration
{
    /// <summary>
    /// Configuration centralisée de l'application
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Every section is created by default, so a JSON file that omits a section still gives
        /// non-null settings with the defaults below.
        /// </summary>
        [JsonProperty("application")]
        public ApplicationSettings Application { get; set; } = new ApplicationSettings();

        [JsonProperty("rules")]
        public RulesSettings Rules { get; set; } = new RulesSettings();

        [JsonProperty("export")]
        public ExportSettings Export { get; set; } = new ExportSettings();

        [JsonProperty("performance")]
        public PerformanceSettings Performance { get; set; } = new PerformanceSettings();

        [JsonProperty("ui")]
        public UISettings UI { get; set; } = new UISettings();

        [JsonProperty("paths")]
        public PathSettings Paths { get; set; } = new PathSettings();

        [JsonProperty("telemetry")]
        public TelemetrySettings Telemetry { get; set; } = new TelemetrySettings();

        [JsonProperty("security")]
        public SecuritySettings Security { get; set; } = new SecuritySettings();
    }

    /// <summary>
    /// Politique de sécurité côté client.
    /// </summary>
    public class SecuritySettings
    {
        /// <summary>
        /// Quand vrai, exige une vérification serveur signée (Ed25519)
        /// avant d'ouvrir une fonctionnalité monétisée localement.
        /// Activé par défaut.
        /// </summary>
        [JsonProperty("requireServerFeatureAuth")]
        public bool RequireServerFeatureAuth { get; set; } = true;

        /// <summary>
        /// Quand vrai, exige un cache carbone signé serveur. Non recommandé
        /// pour la production-demo offline (le facteur carbone tomberait en erreur dure).
        /// À n'activer que dans des déploiements B2G où la signature serveur du referentiel
        /// RE2020 est imposée par la loi.
        /// </summary>
        [JsonProperty("requireServerCarbon")]
        public bool RequireServerCarbon { get; set; } = false;
    }

    /// <summary>
    /// Paramètres de la télémétrie d'erreurs anonymes.
    /// La collecte est opt-in explicite et désactivée par défaut.
    /// </summary>
    public class TelemetrySettings
    {
        /// <summary>
        /// Active l'envoi de rapports de crash anonymes. Désactivé par défaut pour respecter
        /// le RGPD et la confidentialité BIM client.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Endpoint du Worker qui reçoit les rapports. La valeur par défaut cible
        /// le même Worker que celui utilisé pour la validation des licences.
        /// </summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }
            = "https://license-worker.example/v1/telemetry/crash";

        /// <summary>
        /// Inclure la stack trace dans le rapport. Peut révéler des fragments de chemin
        /// (ex: répertoire du projet BIM) — à filtrer côté serveur si trop sensible.
        /// </summary>
        [JsonProperty("includeStackTrace")]
        public bool IncludeStackTrace { get; set; } = true;

        /// <summary>
        /// Identifiant anonyme (UUID v4) généré au premier démarrage pour grouper les
        /// rapports sans corréler à une identité BIM. Persisté uniquement ici.
        /// </summary>
        [JsonProperty("anonymousId")]
        public string AnonymousId { get; set; }

        /// <summary>
        /// Vrai si l'utilisateur a déjà vu la boîte de dialogue de consentement au moins
        /// une fois. Empêche de re-poser la question systématiquement.
        /// </summary>
        [JsonProperty("promptShown")]
        public bool PromptShown { get; set; }
    }

    /// <summary>
    /// Paramètres généraux de l'application
    /// </summary>
    public class ApplicationSettings
    {
        /// <summary>
        /// These defaults apply whenever the key is absent from the JSON.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "MelriLix";

        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0";

        [JsonProperty("company")]
        public string Company { get; set; } = "MelriLix";

        [JsonProperty("showWelcomeScreen")]
        public bool ShowWelcomeScreen { get; set; } = true;

        [JsonProperty("checkForUpdates")]
        public bool CheckForUpdates { get; set; } = true;

        /// <summary>
        /// The value is in minutes.
        /// </summary>
        [JsonProperty("autoSaveInterval")]
        public int AutoSaveInterval { get; set; } = 5; // minutes
    }

    /// <summary>
    /// Paramètres des règles de conformité
    /// </summary>
    public class RulesSettings
    {
        /// <summary>
        /// These paths are relative to the application's working location.
        /// </summary>
        [JsonProperty("defaultRulesPath")]
        public string DefaultRulesPath { get; set; } = "Config/DefaultRules.json";

        [JsonProperty("userRulesPath")]
        public string UserRulesPath { get; set; } = "Config/UserRules.json";

        [JsonProperty("autoSave")]
        public bool AutoSave { get; set; } = true;

        [JsonProperty("loadRulesOnStart")]
        public bool LoadRulesOnStart { get; set; } = true;

        /// <summary>
        /// This sets the number of rule backups to keep.
        /// </summary>
        [JsonProperty("backupCount")]
        public int BackupCount { get; set; } = 5;

        [JsonProperty("validation")]
        public ValidationSettings Validation { get; set; } = new ValidationSettings();

        [JsonProperty("smartQuantity")]
        public SmartQuantitySettings SmartQuantity { get; set; } = new SmartQuantitySettings();

        [JsonProperty("carbon")]
        public CarbonSettings Carbon { get; set; } = new CarbonSettings();

        [JsonProperty("pmr")]
        public PmrSettings Pmr { get; set; } = new PmrSettings();

        [JsonProperty("clashDetection")]
        public ClashDetectionSettings ClashDetection { get; set; } = new ClashDetectionSettings();
    }

    /// <summary>
    /// Paramètres de validation
    /// </summary>
    public class ValidationSettings
    {
        /// <summary>
        /// This caps the number of errors recorded for each rule.
        /// </summary>
        [JsonProperty("maxErrorsPerRule")]
        public int MaxErrorsPerRule { get; set; } = 100;

        [JsonProperty("skipInvalidElements")]
        public bool SkipInvalidElements { get; set; } = true;

        [JsonProperty("strictMode")]
        public bool StrictMode { get; set; }

        /// <summary>
        /// There is no default instance here, so this is null when the JSON omits
        /// "validationOptions", and callers must check it.
        /// </summary>
        [JsonProperty("validationOptions")]
        public ValidationOptionsSettings ValidationOptions { get; set; }
    }

    /// <summary>
    /// Paramètres avancés mais paramétrables pour les vérifications de maquette.
    /// </summary>
    public class ValidationOptionsSettings
    {
        /// <summary>
        /// Catégories métier attendues pour la complétude de la maquette.
        /// </summary>
        [JsonProperty("expectedCategories")]
        public List<string> ExpectedCategories { get; set; } = new List<string>
        {
            "Walls",
            "Doors",
            "Windows",
            "Floors",
            "Columns",
            "Beams",
            "Slabs",
            "Roofs"
        };

        /// <summary>
        /// Paramètres nécessaires par catégorie (Category -> ParamètresRequis).
        /// </summary>
        [JsonProperty("requiredParametersByCategory")]
        public Dictionary<string, List<string>> RequiredParametersByCategory { get; set; } = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", new List<string> { "Name", "Area", "Volume" } },
            { "Doors", new List<string> { "Name", "Width", "Height" } },
            { "Windows", new List<string> { "Name", "Width", "Height" } },
            { "Floors", new List<string> { "Name", "Area" } },
            { "Columns", new List<string> { "Name", "Height" } },
            { "Beams", new List<string> { "Name" } },
            { "Slabs", new List<string> { "Name", "Area" } },
            { "Roofs", new List<string> { "Name", "Area" } }
        };

        /// <summary>
        /// Plages de plausibilité par propriété métier (ex: Width, Height, Area).
        /// </summary>
        [JsonProperty("plausibilityRanges")]
        public Dictionary<string, PlausibilityRange> PlausibilityRanges { get; set; } = new Dictionary<string, PlausibilityRange>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Width", new PlausibilityRange { Min = 0.3, Max = 3.0, Unit = "m" } },
            { "Height", new PlausibilityRange { Min = 0.3, Max = 6.0, Unit = "m" } },
            { "Length", new PlausibilityRange { Min = 0.1, Max = 100.0, Unit = "m" } },
            { "Thickness", new PlausibilityRange { Min = 0.01, Max = 1.5, Unit = "m" } },
            { "Area", new PlausibilityRange { Min = 0.01, Max = 10000.0, Unit = "m²" } },
            { "Volume", new PlausibilityRange { Min = 0.001, Max = 5000.0, Unit = "m³" } }
        };

        /// <summary>
        /// Classification IFC attendue pour chaque catégorie métier.
        /// </summary>
        [JsonProperty("expectedIfcClassification")]
        public Dictionary<string, List<string>> ExpectedIfcClassification { get; set; } = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", new List<string> { "IfcWall", "IfcWallStandardCase" } },
            { "Doors", new List<string> { "IfcDoor" } },
            { "Windows", new List<string> { "IfcWindow" } },
            { "Floors", new List<string> { "IfcSlab", "IfcFloor" } },
            { "Columns", new List<string> { "IfcColumn" } },
            { "Beams", new List<string> { "IfcBeam" } },
            { "Slabs", new List<string> { "IfcSlab" } },
            { "Roofs", new List<string> { "IfcRoof", "IfcSlab" } }
        };
    }

    /// <summary>
    /// This is an inclusive range for one property. Min and Max default to 0 when omitted.
    /// </summary>
    public class PlausibilityRange
    {
        [JsonProperty("min")]
        public double Min { get; set; }

        [JsonProperty("max")]
        public double Max { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }

    /// <summary>
    /// This list is empty by default, so no mapping is applied until rules are configured.
    /// </summary>
    public class SmartQuantitySettings
    {
        [JsonProperty("mappingRules")]
        public List<SmartQuantityMappingRuleSetting> MappingRules { get; set; } = new List<SmartQuantityMappingRuleSetting>();
    }

    public class SmartQuantityMappingRuleSetting
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("lot")]
        public string Lot { get; set; }

        /// <summary>
        /// PosteCCTP is kept as named to match the JSON key.
        /// </summary>
        [JsonProperty("posteCCTP")]
        public string PosteCCTP { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// This names the element parameter whose value is taken as the quantity.
        /// </summary>
        [JsonProperty("quantityParameter")]
        public string QuantityParameter { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }
    }

    /// <summary>
    /// This section is enabled by default.
    /// </summary>
    public class PmrSettings
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Paramètres de calcul RE2020 paramétrables (facteurs carbone, consommations, référentiel).
    /// </summary>
    public class CarbonSettings
    {
        [JsonProperty("customEmissionFactorsPath")]
        public string CustomEmissionFactorsPath { get; set; }

        /// <summary>
        /// 0 means not configured.
        /// </summary>
        [JsonProperty("icEnergieKwhPerM2")]
        public double IcEnergieKwhPerM2 { get; set; }

        /// <summary>
        /// "Defaut" is the value used when no building type is given.
        /// </summary>
        [JsonProperty("buildingType")]
        public string BuildingType { get; set; } = "Defaut";

        /// <summary>
        /// Type d'aire de référence appliqué à tous les calculs RE2020.
        /// Valeurs : "Shon" (méthode historique), "SurfaceUtile" (Arrêté 4 août 2021), "NonSpecifie".
        /// </summary>
        [JsonProperty("referenceAreaType")]
        public string ReferenceAreaType { get; set; } = "NonSpecifie";

        /// <summary>
        /// Mix énergétique appliqué au contenu énergétique avant projection CO2.
        /// Facteur multiplicatif dérivé du jeu de facteurs d'émission sélectionné.
        /// Valeurs &lt; 1.0 favorisent les chaînes énergie-décarbonées, valeurs &gt; 1.0
        /// pénalisent l'électricité non-bas-carbone. Non renseigné par défaut (0).
        /// </summary>
        [JsonProperty("energyMixFactor")]
        public double EnergyMixFactor { get; set; }
    }

    /// <summary>
    /// Paramètres d'export
    /// </summary>
    public class ExportSettings
    {
        [JsonProperty("defaultFormat")]
        public string DefaultFormat { get; set; } = "Excel";

        [JsonProperty("excelTemplate")]
        public string ExcelTemplate { get; set; } = "Templates/ReportTemplate.xlsx";

        [JsonProperty("autoOpenAfterExport")]
        public bool AutoOpenAfterExport { get; set; } = true;

        [JsonProperty("includeCharts")]
        public bool IncludeCharts { get; set; } = true;

        /// <summary>
        /// Valid values are 1–9. The value is not checked here.
        /// </summary>
        [JsonProperty("compressionLevel")]
        public int CompressionLevel { get; set; } = 6; // 1-9

        /// <summary>
        /// This is subject to the same list-reuse behaviour as the other pre-filled lists when
        /// deserialised.
        /// </summary>
        [JsonProperty("formats")]
        public List<string> Formats { get; set; } = new List<string> { "Excel", "PDF", "CSV" };
    }

    /// <summary>
    /// Paramètres de performance
    /// </summary>
    public class PerformanceSettings
    {
        /// <summary>
        /// The value is not checked here, and 0 or negative values are passed through as is.
        /// </summary>
        [JsonProperty("maxParallelThreads")]
        public int MaxParallelThreads { get; set; } = 4;

        [JsonProperty("cacheElements")]
        public bool CacheElements { get; set; } = true;

        [JsonProperty("cacheDurationMinutes")]
        public int CacheDurationMinutes { get; set; } = 30;

        /// <summary>
        /// This is intended as the size for batching, and a batching helper with a non-positive
        /// size throws.
        /// </summary>
        [JsonProperty("batchSize")]
        public int BatchSize { get; set; } = 1000;
        /// <summary>
        /// Endpoint Redis pour le cache de quantités BIM entre sessions.
        /// Format attendu par StackExchange.Redis : "host:port" ou "host:port,password=xxx,ssl=True".
        /// Vide = cache mémoire local uniquement (pas de persistance inter-sessions).
        /// </summary>
        [JsonProperty("redisConnectionString")]
        public string RedisConnectionString { get; set; } = string.Empty;

        [JsonProperty("memoryLimitMB")]
        public int MemoryLimitMB { get; set; } = 1024;
    }

    /// <summary>
    /// Paramètres de l'interface
    /// </summary>
    public class UISettings
    {
        [JsonProperty("theme")]
        public string Theme { get; set; } = "Dark";

        [JsonProperty("language")]
        public string Language { get; set; } = "fr-FR";

        [JsonProperty("fontSize")]
        public int FontSize { get; set; } = 12;

        [JsonProperty("showTooltips")]
        public bool ShowTooltips { get; set; } = true;

        [JsonProperty("animationEnabled")]
        public bool AnimationEnabled { get; set; } = true;

        [JsonProperty("recentFilesCount")]
        public int RecentFilesCount { get; set; } = 10;
    }

    /// <summary>
    /// Paramètres de chemins
    /// </summary>
    public class PathSettings
    {
        /// <summary>
        /// The environment variables are stored unexpanded and must be expanded before the path is
        /// used.
        /// </summary>
        [JsonProperty("appData")]
        public string AppData { get; set; } = "%APPDATA%\\MelriLix";

        [JsonProperty("logs")]
        public string Logs { get; set; } = "%APPDATA%\\MelriLix\\Logs";

        [JsonProperty("templates")]
        public string Templates { get; set; } = "%APPDATA%\\MelriLix\\Templates";

        [JsonProperty("exports")]
        public string Exports { get; set; } = "%APPDATA%\\MelriLix\\Exports";

        [JsonProperty("backups")]
        public string Backups { get; set; } = "%APPDATA%\\MelriLix\\Backups";

        /// <summary>
        /// This uses %TEMP% rather than %APPDATA%.
        /// </summary>
        [JsonProperty("temp")]
        public string Temp { get; set; } = "%TEMP%\\MelriLix";
    }

    /// <summary>
    /// Paramètres de la détection de collisions (clash detection).
    /// </summary>
    public class ClashDetectionSettings
    {
        /// <summary>
        /// Exclut les collisions intra-discipline (deux éléments d'un même modèle).
        /// </summary>
        [JsonProperty("excludeIntraDiscipline")]
        public bool ExcludeIntraDiscipline { get; set; }

        /// <summary>
        /// Exclut les collisions entre éléments d'une même catégorie (Type).
        /// </summary>
        [JsonProperty("excludeSameType")]
        public bool ExcludeSameType { get; set; }

        /// <summary>
        /// Tolérance de collision en mètres pour les éléments STR/MEP.
        /// </summary>
        [JsonProperty("toleranceStrMep")]
        public double ToleranceStrMep { get; set; } = 0.010;

        /// <summary>
        /// Tolérance de collision en mètres pour les éléments STR/ARQ.
        /// </summary>
        [JsonProperty("toleranceStrArq")]
        public double ToleranceStrArq { get; set; } = 0.020;

        /// <summary>
        /// Tolérance de collision en mètres pour les éléments ARQ/MEP.
        /// </summary>
        [JsonProperty("toleranceArqMep")]
        public double ToleranceArqMep { get; set; } = 0.010;

        /// <summary>
        /// Active la détection inter-niveau (cross-level) : détecte les collisions entre éléments
        /// sur des niveaux différents mais sur la même grille de coordonnées.
        /// </summary>
        [JsonProperty("enableCrossLevelDetection")]
        public bool EnableCrossLevelDetection { get; set; }

        /// <summary>
        /// Active le filtrage temporel : détecte les clashs comparés entre deux exports
        /// successifs (nouveaux clashs, modifiés, résolus).
        /// </summary>
        [JsonProperty("enableTemporalFiltering")]
        public bool EnableTemporalFiltering { get; set; }
    }
}
