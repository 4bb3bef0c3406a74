/*
 * Lazily appends an optional integer to a sequence; when the value is null, the source sequence
 * itself is returned.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<int> AppendIfNotNull(this IEnumerable<int> source, int? item)
        {
            // Concat defers enumeration, so nothing is read from source here.
            if (item.HasValue)
                return source.Concat(new[] { item.Value });
            else
                return source;
        }
    }
}
