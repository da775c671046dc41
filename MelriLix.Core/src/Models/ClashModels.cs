using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Définition d'un test de détection de clash.
    /// </summary>
    public class ClashTest
    {
        /// <summary>Nom du test (ex: "Structure x CVC")</summary>
        public string Name { get; set; }

        /// <summary>Groupe/discipline A (ex: "Structure", "CVC")</summary>
        public string GroupA { get; set; }

        /// <summary>Groupe/discipline B</summary>
        public string GroupB { get; set; }

        /// <summary>Type de clash : Static ou Clearance</summary>
        public ClashType ClashType { get; set; }

        /// <summary>Tolérance en mètres (pour Static clash)</summary>
        public double Tolerance { get; set; }

        /// <summary>Catégories spécifiques du groupe A (null = tout le groupe)</summary>
        public List<string> CategoriesA { get; set; }

        /// <summary>Catégories spécifiques du groupe B (null = tout le groupe)</summary>
        public List<string> CategoriesB { get; set; }

        /// <summary>Exclure les clashs intra-discipline</summary>
        public bool ExcludeIntraDiscipline { get; set; }

        /// <summary>Exclure les clashs entre éléments de même type</summary>
        public bool ExcludeSameType { get; set; }

        /// <summary>Activer la détection cross-level</summary>
        public bool EnableCrossLevelDetection { get; set; }

        /// <summary>Catégories exclues du clash</summary>
        public List<string> ExcludedCategories { get; set; }

        /// <summary>
        /// Activer le filtrage temporel : un clash n'est retenu que si les Tasks BIM assignées
        /// aux deux éléments se chevauchent temporellement.
        /// Requiert qu'un schedule BIM soit chargé dans le contexte.
        /// Sans schedule ou TaskId manquant, le clash est conservé (robustesse).
        /// </summary>
        public bool EnableTemporalFiltering { get; set; }

        /// <summary>
        /// Map elementId -> BimTask, renseigné par le moteur si un schedule est disponible.
        /// Vide si aucun schedule chargé.
        /// </summary>
        public Dictionary<string, BimTask> ElementTaskMap { get; set; }
    }

    /// <summary>
    /// Résultat d'un clash détecté.
    /// </summary>
    public class ClashResult
    {
        /// <summary>Identifiant unique du clash (auto-généré)</summary>
        public string Id { get; set; }

        /// <summary>Nom du test qui a généré ce clash</summary>
        public string TestName { get; set; }

        /// <summary>ElementId du premier élément</summary>
        public string ElementIdA { get; set; }

        /// <summary>Nom du premier élément</summary>
        public string ElementNameA { get; set; }

        /// <summary>Catégorie du premier élément</summary>
        public string CategoryA { get; set; }

        /// <summary>ElementId du second élément</summary>
        public string ElementIdB { get; set; }

        /// <summary>Nom du second élément</summary>
        public string ElementNameB { get; set; }

        /// <summary>Catégorie du second élément</summary>
        public string CategoryB { get; set; }

        /// <summary>Niveau/Level du clash</summary>
        public string Level { get; set; }

        /// <summary>Profondeur de pénétration en mètres</summary>
        public double PenetrationDepth { get; set; }

        /// <summary>Sévérité du clash</summary>
        public ClashSeverity Severity { get; set; }

        /// <summary>Statut du clash</summary>
        public ClashStatus Status { get; set; }

        /// <summary>Date de détection</summary>
        public DateTime DetectedAt { get; set; }

        /// <summary>Description textuelle du clash</summary>
        public string Description { get; set; }

        /// <summary>Point d'intersection approximatif (X)</summary>
        public double PointX { get; set; }

        /// <summary>Point d'intersection approximatif (Y)</summary>
        public double PointY { get; set; }

        /// <summary>Point d'intersection approximatif (Z)</summary>
        public double PointZ { get; set; }

        /// <summary>Disciplines concernées (ex: "Structure x CVC")</summary>
        public string DisciplinePairKey { get; set; }

        /// <summary>Type de clash (static ou clearance)</summary>
        public ClashType ClashType { get; set; }
    }

    /// <summary>
    /// Groupe de clashs pour regroupement.
    /// </summary>
    public class ClashGroup
    {
        /// <summary>Clé de regroupement (ex: "Structure x CVC")</summary>
        public string Key { get; set; }

        /// <summary>Description du groupe</summary>
        public string Description { get; set; }

        /// <summary>Nombre de clashs dans ce groupe</summary>
        public int Count { get; set; }

        /// <summary>Liste des clashs du groupe</summary>
        public List<ClashResult> Clashes { get; set; } = new List<ClashResult>();
    }

    /// <summary>
    /// Rapport de clash détection complet.
    /// </summary>
    public class ClashDetectionReport
    {
        /// <summary>Date de l'analyse</summary>
        public DateTime AnalysisDate { get; set; }

        /// <summary>Nom du modèle analysé</summary>
        public string ModelName { get; set; }

        /// <summary>Nombre total d'éléments analysés</summary>
        public int TotalElements { get; set; }

        /// <summary>Nombre total de clashs détectés</summary>
        public int TotalClashes { get; set; }

        /// <summary>Nombre de clashs critiques</summary>
        public int CriticalCount { get; set; }

        /// <summary>Nombre de clashs hauts</summary>
        public int HighCount { get; set; }

        /// <summary>Nombre de clashs moyens</summary>
        public int MediumCount { get; set; }

        /// <summary>Nombre de clashs bas</summary>
        public int LowCount { get; set; }

        /// <summary>Tests effectués</summary>
        public List<ClashTest> Tests { get; set; } = new List<ClashTest>();

        /// <summary>Résultats des clashs</summary>
        public List<ClashResult> Clashes { get; set; } = new List<ClashResult>();

        /// <summary>Groupes par discipline</summary>
        public List<ClashGroup> GroupsByDiscipline { get; set; } = new List<ClashGroup>();

        /// <summary>Groupes par niveau</summary>
        public List<ClashGroup> GroupsByLevel { get; set; } = new List<ClashGroup>();

        /// <summary>Groupes par sévérité</summary>
        public List<ClashGroup> GroupsBySeverity { get; set; } = new List<ClashGroup>();

        /// <summary>Temps d'exécution en millisecondes</summary>
        public long ElapsedMilliseconds { get; set; }
    }
}
