using System;
using System.IO;

namespace MelriLix.Core.Abstractions
{
    public class ServerComputeFeatureFlag : IServerComputeFeatureFlag
    {
        private readonly bool _enabled;

        public ServerComputeFeatureFlag()
        {
            // Resolved once at construction. Later changes to the environment variable or the file
            // do not affect this instance.
            _enabled = ResolveFlag();
        }

        // Désactivé par défaut.
        // Activation opt-in par poste via %APPDATA%\MelriLix\Config\server-compute.flag = "1" ou env MELRILIX_SERVER_COMPUTE=1.
        public bool IsServerComputeEnabled => _enabled;

        private static bool ResolveFlag()
        {
            var env = Environment.GetEnvironmentVariable("MELRILIX_SERVER_COMPUTE");
            // A non-empty environment variable wins outright: the file is not read even when the
            // variable holds "0".
            if (!string.IsNullOrEmpty(env))
            {
                // Only "1" after trimming, or "true" in any case, enables the flag. "true" is
                // compared untrimmed, so " true" leaves it off.
                return env.Trim() == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            try
            {
                // The path is built from the "MelriLix" folder under roaming AppData, which is not
                // the folder named in the comment above.
                var flagPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MelriLix",
                    "Config",
                    "server-compute.flag");

                if (File.Exists(flagPath))
                {
                    var raw = File.ReadAllText(flagPath).Trim();
                    return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Keep safe default when local config cannot be read.
            }

            // A missing file, an unreadable file, or any other content leaves the flag off.
            return false;
        }
    }
}
