// Stand-in for the outside general runtime library (Privobex root helpers): AH, AhReflection, PrivobexLib, LazyCached, LazyRegex and collection extensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Privobex
{
    /// <summary>
    /// Small general helpers.
    /// </summary>
    public static class AH
    {
        /// <summary>Returns the first argument that is neither null nor empty, or null when there is none.</summary>
        public static string CoalesceString(params string[] values)
        {
            if (values == null)
                return null;

            foreach (var value in values)
            {
                if (!string.IsNullOrEmpty(value))
                    return value;
            }

            return null;
        }

        /// <summary>Returns the plain text held by a secure string, or null for null.</summary>
        public static string Unprotect(SecureString value)
        {
            if (value == null)
                return null;

            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>Parses an invariant integer (surrounding white space allowed); null when the text is no integer.</summary>
        public static int? ParseInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : (int?)null;

        /// <summary>Starts a value switch: the first matching <c>Case</c> gives the result, else <c>Default</c>, else default(TOut).</summary>
        public static SwitchBuilder<TIn, TOut> Switch<TIn, TOut>(TIn value, IEqualityComparer<TIn> comparer = null) => new SwitchBuilder<TIn, TOut>(value, comparer ?? EqualityComparer<TIn>.Default);

        public sealed class SwitchBuilder<TIn, TOut>
        {
            private readonly TIn value;
            private readonly IEqualityComparer<TIn> comparer;
            private bool matched;
            private Func<TOut> result;
            private Func<TOut> fallback;

            internal SwitchBuilder(TIn value, IEqualityComparer<TIn> comparer)
            {
                this.value = value;
                this.comparer = comparer;
            }

            public SwitchBuilder<TIn, TOut> Case(TIn match, TOut result) => this.Case(match, () => result);

            public SwitchBuilder<TIn, TOut> Case(TIn match, Func<TOut> result)
            {
                if (!this.matched && this.comparer.Equals(this.value, match))
                {
                    this.matched = true;
                    this.result = result;
                }

                return this;
            }

            public SwitchBuilder<TIn, TOut> Default(TOut result)
            {
                this.fallback = () => result;
                return this;
            }

            public TOut End()
            {
                if (this.matched)
                    return this.result();

                return this.fallback != null ? this.fallback() : default;
            }
        }
    }

    public static class AhReflection
    {
        public static T GetCustomAttribute<T>(Assembly assembly) where T : Attribute => (T)Attribute.GetCustomAttribute(assembly, typeof(T));
    }

    public static class PrivobexLib
    {
        /// <summary>True when running on Windows (false under Mono on Linux).</summary>
        public static bool IsWindows { get; } = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>UTF-8 that writes no byte-order mark.</summary>
        public static Encoding UTF8Encoding { get; } = new UTF8Encoding(false);
    }

    /// <summary>
    /// Creates its value on the first <see cref="Acquire"/> and hands the same value to every later acquirer.
    /// </summary>
    public sealed class LazyCached<T>
    {
        private readonly Lazy<T> value;

        public LazyCached(Func<T> factory)
        {
            this.value = new Lazy<T>(factory ?? throw new ArgumentNullException(nameof(factory)), LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public Handle Acquire() => new Handle(this.value.Value);

        public sealed class Handle : IDisposable
        {
            internal Handle(T value) => this.Value = value;

            public T Value { get; private set; }

            public void Dispose() => this.Value = default;
        }
    }

    /// <summary>
    /// A regular expression built on its first use.
    /// </summary>
    public sealed class LazyRegex
    {
        private readonly Lazy<Regex> regex;

        public LazyRegex(string pattern, RegexOptions options = RegexOptions.None)
        {
            this.regex = new Lazy<Regex>(() => new Regex(pattern, options));
        }

        public Match Match(string input) => this.regex.Value.Match(input);
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// The value stored under the key, or <paramref name="defaultValue"/> when there is none. One overload on
        /// IReadOnlyDictionary so that Dictionary and SortedList (which implement both dictionary interfaces) bind without ambiguity.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));

            return key != null && dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new SortedSet<T>(source);

        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source, IComparer<T> comparer) => new SortedSet<T>(source, comparer);

        /// <summary>Keys each item by <paramref name="keySelector"/>; a repeated key throws, as SortedList.Add does.</summary>
        public static SortedList<TKey, T> ToSortedList<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var list = new SortedList<TKey, T>();
            foreach (var item in source)
                list.Add(keySelector(item), item);

            return list;
        }
    }
}
