using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Modèle partage pour la détection de clash en mémoire.
    /// </summary>
    public class BimBoundingBox3D
    {
        /// <summary>
        /// The box is axis-aligned. Every method assumes Min ≤ Max on each axis, and Width, Height
        /// and Depth come out negative otherwise.
        /// </summary>
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }

        /// <summary>Largeur du boîte (X)</summary>
        public double Width => MaxX - MinX;

        /// <summary>Hauteur du boîte (Y)</summary>
        public double Height => MaxY - MinY;

        /// <summary>Profondeur du boîte (Z)</summary>
        public double Depth => MaxZ - MinZ;

        /// <summary>Vérifie si cette boîte intersecte une autre boîte</summary>
        public bool Intersects(BimBoundingBox3D other, double tolerance)
        {
            // A null box never intersects anything, so an element without geometry cannot produce
            // a clash.
            if (other == null) return false;

            // The tolerance widens this box on both sides of every axis, so boxes up to that
            // distance apart still count as intersecting. A negative tolerance shrinks the box
            // instead. Edges that exactly touch count as intersecting.
            return MinX - tolerance <= other.MaxX && MaxX + tolerance >= other.MinX &&
                   MinY - tolerance <= other.MaxY && MaxY + tolerance >= other.MinY &&
                   MinZ - tolerance <= other.MaxZ && MaxZ + tolerance >= other.MinZ;
        }

        /// <summary>Calcule la profondeur de pénétration entre deux boîtes</summary>
        public double GetPenetrationDepth(BimBoundingBox3D other)
        {
            // A null box gives zero depth, the same as boxes that do not overlap.
            if (other == null) return 0;

            double overlapX = Math.Min(MaxX, other.MaxX) - Math.Max(MinX, other.MinX);
            double overlapY = Math.Min(MaxY, other.MaxY) - Math.Max(MinY, other.MinY);
            double overlapZ = Math.Min(MaxZ, other.MaxZ) - Math.Max(MinZ, other.MinZ);

            // The depth is zero when the boxes only touch or are apart on any axis, even where
            // Intersects with a tolerance returned true.
            if (overlapX <= 0 || overlapY <= 0 || overlapZ <= 0) return 0;

            // The smallest overlap is taken as the depth, since that is the shortest move that
            // separates the boxes. Overlaps of 0.3, 0.05 and 1.0 give 0.05.
            return Math.Min(overlapX, Math.Min(overlapY, overlapZ));
        }

        /// <summary>Obtient le centre de la boîte</summary>
        public void GetCenter(out double cx, out double cy, out double cz)
        {
            cx = (MinX + MaxX) / 2.0;
            cy = (MinY + MaxY) / 2.0;
            cz = (MinZ + MaxZ) / 2.0;
        }

        /// <summary>
        /// Calcule la distance minimale entre deux boîtes englobantes.
        /// Retourne une valeur négative si elles se chevauchent, positive ou nulle sinon.
        /// </summary>
        public double GetMinGap(BimBoundingBox3D other)
        {
            // A null box reports the largest gap possible, so it passes any clearance check.
            if (other == null) return double.MaxValue;

            // On each axis the larger of the two differences is the signed gap. It is positive
            // when the boxes are apart on that axis and negative when their ranges overlap.
            double gapX = Math.Max(MinX - other.MaxX, other.MinX - MaxX);
            double gapY = Math.Max(MinY - other.MaxY, other.MinY - MaxY);
            double gapZ = Math.Max(MinZ - other.MaxZ, other.MinZ - MaxZ);

            // The boxes only overlap when they overlap on all three axes. The least negative gap
            // is then returned, which gives the negative of the penetration depth. Otherwise the
            // largest positive gap is returned.
            if (gapX < 0 && gapY < 0 && gapZ < 0)
                return Math.Max(gapX, Math.Max(gapY, gapZ));
            else
                return Math.Max(0, Math.Max(gapX, Math.Max(gapY, gapZ)));
        }
    }

    /// <summary>
    /// Une tâche du planning BIM. Ressemble à une activité dans Primavera/MS Project.
    /// </summary>
    public class BimTask
    {
        /// <summary>Identifiant unique de la tâche.</summary>
        public string Id { get; set; }

        /// <summary>Nom lisible de la tâche, ex : "Coulage béton étage 3".</summary>
        public string Name { get; set; }

        /// <summary>Date de début planifiée.</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Date de fin planifiée.</summary>
        public DateTime EndDate { get; set; }

        /// <summary>Ids des éléments BIM liés à cette tâche.</summary>
        public List<string> LinkedElementIds { get; set; } = new List<string>();

        /// <summary>
        /// Vrai si cette tâche chevauche temporellement une autre tâche.
        /// Deux tâches sont concurrentes si chacune commence avant la fin de l'autre.
        /// </summary>
        public bool HasTemporalOverlap(BimTask other)
        {
            if (other == null) return false;
            // The ends are exclusive, so a task that ends exactly when the other starts does not
            // overlap it.
            return StartDate < other.EndDate && other.StartDate < EndDate;
        }
    }

    /// <summary>
    /// Un programme de travail (schedule) complet.
    /// </summary>
    public class BimSchedule
    {
        /// <summary>Nom du programme.</summary>
        public string Name { get; set; }

        /// <summary>Toutes les tâches du programme.</summary>
        public List<BimTask> Tasks { get; set; } = new List<BimTask>();

        /// <summary>
        /// Construit une map rapide elementId -> tache pour le croisement clash/schedule.
        /// Si un élément apparaît dans plusieurs tâches, la première est retenue.
        /// </summary>
        public Dictionary<string, BimTask> BuildElementTaskMap()
        {
            // Element ids are matched without regard to case, so ids that differ only in case map
            // to the same task.
            var map = new Dictionary<string, BimTask>(StringComparer.OrdinalIgnoreCase);
            foreach (var task in Tasks)
            {
                // A task with a null link list is skipped instead of throwing. Null or empty ids
                // are dropped, and the first task in list order wins for an element linked more
                // than once.
                if (task.LinkedElementIds == null) continue;
                foreach (var eid in task.LinkedElementIds)
                {
                    if (!String.IsNullOrEmpty(eid) && !map.ContainsKey(eid))
                        map[eid] = task;
                }
            }
            // An element that is missing from the map means no task, and temporal filtering then
            // keeps the clash.
            return map;
        }
    }
}
