/*
 * Report formats, reference-area kinds and building types; an unset value takes the first member,
 * not NonSpecifie or Defaut.
 */
namespace MelriLix.Core.Models
{
    public enum ReportFormat
    {
        Excel,
        Pdf,
        Json,
        Html,
        Csv,
        Bcf
    }

    public enum ReferenceAreaType
    {
        SHON_RT,
        SU,
        NonSpecifie
    }

    public enum Re2020BuildingType
    {
        LogementCollectif,
        MaisonIndividuelle,
        Bureau,
        Enseignement,
        Commerce,
        Defaut
    }
}
