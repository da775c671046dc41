using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelriLix.Core.Updates
{
    /// <summary>
    /// Orchestration de l'auto-update de production :
    ///  1. lecture version courante (AssemblyInformationalVersion ou AssemblyName.Version)
    ///  2. appel UpdateCheckClient.GetLatestAsync(channel)
    ///  3. telechargement de l'installeur dans %TEMP% avec progression +
    ///     verification SHA-256
    ///  4. lancement du setup, avec flags silencieux si demande
    ///
    /// Si le SHA-256 du fichier telecharge ne correspond pas au manifest, le
    /// fichier est supprime et le lancement n'a pas lieu.
    /// </summary>
    public class UpdateService
    {
        private readonly UpdateCheckClient _client;
        private readonly HttpClient _http;
        private readonly ILoggerLite _logger;
        private readonly string _channel;

        public UpdateService(UpdateCheckClient client, HttpClient httpClient, ILoggerLite logger = null, string channel = "stable")
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? NullLogger.Instance;
            _channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel;
        }

        /// <summary>
        /// Version courante de l'assembly d'entree (sinon de l'assembly courante).
        /// On lit AssemblyInformationalVersion en priorite (c'est souvent ce qui
        /// porte le bon x.y.z, parfois avec un suffixe -beta1 / +sha.abc).
        /// Fallback sur AssemblyName.Version (0.0.0.0 si non renseigne).
        /// </summary>
        public static Version CurrentVersion
        {
            get
            {
                try
                {
                    // GetEntryAssembly can be null when hosted inside another process, hence the
                    // fallback to this assembly.
                    Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                    if (asm == null) return new Version(0, 0, 0, 0);

                    AssemblyInformationalVersionAttribute informAttr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    if (TryParseSemVerCore(informAttr?.InformationalVersion, out Version semver))
                        return semver;

                    return asm.GetName()?.Version ?? new Version(0, 0, 0, 0);
                }
                catch
                {
                    return new Version(0, 0, 0, 0);
                }
            }
        }

        private static bool TryParseSemVerCore(string informational, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(informational)) return false;

            // Couper a partir du premier '-' ou '+' (prerelease / build metadata)
            int cut = informational.IndexOfAny(new[] { '-', '+' });
            // cut > 0 rather than >= 0: a string starting with '-' or '+' is parsed whole and
            // fails. Example: "2.4.1-beta1+sha.abc" -> "2.4.1".
            string core = cut > 0 ? informational.Substring(0, cut) : informational;
            return Version.TryParse(core, out version);
        }

        /// <summary>
        /// Interroge le manifest. Retourne l'info de version s'il existe une mise
        /// a jour superieure a la version courante, sinon null.
        /// Silencieux pour l'utilisateur : erreur reseau -> null (mode degrade).
        /// </summary>
        public async Task<LatestVersionInfo> CheckForUpdateAsync()
        {
            LatestVersionInfo latest = await _client.GetLatestAsync(_channel).ConfigureAwait(false);
            if (latest == null)
            {
                _logger.Info("Auto-update : endpoint indisponible, mode degrade.");
                return null;
            }

            Version current = CurrentVersion;
            // IsNewerThan also returns false when the manifest version cannot be parsed, so that
            // case is logged as "already up to date".
            if (!latest.IsNewerThan(current))
            {
                _logger.Info($"Auto-update : deja a jour (courant {current}, publie {latest.Version}).");
                return null;
            }

            _logger.Info($"Auto-update : nouvelle version disponible {latest.Version} (courant {current}).");
            return latest;
        }

        /// <summary>
        /// Telecharge l'installeur dans %TEMP%, avec progression (0..1).
        /// Verifie le SHA-256 contre la valeur du manifest. Retourne le chemin du
        /// fichier local ou null si echec / hash absent ou invalide.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(
            LatestVersionInfo info,
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            if (string.IsNullOrWhiteSpace(info.Url))
                throw new InvalidOperationException("Aucune URL de telechargement dans le manifest.");
            // With no hash there is nothing to verify against, so the download is refused rather
            // than run unchecked.
            if (string.IsNullOrWhiteSpace(info.Sha256))
            {
                _logger.Warning("Auto-update : aucun SHA-256 fourni, verification impossible, telechargement annule.");
                return null;
            }

            // new Uri throws UriFormatException on a relative or malformed URL; that exception
            // propagates to the caller, unlike the null returns.
            string fileName = Path.GetFileName(new Uri(info.Url).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"MelriLix_Setup_{info.Version}.exe";

            string tempDir = Path.Combine(Path.GetTempPath(), "MelriLix_Update");
            // CreateDirectory does nothing if the folder exists; FileMode.Create below overwrites
            // an earlier download with the same name.
            Directory.CreateDirectory(tempDir);
            string targetPath = Path.Combine(tempDir, fileName);

            _logger.Info($"Auto-update : telechargement {info.Url} -> {targetPath}");

            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory before writing.
            using (HttpResponseMessage response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warning($"Auto-update : HTTP {(int)response.StatusCode} sur {info.Url}");
                    return null;
                }

                // -1 when the server sends no Content-Length; progress is then never reported,
                // though the download still completes.
                long total = response.Content.Headers.ContentLength.GetValueOrDefault(-1);
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    byte[] buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, n, cancellationToken).ConfigureAwait(false);
                        read += n;
                        // Example: 40 MB read of a 160 MB body reports 0.25.
                        if (progress != null && total > 0)
                            progress.Report((double)read / total);
                    }
                }
            }

            // Verification SHA-256
            string actual = ComputeSha256(targetPath);
            // Compared case-insensitively because ComputeSha256 emits lowercase hex and the
            // manifest may not; surrounding whitespace in the manifest value is ignored.
            if (!string.Equals(actual, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.Error($"Auto-update : SHA-256 invalide. Attendu={info.Sha256} Obtenu={actual} Fichier={targetPath}", null);
                // Deletion failure is ignored; the null return already prevents launching the
                // file.
                try { File.Delete(targetPath); } catch { }
                return null;
            }
            _logger.Info($"Auto-update : SHA-256 verifie ({actual}).");
            return targetPath;
        }

        /// <summary>
        /// Lance l'installeur. En mode silencieux, passe les flags
        /// /SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS.
        /// </summary>
        public bool LaunchInstaller(string installerPath, bool silent = false)
        {
            // The returned Process is not disposed here.
            return StartInstaller(installerPath, silent) != null;
        }

        /// <summary>
        /// Lance l'installeur et retourne le Process demarre (pour attendre
        /// sa fin depuis l'appelant).
        /// Retourne null si l'installeur n'a pas pu etre lance.
        /// </summary>
        public Process StartInstaller(string installerPath, bool silent = false)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                return null;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                };

                if (silent)
                {
                    // These are installer command-line switches; they only take effect if the
                    // downloaded setup understands them.
                    psi.Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";
                }

                Process p = Process.Start(psi);
                _logger.Info($"Auto-update : installeur lance {installerPath}{(silent ? " (mode silencieux)" : " (mode interactif)")}");
                return p;
            }
            catch (Exception ex)
            {
                _logger.Error("Auto-update : echec lancement installeur", ex);
                return null;
            }
        }

        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Logger minimal injecte via constructeur ; fallback NullLogger dans
    /// UpdateService si null.
    /// </summary>
    public interface ILoggerLite
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception ex);
    }

    public sealed class NullLogger : ILoggerLite
    {
        public static readonly NullLogger Instance = new NullLogger();
        private NullLogger() { }
        public void Info(string message) { }
        public void Warning(string message) { }
        public void Error(string message, Exception ex) { }
    }
}
