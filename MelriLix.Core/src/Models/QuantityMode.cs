/*
 * Three quantity modes; unset fields default to DirectParameter, the first member.
 */
namespace MelriLix.Core.Models
{
    public enum QuantityMode
    {
        DirectParameter,
        Count,
        Formula
    }
}
