using System;
using System.IO;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;

namespace MelriLix.Core.Logging
{
    /// <summary>
    /// Journal de l'application : écrit chaque message dans le fichier du jour (dossier Logs)
    /// et le relaie par LogReceived (niveau, message) à la fenêtre principale.
    /// Ne lève jamais d'exception vers l'appelant.
    /// </summary>
    public class CompositeLogger : ILogger
    {
        private readonly object _lock = new object();
        private readonly string _logPath;

        public event Action<string, string> LogReceived;

        public CompositeLogger(IConfigurationManager configManager)
        {
            try
            {
                var logsFolder = configManager.GetFullPath("Logs");
                Directory.CreateDirectory(logsFolder);
                _logPath = Path.Combine(logsFolder, $"log_{DateTime.Now:yyyyMMdd}.txt");
            }
            catch
            {
                _logPath = null;
            }
        }

        public void Info(string message) => Log("INFO", message);

        public void Warning(string message) => Log("WARN", message);

        public void Error(string message, Exception ex = null) => Log("ERROR", message + " " + (ex != null ? ex.Message : null));

        public void Debug(string message) => Log("DEBUG", message);

        private void Log(string level, string message)
        {
            try
            {
                if (_logPath != null)
                {
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}\n";
                    lock (_lock)
                    {
                        File.AppendAllText(_logPath, line);
                    }
                }
            }
            catch { }

            try
            {
                LogReceived?.Invoke(level, message);
            }
            catch { }
        }
    }
}
