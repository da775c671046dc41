// Stand-in (remplacement minimal) de la bibliothèque de graphiques LiveCharts (LiveCharts / LiveCharts.Wpf,
// non servie ici) : seuls les membres utilisés par MelriLix (DashboardViewModel et DashboardView),
// écrits d'après ces appelants. Les séries sont dessinées avec de simples formes WPF.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    /// <summary>Valeurs d'une série, lues en double pour le dessin.</summary>
    public interface IChartValues : IList
    {
    }

    /// <summary>Valeurs d'une série (collection observable).</summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }

    /// <summary>Ensemble des séries affichées par un graphique.</summary>
    public class SeriesCollection : ObservableCollection<LiveCharts.Wpf.Series>
    {
    }
}
