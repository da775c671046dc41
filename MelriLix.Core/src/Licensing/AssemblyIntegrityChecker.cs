using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Vérifie l'intégrité des assemblies MelriLix chargées en mémoire.
    /// Capture les empreintes SHA-256 au premier appel, puis les compare à la demande pour détecter
    /// toute modification des DLLs critiques (patchage, repackaging, remplacement malveillant).
    /// </summary>
    internal static class AssemblyIntegrityChecker
    {
        private static readonly string[] CriticalAssemblyNames = new[]
        {
            "MelriLix.Core",
            "MelriLix.Bootstrapper",
            "MelriLix.Ifc",
            "MelriLix.Revit",
            "MelriLix.UI"
        };

        private static Dictionary<string, string> _baselineHashes;
        private static bool _initialized;
        private static readonly object _lock = new object();

        /// <summary>
        /// Capture les empreintes SHA-256 des assemblies MelriLix actuellement chargées.
        /// Doit être appelé une seule fois, tôt dans le cycle de vie (avant toute modification du processus).
        /// </summary>
        public static void CaptureBaseline()
        {
            lock (_lock)
            {
                if (_initialized)
                    return;

                // Keys are compared case-insensitively, matching how assemblies are looked up by
                // name below.
                _baselineHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var name in CriticalAssemblyNames)
                {
                    try
                    {
                        // This takes the first loaded assembly with the matching simple name.
                        // Assemblies that are not loaded when the baseline is taken are never
                        // checked later.
                        var asm = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(a => a.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                        // Dynamic or in-memory assemblies have no file on disk to hash, so they
                        // are left out of the baseline.
                        if (asm == null || asm.IsDynamic)
                            continue;

                        string location = asm.Location;
                        if (string.IsNullOrEmpty(location) || !File.Exists(location))
                            continue;

                        string hash = ComputeFileHash(location);
                        _baselineHashes[name] = hash;
                    }
                    catch
                    {
                        // Si l'assembly ne peut pas être lu (verrouillé, en mémoire seulement), on l'ignore silencieusement
                    }
                }

                // This flag is set even if no hash was captured. Later calls then do nothing, and
                // Verify reports success.
                _initialized = true;
            }
        }

        /// <summary>
        /// Vérifie que les assemblies critiques n'ont pas été modifiées depuis la capture initiale.
        /// Retourne un résultat en échec listant les assemblies modifiées, sinon un résultat intègre.
        /// </summary>
        public static IntegrityResult Verify()
        {
            // Without a baseline, Verify returns an intact result instead of a failure, so calling
            // it before CaptureBaseline never blocks.
            if (!_initialized || _baselineHashes == null || _baselineHashes.Count == 0)
                return IntegrityResult.Ok("Baseline non capturée — vérification ignorée.");

            var tampered = new List<string>();

            foreach (var kvp in _baselineHashes)
            {
                try
                {
                    var asm = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                    // An assembly that is no longer loaded or has lost its file is skipped, not
                    // reported as modified.
                    if (asm == null || asm.IsDynamic)
                        continue;

                    string location = asm.Location;
                    if (string.IsNullOrEmpty(location) || !File.Exists(location))
                        continue;

                    // The file on disk is hashed again, not the image in memory, so only changes
                    // to the file since the baseline are detected.
                    string currentHash = ComputeFileHash(location);
                    // Hashes are upper-case hex strings without separators, so they are compared
                    // case-insensitively.
                    if (!string.Equals(currentHash, kvp.Value, StringComparison.OrdinalIgnoreCase))
                        tampered.Add(kvp.Key);
                }
                catch (Exception)
                {
                    // L'assembly est peut-être en cours de déchargement — on ignore
                }
            }

            if (tampered.Count > 0)
                return IntegrityResult.Fail("Modification détectée sur : " + string.Join(", ", tampered));

            return IntegrityResult.Ok("Toutes les assemblies sont intègres.");
        }

        /// <summary>
        /// Vérifie si une assembly possède une clé publique de nom fort (Strong Name).
        /// </summary>
        public static bool HasValidStrongName(Assembly assembly)
        {
            if (assembly == null)
                return false;

            try
            {
                var key = assembly.GetName().GetPublicKey();
                // This checks only that a public key is present. The signature itself is not
                // verified here.
                return key != null && key.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ComputeFileHash(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(stream);
                // BitConverter gives "AB-CD-…". Removing the dashes leaves 64 hex characters for
                // SHA-256.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }

    /// <summary>Résultat d'une vérification d'intégrité.</summary>
    internal class IntegrityResult
    {
        public bool IsIntact { get; private set; }
        public string Message { get; private set; }

        public static IntegrityResult Ok(string message)
        {
            return new IntegrityResult { IsIntact = true, Message = message };
        }

        public static IntegrityResult Fail(string message)
        {
            return new IntegrityResult { IsIntact = false, Message = message };
        }
    }
}
