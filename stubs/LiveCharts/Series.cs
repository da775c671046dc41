// Stand-in (remplacement minimal) de la bibliothèque de graphiques LiveCharts (LiveCharts.Wpf, non servie
// ici) : seules les séries utilisées par MelriLix (DashboardViewModel), écrites d'après cet appelant.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>Série d'un graphique : titre, valeurs et options d'affichage.</summary>
    public abstract class Series
    {
        /// <summary>Titre affiché dans la légende.</summary>
        public string? Title { get; set; }

        /// <summary>Valeurs de la série.</summary>
        public IChartValues? Values { get; set; }

        /// <summary>Affiche la valeur de chaque point sur le graphique.</summary>
        public bool DataLabels { get; set; }

        /// <summary>Pointillés du trait (null : trait plein).</summary>
        public DoubleCollection? StrokeDashArray { get; set; }

        /// <summary>Valeurs converties en double (les valeurs non numériques comptent 0).</summary>
        internal List<double> GetDoubles()
        {
            var list = new List<double>();
            if (Values == null) return list;
            foreach (var v in Values)
            {
                double d = 0;
                try { d = Convert.ToDouble(v); } catch { }
                list.Add(double.IsNaN(d) || double.IsInfinity(d) ? 0 : d);
            }
            return list;
        }
    }

    /// <summary>Part de camembert.</summary>
    public class PieSeries : Series
    {
    }

    /// <summary>Courbe (points reliés).</summary>
    public class LineSeries : Series
    {
    }

    /// <summary>Histogramme (barres verticales).</summary>
    public class ColumnSeries : Series
    {
    }
}
