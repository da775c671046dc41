/*
 * Runs asynchronous work over collections with bounded concurrency in two ways: item by item
 * through a TPL Dataflow ActionBlock, or in fixed-size batches gated by a SemaphoreSlim. Both use
 * the configured maximum degree of parallelism and log through the injected logger. A failure in
 * one item or batch is caught, logged and collected instead of stopping the rest. Batch runs are
 * timed by a nested disposable scope and report their counts in a BatchProcessingResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Processing
{
    /// <summary>
    /// Processeur parallèle optimisé pour les gros volumes de données BIM
    /// </summary>
    public class ParallelProcessor
    {
        private readonly int _maxDegreeOfParallelism;
        private readonly ILogger _logger;
        
        /// <summary>
        /// The default of 4 caps how many items or batches run at once in both methods.
        /// </summary>
        public ParallelProcessor(ILogger logger, int maxDegreeOfParallelism = 4)
        {
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
            _logger = logger;
        }

        // ----------------------------------------------------------------------
        // TRAITEMENT PARALLÈLE DES ÉLÉMENTS BIM
        // ----------------------------------------------------------------------

        public async Task<List<TOutput>> ProcessInParallelAsync<TInput, TOutput>(
            IEnumerable<TInput> items,
            Func<TInput, Task<TOutput>> processItem,
            CancellationToken cancellationToken = default)
        {
            // Results go into a ConcurrentBag because the block's delegate runs on several
            // threads, so the returned list does not keep input order.
            var results = new ConcurrentBag<TOutput>();
            var errors = new ConcurrentBag<Exception>();

            var options = new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = _maxDegreeOfParallelism,
                CancellationToken = cancellationToken
            };

            var block = new ActionBlock<TInput>(
                async item =>
                {
                    try
                    {
                        // A failing item adds nothing to results and is only recorded in errors,
                        // so the output can be shorter than the input.
                        var result = await processItem(item);
                        results.Add(result);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                        _logger.Error($"Erreur traitement item {item}", ex);
                    }
                },
                options);

            foreach (var item in items)
            {
                await block.SendAsync(item, cancellationToken);
            }

            // Complete must follow the last send so Completion can finish; awaiting it waits for
            // every queued item.
            block.Complete();
            await block.Completion;

            if (errors.Any())
            {
                _logger.Warning($"{errors.Count} erreurs pendant le traitement parallèle");
            }

            return results.ToList();
        }

        // ----------------------------------------------------------------------
        // TRAITEMENT PAR LOTS (BATCHES)
        // ----------------------------------------------------------------------

        public async Task<BatchProcessingResult<T>> ProcessLargeDatasetAsync<T>(
            IEnumerable<T> dataset,
            Func<List<T>, Task> batchProcessor,
            int batchSize = 1000,
            CancellationToken cancellationToken = default)
        {
            var result = new BatchProcessingResult<T>();
            // Materializing the batches up front gives a count and indexed access; e.g. 2,500
            // items with batchSize 1000 give batches of 1000, 1000 and 500, numbered 1 to 3.
            var batches = Batch(dataset, batchSize).ToList();

            _logger.Info($"Traitement de {dataset.Count()} éléments en {batches.Count} lots");

            var semaphore = new SemaphoreSlim(_maxDegreeOfParallelism);
            var tasks = new List<Task>();

            for (int i = 0; i < batches.Count; i++)
            {
                var batch = batches[i];
                var batchNumber = i + 1;

                // Waiting before Task.Run, with Release in the finally block, keeps at most
                // _maxDegreeOfParallelism batches running; the loop pauses here until a slot
                // frees.
                await semaphore.WaitAsync(cancellationToken);

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        using (new OperationScope(_logger, $"Batch_{batchNumber}"))
                        {
                            await batchProcessor(batch);
                            // The counters are public fields, not properties, so they can be
                            // passed by ref to Interlocked.
                            Interlocked.Increment(ref result.SuccessfulBatches);
                        }
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref result.FailedBatches);
                        // List<Exception> is not thread-safe, so concurrently failing batches lock
                        // it before adding.
                        lock (result.Errors)
                        {
                            result.Errors.Add(ex);
                        }
                        _logger.Error($"Erreur lot {batchNumber}", ex);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken));
            }

            await Task.WhenAll(tasks);

            _logger.Info($"Traitement terminé: {result.SuccessfulBatches} lots réussis, " +
                        $"{result.FailedBatches} échoués");

            return result;
        }

        private static IEnumerable<List<T>> Batch<T>(IEnumerable<T> source, int size)
        {
            // Each full batch is yielded and then replaced by a new list, so a list already handed
            // out is never changed. A trailing partial batch is yielded only if it is non-empty,
            // and an empty source yields nothing.
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }
            if (batch.Any())
            {
                yield return batch;
            }
        }

        /// <summary>
        /// Logs a start message on creation and the elapsed milliseconds on Dispose; the
        /// null-conditional calls let it run without a logger.
        /// </summary>
        private class OperationScope : IDisposable
        {
            private readonly ILogger _logger;
            private readonly string _operationName;
            private readonly Stopwatch _stopwatch;

            public OperationScope(ILogger logger, string operationName)
            {
                _logger = logger;
                _operationName = operationName;
                _stopwatch = Stopwatch.StartNew();
                _logger?.Debug($"Début {_operationName}");
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                _logger?.Debug($"{_operationName} terminé en {_stopwatch.ElapsedMilliseconds} ms");
            }
        }
    }

    public class BatchProcessingResult<T>
    {
        public int SuccessfulBatches;
        public int FailedBatches;
        public List<Exception> Errors { get; set; } = new List<Exception>();
    }
}
