/*
 * Sets a stored procedure wrapper's timeout inside a call chain and returns the same wrapper, so
 * further calls can follow.
 */
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal static class RetentionExtensions
    {
        public static TProc SetTimeout<TProc>(this TProc proc, int timeout)
            where TProc : WrappedStoredProcedure<StandardDataFactory>
        {
            proc.Timeout = timeout;
            return proc;
        }
    }
}
