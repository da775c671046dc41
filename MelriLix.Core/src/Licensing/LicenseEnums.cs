using System.Management; // Pour MachineId robuste
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using MelriLix.Core.Exceptions;
using Newtonsoft.Json;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Valid is zero, so an unset status reads as valid.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>Licence valide et active</summary>
        Valid,
        /// <summary>Licence expirée</summary>
        Expired,
        /// <summary>Licence invalide (clé de licence incorrecte)</summary>
        Invalid,
        /// <summary>Licence suspendue</summary>
        Suspended,
        /// <summary>Période de grâce</summary>
        GracePeriod
    }

    /// <summary>
    /// Trial is zero, the type any unset LicenseType holds.
    /// </summary>
    public enum LicenseType
    {
        Trial,
        Personal,
        Professional,
        Enterprise,
        Network
    }
}
