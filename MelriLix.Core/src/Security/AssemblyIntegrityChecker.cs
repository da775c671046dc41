using System;
using System.IO;
using System.Security.Cryptography;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Security
{
    /// <summary>
    /// Empreinte SHA-256 de l'assembly MelriLix.Core, jointe aux demandes d'autorisation
    /// de fonctionnalité. Null quand le fichier de l'assembly n'est pas lisible.
    /// </summary>
    public class AssemblyIntegrityChecker : IAssemblyIntegrityChecker
    {
        public string GetIntegrityHashOrNull()
        {
            try
            {
                var location = typeof(AssemblyIntegrityChecker).Assembly.Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    return null;

                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(location))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
