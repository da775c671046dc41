namespace MelriLix.Core.Models
{
    public class PmrCorrectionSuggestion : CorrectionSuggestion
    {
        public PmrCheckType CheckType { get; set; }
    }

    public class PmrCorrectionScript : CorrectionScript
    {
        public PmrCheckType CheckType { get; set; }
    }
}
