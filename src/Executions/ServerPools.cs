/*
 * Hands out servers from server pools so that each server is held by one execution at a time. A
 * static table keeps one ServerPoolInfo per pool id, created on the first request. Each
 * ServerPoolInfo records which execution holds which server and keeps a list of executions
 * waiting. AcquireServerAsync returns a finished task when a server is free or already held by
 * that execution; otherwise it returns a task that finishes when ReleaseServers frees a server.
 * Pool membership is read from the database again on every acquire and every handoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Data;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal static class ServerPools
    {
        /// <summary>
        /// Guarded by locking this list itself; pools with nothing held or queued are removed by
        /// ReleaseServers.
        /// </summary>
        private static SortedList<int, ServerPoolInfo> Acquisitions = new SortedList<int, ServerPoolInfo>();

        public static Task<int> AcquireServerAsync(int serverPoolId, int executionId, CancellationToken cancellationToken)
        {
            lock (Acquisitions)
            {
                var acquisition = Acquisitions.GetValueOrDefault(serverPoolId);
                if (acquisition == null)
                {
                    acquisition = new ServerPoolInfo(serverPoolId);
                    Acquisitions.Add(serverPoolId, acquisition);
                }

                // AcquireAsync, including its database query, runs inside this lock, so
                // acquisitions across all pools happen one at a time.
                return acquisition.AcquireAsync(executionId, cancellationToken);
            }
        }

        public static void ReleaseServers(int executionId)
        {
            lock (Acquisitions)
            {
                List<int> remove = new List<int>();
                foreach (var pool in Acquisitions.Values)
                {
                    // Release returns false for a pool that is now idle. Removal waits until after
                    // the loop because a SortedList cannot change while its Values are being
                    // enumerated.
                    if (!pool.Release(executionId))
                    {
                        remove.Add(pool.ServerPoolId);
                    }
                }

                foreach (var id in remove)
                {
                    Acquisitions.Remove(id);
                }
            }
        }

        private sealed class ServerPoolInfo
        {
            private SortedList<int, int> acquired = new SortedList<int, int>();
            private List<QueuedExecutionInfo> queued = new List<QueuedExecutionInfo>();
            private readonly object syncLock = new object();

            public ServerPoolInfo(int serverPoolId) => this.ServerPoolId = serverPoolId;
            public int ServerPoolId { get; }

            public Task<int> AcquireAsync(int executionId, CancellationToken cancellationToken)
            {
                var serverIds = DB.Servers_GetServersInGroup(this.ServerPoolId, (YNIndicator)false)
                    .Where(s => s.ServerType_Code == ServerTypeCodes.Server)
                    .Select(s => s.Server_Id)
                    .ToList();

                // AcquireAsync is not async, so this exception is thrown straight to the caller
                // instead of faulting a returned task.
                if (serverIds.Count == 0)
                {
                    throw new InvalidOperationException("The specified server pool has no servers.");
                }

                lock (this.syncLock)
                {
                    // Servers are tried in the order returned. For example, with servers [3, 5]
                    // and server 3 held by execution 10: execution 10 asking again gets 3, and
                    // execution 11 gets 5.
                    foreach (var serverId in serverIds)
                    {
                        if (!this.acquired.TryGetValue(serverId, out var acquiredExecutionId))
                        {
                            this.acquired[serverId] = executionId;
                            return Task.FromResult(serverId);
                        }
                        else if (acquiredExecutionId == executionId)
                        {
                            return Task.FromResult(serverId);
                        }
                    }

                    // A repeated request from an execution that is already queued returns its
                    // existing task, so the execution is never queued twice; the new cancellation
                    // token is not registered.
                    foreach (var info in this.queued)
                    {
                        if (info.ExecutionId == executionId)
                        {
                            return info.Task;
                        }
                    }

                    // Cancelling the token ends this task as canceled; the entry itself leaves the
                    // queue through Release or NotifyWaiting.
                    var queuedExec = new QueuedExecutionInfo(executionId, cancellationToken);
                    this.queued.Add(queuedExec);
                    return queuedExec.Task;
                }
            }

            public bool Release(int executionId)
            {
                lock (this.syncLock)
                {
                    // Keys are collected first and removed afterwards, because the SortedList
                    // cannot change while it is being enumerated.
                    List<int> removeA = new List<int>();
                    foreach (var item in this.acquired)
                    {
                        if (item.Value == executionId)
                            removeA.Add(item.Key);
                    }

                    foreach (var serverId in removeA)
                    {
                        this.acquired.Remove(serverId);
                    }

                    List<QueuedExecutionInfo> removeQ = new List<QueuedExecutionInfo>();
                    foreach (var item in this.queued)
                    {
                        if (item.ExecutionId == executionId)
                            removeQ.Add(item);
                    }

                    foreach (var info in removeQ)
                    {
                        this.queued.Remove(info);
                    }

                    // A handoff is attempted only when someone is waiting; the servers just freed
                    // become available to them.
                    if (this.queued.Count > 0)
                    {
                        this.NotifyWaiting();
                    }

                    // False means nothing is held or queued, and ServerPools then drops this pool.
                    return this.acquired.Count > 0 || this.queued.Count > 0;
                }
            }

            private void NotifyWaiting()
            {
                var serverIds = DB.Servers_GetServersInGroup(this.ServerPoolId, (YNIndicator)false)
                        .Where(s => s.ServerType_Code == ServerTypeCodes.Server)
                        .Select(s => s.Server_Id)
                        .ToList();

                // If the pool now has no servers, every waiter fails with the same message that
                // AcquireAsync throws, and the queue is emptied.
                if (serverIds.Count == 0)
                {
                    foreach (var info in this.queued)
                    {
                        info.SetException(new InvalidOperationException("The specified server pool has no servers."));
                    }

                    this.queued.Clear();
                    return;
                }

                var remove = new List<QueuedExecutionInfo>();
                // Waiters are served in queue order, each taking the first free server. For
                // example, with one free server and two waiters, the first waiter gets it and the
                // second stays queued.
                foreach (var info in this.queued)
                {
                    foreach (var serverId in serverIds)
                    {
                        if (!this.acquired.ContainsKey(serverId))
                        {
                            this.acquired[serverId] = info.ExecutionId;
                            remove.Add(info);
                            info.SetComplete(serverId);
                            break;
                        }
                    }
                }

                foreach (var info in remove)
                {
                    this.queued.Remove(info);
                }
            }
        }

        private sealed class QueuedExecutionInfo
        {
            private TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            public QueuedExecutionInfo(int executionId, CancellationToken cancellationToken)
            {
                this.ExecutionId = executionId;
                // If the token is already canceled, Register runs SetCanceled at once.
                cancellationToken.Register(this.SetCanceled);
            }

            public int ExecutionId { get; }
            public Task<int> Task => this.tcs.Task;

            public void SetComplete(int serverId)
            {
                // Completion runs on a separate task, so the waiting execution's continuations do
                // not run inline while the pool lock is held. The Try methods mean that whichever
                // of result, exception or cancel comes first wins.
                _ = System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetResult(serverId));
            }

            public void SetException(Exception ex)
            {
                _ = System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetException(ex));
            }

            private void SetCanceled()
            {
                _ = System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetCanceled());
            }
        }
    }
}
