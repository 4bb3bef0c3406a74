/*
 * Adapts a CancellationToken to the IActionCancellationToken interface that legacy actions use,
 * passing the flag check, wait handle and throw check through to that token.
 */
using System.Threading;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class LegacyActionCancellationToken : IActionCancellationToken
    {
        /// <summary>
        /// CancellationToken is a struct, but copies share their source, so a cancel requested
        /// after construction is still seen here.
        /// </summary>
        private readonly CancellationToken token;
        public LegacyActionCancellationToken(CancellationToken token) => this.token = token;

        public bool IsCancellationRequested => this.token.IsCancellationRequested;
        public WaitHandle WaitHandle => this.token.WaitHandle;
        public void ThrowIfCancellationRequested() => this.token.ThrowIfCancellationRequested();
    }
}
