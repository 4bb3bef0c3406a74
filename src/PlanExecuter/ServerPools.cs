/*
 * Assigns servers from server pools to waiting executions, one server per acquisition. A static
 * dictionary of pools keyed by id holds all state, and its lock guards every change. AcquireServer
 * queues a request and blocks until NotifyWaitingExecutions, run on a background task or after a
 * release, either assigns a free server or records an error. Requests are served in arrival order.
 * The free servers are the pool's server list from the database minus those already held. A server
 * stays held until ReleaseServers is called for its execution or the pool is found to have no
 * servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal static class ServerPools
    {
        /// <summary>
        /// Every read and change of this dictionary, and of the pool objects in it, happens under a
        /// lock on this dictionary.
        /// </summary>
        private static Dictionary<int, ServerPoolInfo> Acquisitions = new Dictionary<int, ServerPoolInfo>();

        public static int AcquireServer(int serverPoolId, PromotionExecution promotionExecution)
        {
            QueuedExecutionInfo exec;
            lock (Acquisitions)
            {
                var pool = Acquisitions.GetValueOrDefault(serverPoolId);
                if (pool == null)
                {
                    pool = new ServerPoolInfo(serverPoolId);
                    Acquisitions.Add(serverPoolId, pool);
                }

                // Only the enqueue happens under the lock. The wait comes after the lock is
                // released, so other threads can assign or release servers and wake this one.
                exec = pool.Acquire(promotionExecution.Execution.Execution_Id);
            }

            using (exec)
            {
                // Blocks with no timeout until a server is assigned, the pool has no active
                // servers, or the execution is released.
                exec.WaitEvent.Wait();

                // Error is set on cancellation by ReleaseServers or when the pool has no servers,
                // and it is rethrown on the caller's thread.
                if (exec.Error != null)
                    throw exec.Error;

                return exec.ServerId;
            }
        }

        public static void ReleaseServers(PromotionExecution promotionExecution)
        {
            lock (Acquisitions)
            {
                var toRemove = new List<int>();

                foreach (var pool in Acquisitions.Values)
                {
                    // Release returns false once a pool holds neither acquired servers nor queued
                    // requests, and such pools are dropped. A later acquire creates them again.
                    if (!pool.Release(promotionExecution.Execution.Execution_Id))
                        toRemove.Add(pool.ServerPoolId);
                }

                // Removal is deferred, because the dictionary cannot change while its values are
                // being enumerated.
                foreach (var key in toRemove)
                    Acquisitions.Remove(key);
            }
        }
        private sealed class ServerPoolInfo
        {
            public ServerPoolInfo(int serverPoolId)
            {
                this.ServerPoolId = serverPoolId;
                this.AcquiredServers = new List<AcquiredServerInfo>();
                this.QueuedExecutions = new List<QueuedExecutionInfo>();
            }

            public int ServerPoolId { get; private set; }
            public List<AcquiredServerInfo> AcquiredServers { get; private set; }
            public List<QueuedExecutionInfo> QueuedExecutions { get; private set; }

            public QueuedExecutionInfo Acquire(int executionId)
            {
                var queued = new QueuedExecutionInfo(executionId);
                this.QueuedExecutions.Add(queued);
                // Assignment runs on another task that takes the lock itself, since the caller
                // still holds it here. The request is already queued, so that task will see it.
                Task.Factory.StartNew(() =>
                {
                    lock (Acquisitions)
                        this.NotifyWaitingExecutions();
                });
                return queued;
            }

            public bool Release(int executionId)
            {
                // Frees this execution's servers and cancels its waiting requests with
                // ActionCanceledException. It then retries the queue, so freed servers go to the
                // next waiters.
                this.AcquiredServers.RemoveAll(s => s.ExecutionId == executionId);

                var queued = this.QueuedExecutions.Where(e => e.ExecutionId == executionId).ToArray();
                foreach (var exec in queued)
                {
                    exec.Error = new ActionCanceledException();
                    exec.WaitEvent.Set();
                }
                this.QueuedExecutions.RemoveAll(e => e.ExecutionId == executionId);

                this.NotifyWaitingExecutions();

                return this.AcquiredServers.Count > 0 || this.QueuedExecutions.Count > 0;
            }

            private void NotifyWaitingExecutions()
            {
                if (this.QueuedExecutions.Count == 0)
                    return;

                // The server list is queried on every call, so database changes to the pool apply
                // at the next assignment.
                var servers = StoredProcs.Environments_GetServersInGroup(this.ServerPoolId, YN.No).Execute();

                // With no servers, every waiter fails, and the acquired list is cleared as well.
                if (!servers.Any())
                {
                    foreach (var exec in this.QueuedExecutions)
                    {
                        exec.Error = new InvalidOperationException("The specified server pool does not have any active servers.");
                        exec.WaitEvent.Set();
                    }
                    this.QueuedExecutions.Clear();
                    this.AcquiredServers.Clear();
                    return;
                }

                // For example, pool servers 1, 2 and 3 with server 2 held leave 1 and 3 free. The
                // first queued request gets 3, taken from the end, and the next gets 1.
                var freeServers = servers.Select(s => s.Server_Id).Except(this.AcquiredServers.Select(s => s.ServerId)).ToList();

                while (freeServers.Count > 0 && this.QueuedExecutions.Count > 0)
                {
                    var exec = this.QueuedExecutions.First();
                    this.QueuedExecutions.RemoveAt(0);

                    exec.ServerId = freeServers.Last();
                    freeServers.RemoveAt(freeServers.Count - 1);

                    this.AcquiredServers.Add(new AcquiredServerInfo(exec.ServerId, exec.ExecutionId));
                    exec.WaitEvent.Set();
                }
            }
        }
        private sealed class AcquiredServerInfo
        {
            public AcquiredServerInfo(int serverId, int executionId)
            {
                this.ServerId = serverId;
                this.ExecutionId = executionId;
            }

            public int ServerId { get; private set; }
            public int ExecutionId { get; private set; }
        }
        /// <summary>
        /// One pending request. ServerId is meaningful only when WaitEvent is set and Error is
        /// null. AcquireServer disposes it after waiting.
        /// </summary>
        private sealed class QueuedExecutionInfo : IDisposable
        {
            public QueuedExecutionInfo(int executionId)
            {
                this.ExecutionId = executionId;
                this.WaitEvent = new ManualResetEventSlim();
            }

            public int ExecutionId { get; private set; }
            public int ServerId { get; set; }
            public Exception Error { get; set; }
            public ManualResetEventSlim WaitEvent { get; private set; }

            public void Dispose()
            {
                this.WaitEvent.Dispose();
            }
        }
    }
}
