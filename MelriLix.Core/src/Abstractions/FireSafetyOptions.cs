namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Options d'analyse ERP / compartimentage REI
    /// </summary>
    public class FireSafetyOptions
    {
        /// <summary>
        /// These are plain strings with no validation here; the expected values are the ones given
        /// in the trailing comments.
        /// </summary>
        public string ErpType { get; set; }        // "ERP" ou "IGH"
        public string ErpCategory { get; set; }    // "1" à "5"
        public bool CheckCompartments { get; set; }
        public bool CheckEgress { get; set; }
        public bool CheckFireDoors { get; set; }
        public bool CheckSprinklers { get; set; }
    }
}
