/*
 * Keeps an in-memory list of analysis snapshots that is loaded from one indented JSON file when
 * the service is constructed and then serves every query. Each Save appends to that list, trims it
 * to the 50 newest by Date, and rewrites the whole file. The lookup methods filter by model path
 * without regard to case and sort newest-first. Read and write failures are swallowed, so a bad
 * file yields an empty history, and the file and the in-memory list can drift apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelriLix.Core.Models;
using Newtonsoft.Json;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Gère la persistance des snapshots d'analyse dans un fichier JSON local.
    /// Stockage dans %AppData%/MelriLix/History/analysis_history.json
    /// </summary>
    public class AnalysisHistoryService
    {
        private readonly string _historyDirectory;
        private readonly string _historyFilePath;
        private readonly JsonSerializerSettings _jsonSettings;
        /// <summary>
        /// Never null after construction, because LoadHistory assigns it on every branch, including
        /// the catch. Trimming replaces the list instead of changing it in place.
        /// </summary>
        private List<AnalysisSnapshot> _snapshots;

        public AnalysisHistoryService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _historyDirectory = Path.Combine(appData, "MelriLix", "History");
            _historyFilePath = Path.Combine(_historyDirectory, "analysis_history.json");
            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            };

            try
            {
                // If the folder already exists, this call does nothing. If it fails, later writes
                // in PersistHistory also fail silently.
                Directory.CreateDirectory(_historyDirectory);
            }
            catch (Exception) { /* ignore if dir creation fails */ }

            // This must run before any other member is used, or _snapshots is still null.
            LoadHistory();
        }

        /// <summary>
        /// Constructeur avec chemin personnalisé pour les tests.
        /// </summary>
        public AnalysisHistoryService(string historyDirectory)
        {
            // A null directory makes Path.Combine on the next line throw ArgumentNullException. No
            // fallback applies.
            _historyDirectory = historyDirectory;
            _historyFilePath = Path.Combine(_historyDirectory, "analysis_history.json");
            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            };

            try
            {
                Directory.CreateDirectory(_historyDirectory);
            }
            catch (Exception) { /* ignore */ }

            LoadHistory();
        }

        /// <summary>
        /// Returns a new list, so callers can reorder or clear it without touching the stored
        /// history. The snapshot objects themselves are still shared.
        /// </summary>
        public List<AnalysisSnapshot> GetAll() => _snapshots.OrderByDescending(s => s.Date).ToList();

        public void Save(AnalysisSnapshot snapshot)
        {
            _snapshots.Add(snapshot);
            // With 51 entries, the oldest by Date is dropped. That can be the snapshot just added
            // if its Date is older than all the others. The kept list is left in newest-first
            // order.
            if (_snapshots.Count > 50) // Limite à 50 entrées
                _snapshots = _snapshots.OrderByDescending(s => s.Date).Take(50).ToList();
            PersistHistory();
        }

        public AnalysisSnapshot GetPreviousSnapshotOrNull(string modelPath)
        {
            // Returns the second-newest snapshot for the path. For dates 10:00, 11:00 and 12:00 it
            // returns 11:00, which is the run before the latest one once Save has stored the
            // current run. With a single match it returns null.
            if (string.IsNullOrEmpty(modelPath)) return null;
            return _snapshots
                .Where(s => string.Equals(s.ModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Date)
                .Skip(1) // Skip the latest
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the most recent snapshot for the given model path, or null if none exists.
        /// </summary>
        public AnalysisSnapshot GetLatestSnapshotOrNull(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath)) return null;
            return _snapshots
                .Where(s => string.Equals(s.ModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Date)
                .FirstOrDefault();
        }

        // ── Internal ──────────────────────────────────────────────────────────

        private void LoadHistory()
        {
            try
            {
                if (File.Exists(_historyFilePath))
                {
                    var json = File.ReadAllText(_historyFilePath);
                    // Content that deserializes to null, such as a literal null, falls back to an
                    // empty list.
                    _snapshots = JsonConvert.DeserializeObject<List<AnalysisSnapshot>>(json, _jsonSettings) ?? new List<AnalysisSnapshot>();
                }
                else
                {
                    _snapshots = new List<AnalysisSnapshot>();
                }
            }
            catch
            {
                // A corrupt file gives an empty history. The next Save then overwrites the file
                // and discards its old entries.
                _snapshots = new List<AnalysisSnapshot>();
            }
        }

        private void PersistHistory()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_snapshots, _jsonSettings);
                // The whole list is rewritten on each save, not appended.
                File.WriteAllText(_historyFilePath, json);
            }
            catch
            {
                // Erreur silencieuse — l'analyse a déjà réussi
            }
        }
    }
}
