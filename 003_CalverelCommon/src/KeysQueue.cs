/*
 * Persists encryption keys in batches on one background thread. QueueInput enqueues an entry and
 * registers it in KeysCache memory. It then starts the worker on the first call or signals it on
 * later ones. The worker drains the queue into _keysToWrite and flushes to CacheManager every 400
 * keys. After a 300 ms pause with the queue still empty, it flushes the remainder and blocks until
 * the next signal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Calverel.Common.Cache;

namespace Calverel.Common
{
    public sealed class KeysQueue
    {
        private static volatile KeysQueue _instance;
        private static readonly object SyncRoot = new object();
        private readonly ConcurrentQueue<EncryptionKeyEntry> _workQueue;
        private Thread _workerThread;
        /// <summary>
        /// Created signalled, so the worker's first wait returns at once even though the call that
        /// starts it never calls Set.
        /// </summary>
        private readonly EventWaitHandle _waitHandle;
        private const int MaxKeysToWrite = 400;
        /// <summary>
        /// Used only on the worker thread, so it needs no lock; flushing replaces it with a new
        /// list instead of clearing it.
        /// </summary>
        private List<EncryptionKeyEntry> _keysToWrite;
        private const int WriteDelay = 300;

        private KeysQueue()
        {
            _workQueue = new ConcurrentQueue<EncryptionKeyEntry>();
            _waitHandle = new AutoResetEvent(true);
            _keysToWrite = new List<EncryptionKeyEntry>();
        }

        public static KeysQueue Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                            _instance = new KeysQueue();
                    }
                }

                return _instance;
            }
        }

        public void QueueInput(EncryptionKeyEntry keyEntry)
        {
            try
            {
                _workQueue.Enqueue(keyEntry);
                // Lookups see the key at once, and addToCache false keeps it from being queued a
                // second time.
                KeysCache.Add(keyEntry, addToCache: false);
                // SyncRoot is shared with the singleton check; the worker is created once, and
                // that first call returns without Set.
                lock (SyncRoot)
                {
                    if (_workerThread == null)
                    {
                        _workerThread = new Thread(Work) { IsBackground = true };
                        _workerThread.Start();
                        return;
                    }
                }

                _waitHandle.Set();
            }
            catch (Exception e)
            {
                CalverelLogger.Error("QueueInput", e);
            }
        }

        private void Work()
        {
            while (true)
            {
                try
                {
                    var keyEntry = RetrieveKey();
                    if (keyEntry != null)
                    {
                        ProcessKey(keyEntry);
                    }
                    else
                    {
                        // Lets keys arriving in quick succession join the current batch before a
                        // partial flush.
                        Thread.Sleep(WriteDelay);
                        
                        if(_workQueue.Count == 0)
                        {
                            WriteKeysToCache();
							// A Set made between the count check and this wait is not lost,
							// because the AutoResetEvent stays signalled until a wait consumes it.
							_waitHandle.WaitOne();
						}
                    }
                }
                catch (Exception e)
                {
                    // Logged and the loop continues, keeping the worker alive after a failed step.
                    CalverelLogger.Error("KeysQueue Work", e);
                }
            }
        }

        private EncryptionKeyEntry RetrieveKey()
        {
            try
            {
                EncryptionKeyEntry keyEntry;
                
                if (_workQueue.Count > 0 && _workQueue.TryDequeue(out keyEntry))
                    return keyEntry;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("KeysQueue RetrieveKey", e);
            }
            return null;
        }

        private void WriteKeysToCache()
        {
            if (_keysToWrite.Count > 0)
            {
                CacheManager.Instance.InsertMultipleKeys(_keysToWrite);
                // Reached only if InsertMultipleKeys returns; if it throws, the batch is kept and
                // retried on the next flush.
                _keysToWrite = new List<EncryptionKeyEntry>();
            }
        }

        private void ProcessKey(EncryptionKeyEntry keyEntry)
        {
            _keysToWrite.Add(keyEntry);

            // Flushing at 400 keeps a batch from holding more than 400 keys.
            if (_keysToWrite.Count >= MaxKeysToWrite)
            {
                WriteKeysToCache();
            }
        }
    }
}
