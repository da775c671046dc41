/*
 * Three check kinds; an unset value defaults to DoorPassageWidth.
 */
namespace MelriLix.Core.Models
{
    public enum PmrCheckType
    {
        DoorPassageWidth,
        SanitaryRotationArea,
        RampSlope
    }
}
