/*
 * Holds everything gathered for one export: elements, rule results, project info and named
 * quantities. The lists and the quantities map start empty, while ProjectInfo starts null.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public class ExportData
    {
        public List<BimElement> Elements { get; set; } = new List<BimElement>();
        public List<MelriLix.Core.Rules.RuleResult> QcResults { get; set; } = new List<MelriLix.Core.Rules.RuleResult>();
        public ProjectInfo ProjectInfo { get; set; }
        public Dictionary<string, double> Quantities { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Set to local time, not UTC, when the object is created.
        /// </summary>
        public DateTime ExportDate { get; set; } = DateTime.Now;
    }
}
