/*
 * Groups a project's statistics with lists of anomalies, trends and recommendations. The lists
 * start empty, while Statistics stays null until assigned. ProjectStatistics holds counts and
 * per-category maps, and each Trend holds dated DataPoint values.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public class ProjectAnalytics
    {
        public ProjectStatistics Statistics { get; set; }
        public List<Anomaly> Anomalies { get; set; } = new List<Anomaly>();
        public List<Trend> Trends { get; set; } = new List<Trend>();
        public List<Recommendation> Recommendations { get; set; } = new List<Recommendation>();
    }

    public class ProjectStatistics
    {
        public int TotalElements { get; set; }
        public int TotalErrors { get; set; }
        /// <summary>
        /// Stored as given and not derived here from TotalErrors and TotalElements, so whoever
        /// fills it must keep the three consistent.
        /// </summary>
        public double ErrorRate { get; set; }
        public int MissingParameters { get; set; }
        /// <summary>
        /// Keyed by category name with the default string comparer, so keys differing only in case
        /// are separate entries.
        /// </summary>
        public Dictionary<string, int> ElementsByCategory { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, double> QuantitiesByCategory { get; set; } = new Dictionary<string, double>();
    }

    public class Trend
    {
        public string Name { get; set; }
        public string TrendDirection { get; set; }
        public List<DataPoint> DataPoints { get; set; } = new List<DataPoint>();
    }

    public class DataPoint
    {
        public DateTime Date { get; set; }
        public double Value { get; set; }
    }
}
