/*
 * Pairs project info, null by default, with historical data, which starts empty.
 */
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public class ProjectContext
    {
        public List<HistoricalData> HistoricalData { get; set; } = new List<HistoricalData>();
        public ProjectInfo ProjectInfo { get; set; }
    }
}
