/*
 * Reports the outcome of a quantity export: either Success with a file path, format and line and
 * lot counts, or an ErrorMessage. Warnings starts empty.
 */
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat d'un export quantitatif (CSV, Excel).
    /// </summary>
    public class ChiffrageExportResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public ChiffrageFormat Format { get; set; }
        public int LinesExported { get; set; }
        public int LotsExported { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
