/*
 * Model source kinds; an unset value takes the first member, not Unknown.
 */
using System.Security.Cryptography;
using MelriLix.Core.Licensing;
using MelriLix.Core.Models;
using MelriLix.Core.Telemetry;

namespace MelriLix.Core.Services
{
    public enum ModelType
    {
        Revit,
        IFC,
        Unknown
    }
}
