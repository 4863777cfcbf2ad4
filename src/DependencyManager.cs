/*
 * Records which injection ids have completed, and lets a waiting thread block until a completion
 * is signalled. AddCompletedInjection stores an id under _completedLock and then releases
 * _completedTrigger. WaitCompletedTrigger takes one release, and IsConditionMet then checks that
 * every id in a dependency list is recorded. The semaphore counts releases, so every completion
 * adds one, even for an id already present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    internal class DependencyManager
    {
        /// <summary>
        /// Only the keys matter and each value equals its key, so the dictionary is used as a set.
        /// </summary>
        private Dictionary<Guid, Guid> _completed;
        private SemaphoreSlim _completedTrigger;
        private readonly object _completedLock = new object();
        private ILogger _logger;

        public DependencyManager(ILogger logger)
        {
            _logger = logger;
            _completed = new Dictionary<Guid, Guid>();
            _completedTrigger = new SemaphoreSlim(0);
        }

        public void RaiseCompletedTrigger()
        {
            _logger?.LogInformation($"Raise completed trigger, count before release: {_completedTrigger.CurrentCount}");
            // Adds one to the count without recording an id, which can wake a waiter to re-check
            // its conditions.
            _completedTrigger.Release();
        }

        public void ClearConditions()
        {
            lock (_completedLock)
            {
                // Clearing ids leaves the semaphore count as it is, so releases already made can
                // still be taken.
                _completed.Clear();
            }
        }

        public bool WaitCompletedTrigger(int millisecondsTimeout)
        {
            // Takes one release if one is available and returns false if the timeout passes
            // without one. Example: three completions made before any wait let the next three
            // waits return true at once.
            return _completedTrigger.Wait(millisecondsTimeout);
        }

        public void AddCompletedInjection(Guid injectionId)
        {
            lock (_completedLock)
            {
                if (!_completed.ContainsKey(injectionId))
                {
                    _completed.Add(injectionId, injectionId);
                }
            }
            // Released outside the lock, and also when the id was already recorded.
            RaiseCompletedTrigger();
        }

        public void RemoveInjection(Guid injectionId)
        {
            lock (_completedLock)
            {
                if (_completed.ContainsKey(injectionId))
                {
                    _completed.Remove(injectionId);
                }
            }
        }

        /// <summary>
        /// An empty dependency list is always met. Logging goes to the logger argument rather than
        /// _logger, and the check holds the lock so that the list stays fixed while it runs.
        /// </summary>
        public bool IsConditionMet(string title, IList<Guid> dependency, ILogger logger)
        {
            lock (_completedLock)
            {
                logger?.LogInformation(title);
                logger?.LogInformation("IsConditionMet: " + FormString(dependency) + " ");
                logger?.LogInformation("IsConditionMet: " + FormString(_completed) + " ");

                foreach (var id in dependency)
                {
                    if (!_completed.ContainsKey(id))
                        return false;
                }
            }
            return true;
        }

        private string FormString(IList<Guid> dependency)
        {
            StringBuilder str = new StringBuilder();
            str.Append("Dependency\n");
            str.Append($"Length: {dependency.Count}\n");
            foreach (var guid in dependency)
            {
                str.Append($"{guid}\n");
            }
            str.Append("\n");
            return str.ToString();
        }

        private string FormString(Dictionary<Guid, Guid> completed)
        {
            StringBuilder str = new StringBuilder();
            str.Append("Completed\n");
            str.Append($"Length: {completed.Count}\n");
            foreach (var guid in completed.Keys)
            {
                str.Append($"{guid}\n");
            }
            str.Append("\n");
            return str.ToString();
        }

        internal int Count
        {
            // Read without taking _completedLock.
            get { return _completed.Count; }
        }
    }
}
