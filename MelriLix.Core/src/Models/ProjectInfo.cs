/*
 * Describes a project. The strings start null and Date starts at DateTime.MinValue until set,
 * while CustomFields starts empty for extra key-value pairs.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public class ProjectInfo
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public DateTime Date { get; set; }
        public string Analyst { get; set; }
        public string SoftwareVersion { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
    }
}
