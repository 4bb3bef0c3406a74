// Stand-in for the outside script engine (Privobex.ExecutionEngine): runtime values and variable names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    public enum RuntimeValueType
    {
        Scalar,
        Vector,
        Map
    }

    /// <summary>A text scalar, a list of values (vector) or a string-keyed map of values.</summary>
    public sealed class RuntimeValue
    {
        private readonly string scalar;
        private readonly List<RuntimeValue> vector;
        private readonly Dictionary<string, RuntimeValue> map;

        public RuntimeValue(string value)
        {
            this.scalar = value ?? string.Empty;
            this.ValueType = RuntimeValueType.Scalar;
        }
        public RuntimeValue(IEnumerable<RuntimeValue> items)
        {
            this.vector = items.ToList();
            this.ValueType = RuntimeValueType.Vector;
        }
        public RuntimeValue(IDictionary<string, RuntimeValue> items)
        {
            this.map = new Dictionary<string, RuntimeValue>(items, StringComparer.OrdinalIgnoreCase);
            this.ValueType = RuntimeValueType.Map;
        }

        public RuntimeValueType ValueType { get; }

        public static implicit operator RuntimeValue(string value) => new RuntimeValue(value);

        /// <summary>The scalar text; a vector or map is written in its literal form.</summary>
        public string AsString()
        {
            switch (this.ValueType)
            {
                case RuntimeValueType.Scalar:
                    return this.scalar;
                case RuntimeValueType.Vector:
                    return "@(" + string.Join(", ", this.vector.Select(v => v.AsString())) + ")";
                default:
                    return "%(" + string.Join(", ", this.map.Select(p => p.Key + ": " + p.Value.AsString())) + ")";
            }
        }

        /// <summary>The items of a vector; a scalar is a one-item list.</summary>
        public IReadOnlyList<RuntimeValue> AsEnumerable() => this.vector ?? (IReadOnlyList<RuntimeValue>)new[] { this };
        public IReadOnlyDictionary<string, RuntimeValue> AsDictionary() => this.map;

        public override string ToString() => this.AsString();
    }

    /// <summary>A variable's name and kind, written <c>$name</c>, <c>@name</c> or <c>%name</c>.</summary>
    public sealed class RuntimeVariableName : IEquatable<RuntimeVariableName>
    {
        public RuntimeVariableName(string name, RuntimeValueType type)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Type = type;
        }

        public string Name { get; }
        public RuntimeValueType Type { get; }

        public static char GetSigil(RuntimeValueType type) => type == RuntimeValueType.Scalar ? '$' : type == RuntimeValueType.Vector ? '@' : '%';
        public static RuntimeValueType GetType(char sigil) => sigil == '@' ? RuntimeValueType.Vector : sigil == '%' ? RuntimeValueType.Map : RuntimeValueType.Scalar;

        public bool Equals(RuntimeVariableName other) => other != null && this.Type == other.Type && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RuntimeVariableName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) ^ (int)this.Type;
        public override string ToString() => GetSigil(this.Type) + this.Name;
    }

    public interface IRuntimeVariable
    {
        RuntimeVariableName Name { get; }
        RuntimeValue GetValue();
    }
}
