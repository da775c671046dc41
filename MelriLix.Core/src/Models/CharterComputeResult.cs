/*
 * Defines the data exchanged with a compute engine for a BIM compliance check. A
 * CharterComputeConfig goes out, and a CharterComputeResult comes back with its list of
 * CharterComputeCheck entries. JsonProperty pins each camelCase name.
 */
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat d'un get_bim_compliance via Vision3D.
    /// </summary>
    public class CharterComputeResult
    {
        /// <summary>
        /// OverallCompliant and Score arrive as delivered; neither is derived from Checks here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("overallCompliant")]
        public bool OverallCompliant { get; set; }
        [Newtonsoft.Json.JsonProperty("score")]
        public double Score { get; set; }
        /// <summary>
        /// Initialized empty, so a response without a "checks" key still gives a usable list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("checks")]
        public List<CharterComputeCheck> Checks { get; set; } = new List<CharterComputeCheck>();
    }
    /// <summary>
    /// Un contrôle individuel dans le résultat d'un get_bim_compliance.
    /// </summary>
    public class CharterComputeCheck
    {
        [Newtonsoft.Json.JsonProperty("checkId")]
        public string CheckId { get; set; }
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
        [Newtonsoft.Json.JsonProperty("passed")]
        public bool Passed { get; set; }
        /// <summary>
        /// Both counts are independent integers; any failure ratio must guard against a zero total.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("failedElementCount")]
        public int FailedElementCount { get; set; }
        [Newtonsoft.Json.JsonProperty("totalElementCount")]
        public int TotalElementCount { get; set; }
        /// <summary>
        /// A single free-text string, not a structured list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("details")]
        public string Details { get; set; }
    }
    /// <summary>
    /// Configuration à envoyer au moteur de calcul pour get_bim_compliance.
    /// </summary>
    public class CharterComputeConfig
    {
        [Newtonsoft.Json.JsonProperty("namingPattern")]
        public string NamingPattern { get; set; }
        /// <summary>
        /// Defaults to 300 when the setter is never called, which includes deserializing JSON that
        /// omits "requiredLod".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("requiredLod")]
        public int RequiredLod { get; set; } = 300;
        /// <summary>
        /// Holds one workset name, not a list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("requiredWorkset")]
        public string RequiredWorkset { get; set; }
    }
}
