namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Informations de progression pour le traitement par lot
    /// </summary>
    public class BatchProgressInfo
    {
        /// <summary>
        /// PercentComplete is set by the producer and is not derived from CurrentFileIndex and
        /// TotalFiles here.
        /// </summary>
        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFileName { get; set; }
        public int PercentComplete { get; set; }
    }
}
