/*
 * Predicts a 0–100 quality score for a set of BIM elements before a full analysis runs.
 * ExtractQuickMetrics turns elements into a QualityPredictionInput, and Predict maps that input
 * through a five-feature vector to a score. The score comes from a fixed heuristic, an ordinary
 * least squares fit or an ML.NET FastTree regressor, depending on how many history snapshots
 * exist. Training is lazy: EnsureTrained builds models from AnalysisHistoryService snapshots on
 * the first Predict or IsModelReady call after construction or InvalidateModel. Feedback entries
 * persist to a JSON file, lower confidence when recent errors grow, feed the accuracy report, and
 * periodically invalidate the model so the next prediction retrains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers.FastTree;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Localization;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// ML predictor matching the real blueprint :
    /// Level 1 — Immediate heuristic (before analysis)
    /// Level 2 — Regression on AnalysisSnapshot history
    /// </summary>
    public class QualityPredictionService : IQualityPredictionService
    {
        /// <summary>
        /// Source of training snapshots; GetAll is read again on every EnsureTrained call made
        /// while the model is untrained.
        /// </summary>
        private readonly AnalysisHistoryService _historyService;
        private readonly ILogger _logger;

        // OLS fallback weights (Level 2 initial)
        private double[] _olsWeights;
        private double _olsBias;

        // ML.NET fast tree model (Level 2 after 30+ snapshots)
        private MLContext _mlContext;
        private ITransformer _mlModel;
        /// <summary>
        /// Predict uses FastTree only when this engine is non-null and _activeAlgorithm is
        /// "FastTree".
        /// </summary>
        private PredictionEngine<MlFeatureRow, MlScorePrediction> _mlPredictionEngine;

        /// <summary>
        /// Set true only after a training run completes; while false, every Predict and
        /// IsModelReady call re-reads history and tries to train again.
        /// </summary>
        private bool _isTrained;
        /// <summary>
        /// Snapshot count from the last training attempt, recorded even when training is skipped or
        /// fails, so results and reports still show it.
        /// </summary>
        private int _trainingSampleCount;
        /// <summary>
        /// Holds "OLS", "FastTree" or null when no trained model exists.
        /// </summary>
        private string _activeAlgorithm;

        // Feedback tracking
        private List<PredictionFeedback> _feedbacks;
        private readonly string _feedbackFilePath;

        /// <summary>
        /// Number of features: TotalElements(log), CategoryCount, FillRate, DominantRatio, Surface(log)
        /// </summary>
        private const int FeatureCount = 5;
        /// <summary>
        /// The comparison in EnsureTrained is strict, so FastTree is first trained at 31 snapshots.
        /// </summary>
        private const int MlNetThreshold = 30; // Switch from OLS to FastTree above 30 snapshots
        /// <summary>
        /// Compared against the total stored feedback count, not the count since the last retrain.
        /// </summary>
        private const int AutoRetrainFeedbackInterval = 5; // Re-train every 5 feedbacks

        public int MinimumSamplesRequired => 5;
        /// <summary>
        /// Reading this property can trigger a full training run, including a history read and
        /// model fitting.
        /// </summary>
        public bool IsModelReady { get { EnsureTrained(); return _isTrained && _trainingSampleCount >= MinimumSamplesRequired; } }

        /// <summary>
        /// Default constructor storing feedbacks in the user's application data folder.
        /// </summary>
        public QualityPredictionService(AnalysisHistoryService historyService, ILogger logger)
        {
            if (historyService == null) throw new ArgumentNullException(nameof(historyService));
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            _historyService = historyService;
            _logger = logger;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var feedbackDir = Path.Combine(appData, "MelriLix", "ML");
            // A failed directory creation is ignored; load and persist also swallow I/O errors, so
            // feedback then lives only in memory.
            try { Directory.CreateDirectory(feedbackDir); } catch (Exception) { }
            _feedbackFilePath = Path.Combine(feedbackDir, "prediction_feedbacks.json");
            // Must run in the constructor because Predict, RecordFeedback and GetAccuracyReport
            // all dereference _feedbacks.
            LoadFeedbacks();
        }

        // Overloaded constructor for isolated testing contexts
        internal QualityPredictionService(AnalysisHistoryService historyService, ILogger logger, string feedbackDirectory)
        {
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Same feedback setup as the public constructor, rooted at the given directory instead
            // of application data.
            try { Directory.CreateDirectory(feedbackDirectory); } catch (Exception) { }
            _feedbackFilePath = Path.Combine(feedbackDirectory, "prediction_feedbacks.json");
            LoadFeedbacks();
        }

        /// <summary>
        /// Level 1 — Quick metrics from BimElements. No analysis required.
        /// </summary>
        public QualityPredictionInput ExtractQuickMetrics(List<BimElement> elements)
        {
            // Returns a default input instead of throwing, since the Max call below would fail on
            // an empty sequence.
            if (elements == null || elements.Count == 0)
                return new QualityPredictionInput();

            // Null categories are grouped under "Unknown", so together they count as one distinct
            // category.
            var byCategory = elements.GroupBy(e => e.Category ?? "Unknown").ToList();
            int maxCategoryCount = byCategory.Max(g => g.Count());

            // Compute per-element geometric area and volume
            double totalSurface = 0d;
            double totalVolume = 0d;
            int elementsWithData = 0;

            // Area and volume come from the concrete element type: walls, floors, slabs, roofs and
            // columns give both, doors and windows give width times height with no volume, and
            // other types fall back to parameters.
            foreach (var element in elements)
            {
                double elementArea = 0d;
                double elementVolume = 0d;

                if (element is Wall w)
                {
                    elementArea = w.Area;
                    elementVolume = w.Volume;
                }
                else if (element is Floor f)
                {
                    elementArea = f.Area;
                    elementVolume = f.Volume;
                }
                else if (element is Slab s)
                {
                    elementArea = s.Area;
                    elementVolume = s.Volume;
                }
                else if (element is Roof r)
                {
                    elementArea = r.Area;
                    elementVolume = r.Volume;
                }
                else if (element is Column c)
                {
                    elementArea = c.Area;
                    elementVolume = c.Volume;
                }
                else if (element is Door d)
                {
                    elementArea = d.Width * d.Height;
                }
                else if (element is Window win)
                {
                    elementArea = win.Width * win.Height;
                }
                else if (element is Beam b)
                {
                    // A beam's Length is added to the surface total as its area.
                    elementArea = b.Length;
                }
                else
                {
                    // Fallback to explicit 'Area' or 'Volume' parameters if available
                    if (element.Parameters.TryGetValue("Area", out object areaObj) && areaObj is double areaVal)
                        elementArea = areaVal;
                    if (element.Parameters.TryGetValue("Volume", out object volObj) && volObj is double volVal)
                        elementVolume = volVal;
                }

                totalSurface += elementArea;
                totalVolume += elementVolume;

                // Elements with any positive area or volume count toward ParameterFillRate; for
                // example 8 of 10 gives 0.8.
                if (elementArea > 0 || elementVolume > 0)
                    elementsWithData++;
            }

            var catCounts = new Dictionary<string, int>();
            foreach (var g in byCategory)
            {
                catCounts[g.Key] = g.Count();
            }

            // Example: 6 walls and 4 doors give DistinctCategoryCount 2 and DominantCategoryRatio
            // 6/10 = 0.6; the element count is positive here, so both ratios use the division.
            return new QualityPredictionInput
            {
                TotalElements = elements.Count,
                DistinctCategoryCount = byCategory.Count,
                ParameterFillRate = elements.Count > 0 ? (double)elementsWithData / elements.Count : 0,
                DominantCategoryRatio = elements.Count > 0 ? (double)maxCategoryCount / elements.Count : 0,
                TotalSurface = Math.Round(totalSurface, 2),
                TotalVolume = Math.Round(totalVolume, 4),
                CategoryCounts = catCounts
            };
        }

        /// <summary>
        /// Level 2 — Inference on a QualityPredictionInput vector.
        /// </summary>
        public QualityPredictionResult Predict(QualityPredictionInput input)
        {
            // May read history and fit models on this call if no trained model is held.
            EnsureTrained();

            // Below five snapshots, or after a failed training, the result comes from the
            // heuristic with confidence 0.2.
            if (!_isTrained || _trainingSampleCount < MinimumSamplesRequired)
            {
                return PredictFallbackHeuristic(input);
            }

            double rawScore;
            string usedAlgo;

            // OLS weights exist whenever training succeeded, so they serve whenever FastTree was
            // not chosen or its engine is missing.
            if (_activeAlgorithm == "FastTree" && _mlPredictionEngine != null)
            {
                rawScore = PredictWithMlNet(input);
                usedAlgo = "FastTree";
            }
            else
            {
                rawScore = PredictWithOls(input);
                usedAlgo = "OLS";
            }

            // The OLS output is linear and FastTree is unbounded too, so the raw score can fall
            // outside 0–100.
            var clampedScore = Math.Max(0, Math.Min(100, rawScore));

            // Confidence based on training volume
            double confidence = Math.Min(1.0, _trainingSampleCount / 50.0);

            // If we have feedback, adjust confidence based on recent accuracy
            if (_feedbacks != null && _feedbacks.Count >= 3)
            {
                // Uses the last 10 stored feedbacks, or all of them when fewer are stored.
                var recentErrors = _feedbacks.Skip(Math.Max(0, _feedbacks.Count - 10)).ToList();
                double avgError = recentErrors.Average(fb => fb.AbsoluteError);
                // Lower error → higher confidence. Scale: error ≤ 5 → 1.0x, 15 error or more → 0.5x
                double errorMultiplier = Math.Max(0.5, Math.Min(1.0, 1.0 - (avgError - 5.0) / 20.0));
                confidence *= errorMultiplier;
            }

            // Label and colour use the clamped but unrounded score, so 74.96 shows as 75.0 yet
            // keeps the Score_Average label.
            return new QualityPredictionResult
            {
                PredictedScore = Math.Round(clampedScore, 1),
                Label = GetScoreLabel(clampedScore),
                Color = GetScoreColor(clampedScore),
                Confidence = Math.Round(Math.Max(0, Math.Min(1.0, confidence)), 2),
                TrainingSampleCount = _trainingSampleCount,
                IsFallbackHeuristic = false,
                Algorithm = usedAlgo
            };
        }

        /// <summary>
        /// OLS inference: score = bias + w[0]*log(elements) + w[1]*categoryCount + ...
        /// </summary>
        private double PredictWithOls(QualityPredictionInput input)
        {
            // Features are built the same way as in training, so each weight lines up with its
            // feature.
            var features = InputToFeatures(input);
            double score = _olsBias;
            for (int i = 0; i < FeatureCount; i++)
                score += _olsWeights[i] * features[i];
            return score;
        }

        /// <summary>
        /// ML.NET FastTree inference.
        /// </summary>
        private double PredictWithMlNet(QualityPredictionInput input)
        {
            var features = InputToFeatures(input);
            // Property names match the training row, so the pipeline's Concatenate step finds the
            // same five columns at inference.
            var row = new MlFeatureRow
            {
                LogElements = (float)features[0],
                CategoryCount = (float)features[1],
                FillRate = (float)features[2],
                DominantRatio = (float)features[3],
                LogSurface = (float)features[4]
            };

            // Score is the regression output column produced by the FastTree trainer.
            var prediction = _mlPredictionEngine.Predict(row);
            return prediction.Score;
        }

        /// <summary>
        /// Fallback heuristic when no training data is available.
        /// </summary>
        private QualityPredictionResult PredictFallbackHeuristic(QualityPredictionInput input)
        {
            // Fill rate contributes up to 60 points.
            double baseEstimate = input.ParameterFillRate * 60;

            double diversityBonus;
            // Diversity bonus: 5 or more categories give 20, 3–4 give 15, 2 give 10, and 0–1 give
            // 5.
            if (input.DistinctCategoryCount >= 5) diversityBonus = 20;
            else if (input.DistinctCategoryCount >= 3) diversityBonus = 15;
            else if (input.DistinctCategoryCount >= 2) diversityBonus = 10;
            else diversityBonus = 5;

            double sizeBonus = 0;
            // Models with 50 to 50000 elements get 20 points, any other positive count gets 10.
            if (input.TotalElements >= 50 && input.TotalElements <= 50000)
                sizeBonus = 20;
            else if (input.TotalElements > 0)
                sizeBonus = 10;

            // Example: fill rate 0.5, 4 categories and 120 elements give 30 + 15 + 20 = 65; with
            // fill rate at most 1 the sum tops out at 100.
            var estimatedScore = Math.Max(0, Math.Min(100, baseEstimate + diversityBonus + sizeBonus));

            return new QualityPredictionResult
            {
                PredictedScore = Math.Round(estimatedScore, 1),
                Label = GetScoreLabel(estimatedScore),
                Color = GetScoreColor(estimatedScore),
                Confidence = 0.2,
                TrainingSampleCount = _trainingSampleCount,
                IsFallbackHeuristic = true,
                Algorithm = "Heuristic"
            };
        }

        /// <summary>
        /// Train the ML model using AnalysisSnapshot history.
        /// </summary>
        private void EnsureTrained()
        {
            // A trained model is reused until InvalidateModel clears _isTrained.
            if (_isTrained)
                return;

            var snapshots = _historyService.GetAll();
            // Recorded before the threshold check so heuristic results and reports still carry the
            // count.
            _trainingSampleCount = snapshots.Count;

            // Leaving _isTrained false makes the next call try again, picking up snapshots added
            // in the meantime.
            if (snapshots.Count < MinimumSamplesRequired)
            {
                _logger.Info($"Prédiction ML : {snapshots.Count} snapshots, minimum requis = {MinimumSamplesRequired}. Heuristique utilisée.");
                _isTrained = false;
                return;
            }

            // OLS is trained first and kept as fallback; an OLS failure reaches the outer catch
            // and leaves the model untrained, while a FastTree failure is caught inside and OLS
            // stays active.
            try
            {
                // Train OLS (always — lightweight fallback)
                TrainOLS(snapshots);

                // Train ML.NET FastTree only if enough data
                if (snapshots.Count > MlNetThreshold)
                {
                    try
                    {
                        TrainMlNet(snapshots);
                        _activeAlgorithm = "FastTree";
                        _logger.Info($"Prédiction ML : FastTree entraîné sur {snapshots.Count} snapshots");
                    }
                    catch (Exception ex)
                    {
                        // ML.NET FastTree may fail — fallback to OLS
                        _activeAlgorithm = "OLS";
                        _logger.Warning($"Prédiction ML : FastTree échoué ({ex.Message}), fallback OLS");
                    }
                }
                else
                {
                    _activeAlgorithm = "OLS";
                    _logger.Info($"Prédiction ML : OLS entraîné sur {snapshots.Count} snapshots");
                }

                // Reached only after the OLS weights are built, so Predict can rely on them.
                _isTrained = true;
            }
            catch (Exception ex)
            {
                // Predict will use the heuristic and retry training on its next call.
                _isTrained = false;
                _logger.Warning($"Prédiction ML : échec entraînement — {ex.Message}");
            }
        }

        private void TrainMlNet(List<AnalysisSnapshot> snapshots)
        {
            // The fixed seed makes repeated training on the same history give the same trees.
            _mlContext = new MLContext(seed: 42);

            // Rows pass through the same SnapshotToInput and InputToFeatures path as OLS, so both
            // models see identical features.
            var trainingData = new List<MlTrainingRow>();
            foreach (var snap in snapshots)
            {
                var input = SnapshotToInput(snap);
                var features = InputToFeatures(input);
                trainingData.Add(new MlTrainingRow
                {
                    LogElements = (float)features[0],
                    CategoryCount = (float)features[1],
                    FillRate = (float)features[2],
                    DominantRatio = (float)features[3],
                    LogSurface = (float)features[4],
                    QualityScore = (float)snap.QualityScore
                });
            }

            var dataView = _mlContext.Data.LoadFromEnumerable(trainingData);

            // Five float columns are concatenated into "Features"; the training row's QualityScore
            // is mapped to "Label" by its attribute.
            var pipeline = _mlContext.Transforms.Concatenate("Features",
                    "LogElements", "CategoryCount", "FillRate", "DominantRatio", "LogSurface")
                .Append(_mlContext.Regression.Trainers.FastTree(
                    labelColumnName: "Label",
                    featureColumnName: "Features",
                    numberOfLeaves: 10,
                    numberOfTrees: 50,
                    minimumExampleCountPerLeaf: 2,
                    learningRate: 0.1));

            // Fit trains the trees; the prediction engine then wraps the fitted model for
            // single-row scoring in PredictWithMlNet.
            _mlModel = pipeline.Fit(dataView);
            _mlPredictionEngine = _mlContext.Model.CreatePredictionEngine<MlFeatureRow, MlScorePrediction>(_mlModel);
        }

        /// <summary>
        /// OLS multi-feature regression on snapshot history.
        /// score = bias + w[0]*log(elements) + w[1]*catCount + w[2]*fillRate + w[3]*dominantRatio + w[4]*log(surface)
        /// </summary>
        private void TrainOLS(List<AnalysisSnapshot> snapshots)
        {
            // Six parameters: the intercept plus five feature weights.
            int n = snapshots.Count;
            int paramCount = FeatureCount + 1; // +1 for bias

            // Build feature matrix X and label vector y
            var X = new double[n][];
            var y = new double[n];

            for (int i = 0; i < n; i++)
            {
                var snap = snapshots[i];
                var input = SnapshotToInput(snap);
                var features = InputToFeatures(input);

                X[i] = new double[paramCount];
                // A constant 1 column lets the solve learn the intercept as W[0].
                X[i][0] = 1.0; // bias term
                for (int f = 0; f < FeatureCount; f++)
                    X[i][f + 1] = features[f];

                y[i] = snap.QualityScore;
            }

            // Normal equation: (X^T X) W = X^T y

            // X^T * X
            var XtX = new double[paramCount][];
            // XtX is a symmetric 6×6 matrix of sums over all n snapshots; with the minimum of 5
            // snapshots there are fewer rows than parameters, so it is singular.
            for (int i = 0; i < paramCount; i++)
            {
                XtX[i] = new double[paramCount];
                for (int j = 0; j < paramCount; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < n; k++)
                        sum += X[k][i] * X[k][j];
                    XtX[i][j] = sum;
                }
            }

            // X^T * y
            var Xty = new double[paramCount];
            // Right-hand side of the normal equations, one entry per parameter.
            for (int i = 0; i < paramCount; i++)
            {
                double sum = 0;
                for (int k = 0; k < n; k++)
                    sum += X[k][i] * y[k];
                Xty[i] = sum;
            }

            // Solve XtX * W = Xty via Gaussian elimination with regularization of singular pivots
            var W = SolveLinearSystem(XtX, Xty, paramCount);

            // W[0] is the intercept and W[1..5] follow the InputToFeatures order.
            _olsBias = W[0];
            _olsWeights = new double[FeatureCount];
            for (int i = 0; i < FeatureCount; i++)
                _olsWeights[i] = W[i + 1];
        }

        /// <summary>
        /// Gaussian elimination to solve Ax = b with partial pivoting.
        /// </summary>
        private double[] SolveLinearSystem(double[][] A, double[] b, int n)
        {
            // Works on copies, so the caller's XtX and Xty are left unchanged.
            var matrix = new double[n][];
            var result = new double[n];

            for (int i = 0; i < n; i++)
            {
                matrix[i] = new double[n];
                Array.Copy(A[i], matrix[i], n);
                result[i] = b[i];
            }

            // Forward elimination
            for (int col = 0; col < n; col++)
            {
                // Partial pivoting picks the row with the largest absolute value in this column at
                // or below the diagonal to limit rounding error.
                int maxRow = col;
                double maxVal = Math.Abs(matrix[col][col]);
                for (int row = col + 1; row < n; row++)
                {
                    double val = Math.Abs(matrix[row][col]);
                    if (val > maxVal) { maxVal = val; maxRow = row; }
                }

                // The right-hand side entry is swapped with its row so the equations stay paired.
                if (maxRow != col)
                {
                    var tmpRow = matrix[col];
                    matrix[col] = matrix[maxRow];
                    matrix[maxRow] = tmpRow;
                    var tmpVal = result[col];
                    result[col] = result[maxRow];
                    result[maxRow] = tmpVal;
                }

                double diag = matrix[col][col];
                // A near-zero pivot is nudged by 0.01, acting as a small ridge term on that one
                // parameter so a singular XtX still yields finite weights.
                if (Math.Abs(diag) < 1e-12)
                {
                    matrix[col][col] += 0.01; // Regularization
                    diag = matrix[col][col];
                }

                // Columns left of col are already zero in these rows, so elimination starts at
                // col.
                for (int row = col + 1; row < n; row++)
                {
                    double factor = matrix[row][col] / diag;
                    for (int k = col; k < n; k++)
                        matrix[row][k] -= factor * matrix[col][k];
                    result[row] -= factor * result[col];
                }
            }

            // Back substitution
            var x = new double[n];
            // Solves from the last unknown upward, using the upper-triangular matrix left by
            // elimination.
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = result[i];
                for (int j = i + 1; j < n; j++)
                    sum -= matrix[i][j] * x[j];
                // A near-zero diagonal gives that weight 0 instead of dividing.
                x[i] = Math.Abs(matrix[i][i]) > 1e-12 ? sum / matrix[i][i] : 0;
            }

            return x;
        }

        #region Monitoring & Metrics

        /// <summary>
        /// Records user feedback on a prediction (accepted or corrected).
        /// </summary>
        public void RecordFeedback(double predictedScore, double actualScore, 
            string modelPath, string algorithm, int trainingSampleCount)
        {
            // The absolute error uses the unrounded scores before rounding: 72.34 against 80 gives
            // 7.66, stored as 7.7.
            var feedback = new PredictionFeedback
            {
                Date = DateTime.Now,
                ModelPath = modelPath ?? string.Empty,
                PredictedScore = Math.Round(predictedScore, 1),
                ActualScore = Math.Round(actualScore, 1),
                AbsoluteError = Math.Round(Math.Abs(predictedScore - actualScore), 1),
                Algorithm = algorithm ?? "Unknown",
                TrainingSampleCount = trainingSampleCount
            };

            _feedbacks.Add(feedback);

            // Keep last 100 feedbacks
            if (_feedbacks.Count > 100)
                _feedbacks = _feedbacks.Skip(_feedbacks.Count - 100).ToList();

            // The whole list is rewritten on each call, and a write failure is silently ignored.
            PersistFeedbacks();
            _logger.Info($"Feedback ML : prédit={predictedScore:F1}, réel={actualScore:F1}, erreur={feedback.AbsoluteError:F1}, algo={algorithm}");

            // Auto-retrain trigger: every N feedbacks, invalidate model so next prediction re-trains
            if (_feedbacks.Count % AutoRetrainFeedbackInterval == 0)
            {
                // Once the list is capped at 100 the count stays at 100, a multiple of 5, so every
                // later feedback invalidates the model.
                _logger.Info($"Feedback ML : ré-entraînement automatique après {_feedbacks.Count} feedbacks");
                InvalidateModel();
            }
        }

        /// <summary>
        /// Generates an accuracy report combining prediction feedback and current model stats.
        /// </summary>
        public PredictionAccuracyReport GetAccuracyReport()
        {
            // Counts and algorithm are filled even when there is no feedback; "None" means no
            // model is trained.
            var report = new PredictionAccuracyReport
            {
                TotalFeedbacks = _feedbacks.Count,
                CurrentAlgorithm = _activeAlgorithm ?? "None",
                CurrentTrainingSamples = _trainingSampleCount,
                IsMlNetActive = _activeAlgorithm == "FastTree"
            };

            // With no feedback the error metrics keep their default values.
            if (_feedbacks.Count == 0)
                return report;

            report.MeanAbsoluteError = Math.Round(_feedbacks.Average(fb => fb.AbsoluteError), 2);

            // RMSE
            double sumSqErr = _feedbacks.Sum(fb => fb.AbsoluteError * fb.AbsoluteError);
            // RMSE is computed from the stored, already rounded absolute errors.
            report.RootMeanSquaredError = Math.Round(Math.Sqrt(sumSqErr / _feedbacks.Count), 2);

            // R² = 1 - (SS_res / SS_tot) where SS_tot = sum((y - mean_y)^2)
            double meanActual = _feedbacks.Average(fb => fb.ActualScore);
            // Example: actuals 60 and 80 (mean 70) give ssTot 200; predictions 65 and 75 give
            // ssRes 50, so R² = 0.75; equal actuals give ssTot 0 and R² 0.
            double ssTot = _feedbacks.Sum(fb => (fb.ActualScore - meanActual) * (fb.ActualScore - meanActual));
            double ssRes = _feedbacks.Sum(fb => (fb.ActualScore - fb.PredictedScore) * (fb.ActualScore - fb.PredictedScore));
            report.RSquared = ssTot > 0 ? Math.Round(1.0 - (ssRes / ssTot), 3) : 0;

            // Both percentages are inclusive: an error of exactly 5 counts as within 5 points.
            report.Within5PointsPercent = Math.Round(
                (double)_feedbacks.Count(fb => fb.AbsoluteError <= 5) / _feedbacks.Count * 100, 1);
            report.Within10PointsPercent = Math.Round(
                (double)_feedbacks.Count(fb => fb.AbsoluteError <= 10) / _feedbacks.Count * 100, 1);

            // The last 20 entries, oldest first.
            report.RecentFeedbacks = _feedbacks.Skip(Math.Max(0, _feedbacks.Count - 20)).ToList();

            return report;
        }

        /// <summary>
        /// Invalidates the trained model, forcing re-training on next prediction.
        /// Call this after new analyses are added to the history.
        /// </summary>
        public void InvalidateModel()
        {
            // Clearing _isTrained makes the next Predict or IsModelReady retrain before any
            // cleared field is read; _olsBias and _trainingSampleCount are kept.
            _isTrained = false;
            _olsWeights = null;
            _mlModel = null;
            _mlPredictionEngine = null;
            _activeAlgorithm = null;
        }

        #endregion

        #region Feedback Persistence

        private void LoadFeedbacks()
        {
            try
            {
                if (File.Exists(_feedbackFilePath))
                {
                    var json = File.ReadAllText(_feedbackFilePath);
                    // A file holding JSON null yields an empty list rather than null.
                    _feedbacks = JsonConvert.DeserializeObject<List<PredictionFeedback>>(json) ?? new List<PredictionFeedback>();
                }
                else
                {
                    _feedbacks = new List<PredictionFeedback>();
                }
            }
            catch (Exception)
            {
                // An unreadable or malformed file starts an empty list, and the next persist
                // overwrites it.
                _feedbacks = new List<PredictionFeedback>();
            }
        }

        private void PersistFeedbacks()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_feedbacks, Formatting.Indented);
                File.WriteAllText(_feedbackFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Feature Engineering

        /// <summary>
        /// Converts a QualityPredictionInput into the 5 model features.
        /// </summary>
        internal double[] InputToFeatures(QualityPredictionInput input)
        {
            // Logs damp the range of size features: 1000 elements give about 6.91, and 0 elements
            // or 0 surface both give 0.
            return new[]
            {
                Math.Log(Math.Max(1, input.TotalElements)),
                input.DistinctCategoryCount,
                input.ParameterFillRate,
                input.DominantCategoryRatio,
                Math.Log(input.TotalSurface + 1)
            };
        }

        /// <summary>
        /// Reconstructs a QualityPredictionInput from a historical AnalysisSnapshot.
        /// </summary>
        internal QualityPredictionInput SnapshotToInput(AnalysisSnapshot snapshot)
        {
            var totalSurface = snapshot.TotalSurface;
            // A null CategoryStats is treated as zero categories, leaving fill rate and dominant
            // ratio at 0.
            int catCount = snapshot.CategoryStats != null ? snapshot.CategoryStats.Count : 0;

            int maxCatCount = 0;
            double fillRate = 0;

            if (snapshot.CategoryStats != null && snapshot.CategoryStats.Count > 0)
            {
                maxCatCount = snapshot.CategoryStats.Max(c => c.Count);
                // Here fill rate is the share of categories with positive area or volume, not the
                // share of elements as in ExtractQuickMetrics.
                int catsWithParams = snapshot.CategoryStats.Count(c => c.Area > 0 || c.Volume > 0);
                fillRate = catCount > 0 ? (double)catsWithParams / catCount : 0;
            }

            return new QualityPredictionInput
            {
                TotalElements = snapshot.TotalElements,
                DistinctCategoryCount = catCount,
                ParameterFillRate = fillRate,
                DominantCategoryRatio = snapshot.TotalElements > 0 ? (double)maxCatCount / snapshot.TotalElements : 0,
                TotalSurface = totalSurface,
                TotalVolume = snapshot.TotalVolume,
            };
        }

        #endregion

        #region Score Classification

        private string GetScoreLabel(double score)
        {
            // Thresholds are inclusive lower bounds: 75 maps to Score_Good and 39.9 to Score_High.
            if (score >= 90) return LocalizationService.Get("Score_Excellent");
            if (score >= 75) return LocalizationService.Get("Score_Good");
            if (score >= 60) return LocalizationService.Get("Score_Average");
            if (score >= 40) return LocalizationService.Get("Score_Insufficient");
            return LocalizationService.Get("Score_High");
        }

        private string GetScoreColor(double score)
        {
            // Same thresholds as GetScoreLabel, so label and colour always fall in the same band.
            if (score >= 90) return "#FF2ECC71";
            if (score >= 75) return "#FF27AE60";
            if (score >= 60) return "#FFF39C12";
            if (score >= 40) return "#FFE67E22";
            return "#FFE74C3C";
        }

        #endregion

        #region ML.NET Data Structures

        /// <summary>
        /// Training row read by LoadFromEnumerable; property names become column names used by the
        /// pipeline.
        /// </summary>
        internal class MlTrainingRow
        {
            public float LogElements { get; set; }
            public float CategoryCount { get; set; }
            public float FillRate { get; set; }
            public float DominantRatio { get; set; }
            public float LogSurface { get; set; }

            [ColumnName("Label")]
            public float QualityScore { get; set; }
        }

        /// <summary>
        /// Inference input with the same five columns as the training row but no label.
        /// </summary>
        internal class MlFeatureRow
        {
            public float LogElements { get; set; }
            public float CategoryCount { get; set; }
            public float FillRate { get; set; }
            public float DominantRatio { get; set; }
            public float LogSurface { get; set; }
        }

        /// <summary>
        /// Receives the "Score" column that the regression model outputs.
        /// </summary>
        internal class MlScorePrediction
        {
            [ColumnName("Score")]
            public float Score { get; set; }
        }

        #endregion
    }
}
