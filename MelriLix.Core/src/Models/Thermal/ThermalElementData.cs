/*
 * Thermal zone and bridge-severity enums; unset zones are Heated, not Unknown.
 */
namespace MelriLix.Core.Models.Thermal
{
    public enum ThermalZone
    {
        Heated,
        Unheated,
        Exterior,
        Ground,
        Unknown
    }

    public enum ThermalBridgeSeverity
    {
        Low,
        Medium,
        High
    }
}
