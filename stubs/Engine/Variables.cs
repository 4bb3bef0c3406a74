// Stand-in for the outside script engine (Privobex.ExecutionEngine.Variables/.Mapping): string expressions and operation argument mapping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine.Variables
{
    public interface IVariableEvaluationContext
    {
        /// <summary>The variable's value, or null when it is not defined.</summary>
        ValueTask<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName name);
    }

    public class VariableEvaluationException : Exception
    {
        public VariableEvaluationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An expression: text with <c>$name</c> or <c>${name}</c> references, a whole <c>@name</c> or <c>%name</c>
    /// reference, a list <c>@(a, b)</c> or a map <c>%(k: v)</c>; a backtick escapes the next character.
    /// </summary>
    public sealed class ProcessedString
    {
        // Exactly one of these is set: text parts (literal strings and variable names), list items or map entries.
        private readonly List<object> parts;
        private readonly List<ProcessedString> items;
        private readonly List<KeyValuePair<string, ProcessedString>> entries;
        private readonly RuntimeVariableName reference;

        private ProcessedString(List<object> parts = null, List<ProcessedString> items = null, List<KeyValuePair<string, ProcessedString>> entries = null, RuntimeVariableName reference = null)
        {
            this.parts = parts;
            this.items = items;
            this.entries = entries;
            this.reference = reference;
        }

        public static ProcessedString Parse(string text)
        {
            text = text ?? string.Empty;
            var trimmed = text.Trim();
            if (trimmed.Length > 2 && (trimmed[0] == '@' || trimmed[0] == '%') && trimmed[1] == '(' && trimmed[trimmed.Length - 1] == ')')
            {
                var inner = SplitTopLevel(trimmed.Substring(2, trimmed.Length - 3));
                if (trimmed[0] == '@')
                    return new ProcessedString(items: inner.Select(Parse).ToList());

                var entries = new List<KeyValuePair<string, ProcessedString>>();
                foreach (var entry in inner)
                {
                    int colon = entry.IndexOf(':');
                    if (colon < 0)
                        throw new VariableEvaluationException($"Expected 'key: value' in map \"{trimmed}\".");
                    entries.Add(new KeyValuePair<string, ProcessedString>(entry.Substring(0, colon).Trim(), Parse(entry.Substring(colon + 1).Trim())));
                }
                return new ProcessedString(entries: entries);
            }

            if (trimmed.Length > 1 && (trimmed[0] == '@' || trimmed[0] == '%') && trimmed.Skip(1).All(IsNameChar))
                return new ProcessedString(reference: new RuntimeVariableName(trimmed.Substring(1), RuntimeVariableName.GetType(trimmed[0])));

            var parts = new List<object>();
            var literal = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '`' && i + 1 < text.Length)
                {
                    literal.Append(text[++i]);
                }
                else if (c == '$' && i + 1 < text.Length && (text[i + 1] == '{' || IsNameChar(text[i + 1])))
                {
                    int start = text[i + 1] == '{' ? i + 2 : i + 1;
                    int end = start;
                    while (end < text.Length && IsNameChar(text[end]))
                        end++;
                    if (literal.Length > 0)
                        parts.Add(literal.ToString());
                    literal.Clear();
                    parts.Add(new RuntimeVariableName(text.Substring(start, end - start), RuntimeValueType.Scalar));
                    i = text[i + 1] == '{' && end < text.Length && text[end] == '}' ? end : end - 1;
                }
                else
                {
                    literal.Append(c);
                }
            }
            if (literal.Length > 0 || parts.Count == 0)
                parts.Add(literal.ToString());
            return new ProcessedString(parts: parts);
        }

        public static ProcessedString FromRuntimeValue(RuntimeValue value)
        {
            switch (value.ValueType)
            {
                case RuntimeValueType.Vector:
                    return new ProcessedString(items: value.AsEnumerable().Select(FromRuntimeValue).ToList());
                case RuntimeValueType.Map:
                    return new ProcessedString(entries: value.AsDictionary().Select(p => new KeyValuePair<string, ProcessedString>(p.Key, FromRuntimeValue(p.Value))).ToList());
                default:
                    return new ProcessedString(parts: new List<object> { value.AsString() });
            }
        }

        public async ValueTask<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context)
        {
            if (this.reference != null)
                return await GetAsync(context, this.reference).ConfigureAwait(false);

            if (this.items != null)
            {
                var values = new List<RuntimeValue>();
                foreach (var item in this.items)
                    values.Add(await item.EvaluateValueAsync(context).ConfigureAwait(false));
                return new RuntimeValue(values);
            }

            if (this.entries != null)
            {
                var values = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in this.entries)
                    values[entry.Key] = await entry.Value.EvaluateValueAsync(context).ConfigureAwait(false);
                return new RuntimeValue(values);
            }

            if (this.parts.Count == 1 && this.parts[0] is RuntimeVariableName only)
                return await GetAsync(context, only).ConfigureAwait(false);

            var text = new StringBuilder();
            foreach (var part in this.parts)
                text.Append(part is RuntimeVariableName name ? (await GetAsync(context, name).ConfigureAwait(false)).AsString() : (string)part);
            return new RuntimeValue(text.ToString());
        }

        /// <summary>Writes the literal form that parses back to the same value.</summary>
        public void Write(TextWriter writer)
        {
            if (this.reference != null)
            {
                writer.Write(this.reference.ToString());
            }
            else if (this.items != null)
            {
                writer.Write("@(");
                for (int i = 0; i < this.items.Count; i++)
                {
                    if (i > 0)
                        writer.Write(", ");
                    this.items[i].Write(writer);
                }
                writer.Write(')');
            }
            else if (this.entries != null)
            {
                writer.Write("%(");
                for (int i = 0; i < this.entries.Count; i++)
                {
                    if (i > 0)
                        writer.Write(", ");
                    writer.Write(Escape(this.entries[i].Key) + ": ");
                    this.entries[i].Value.Write(writer);
                }
                writer.Write(')');
            }
            else
            {
                foreach (var part in this.parts)
                    writer.Write(part is RuntimeVariableName name ? "${" + name.Name + "}" : Escape((string)part));
            }
        }

        public override string ToString()
        {
            var writer = new StringWriter();
            this.Write(writer);
            return writer.ToString();
        }

        private static async ValueTask<RuntimeValue> GetAsync(IVariableEvaluationContext context, RuntimeVariableName name)
        {
            return await context.TryGetVariableValueAsync(name).ConfigureAwait(false) ?? throw new VariableEvaluationException($"Could not resolve variable {name}.");
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-';

        private static string Escape(string text)
        {
            var result = new StringBuilder();
            foreach (char c in text)
            {
                if ("`$@%,():".IndexOf(c) >= 0)
                    result.Append('`');
                result.Append(c);
            }
            return result.ToString();
        }

        private static List<string> SplitTopLevel(string text)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '`' && i + 1 < text.Length)
                {
                    current.Append(c).Append(text[++i]);
                    continue;
                }
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                if (c == ',' && depth == 0)
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.ToString().Trim().Length > 0 || result.Count > 0)
                result.Add(current.ToString().Trim());
            return result;
        }
    }
}

namespace Privobex.ExecutionEngine.Mapping
{
    /// <summary>Sets an operation's public properties from the statement's arguments and reads its outputs back into variables.</summary>
    public static class ScriptPropertyMapper
    {
        public static async Task SetPropertiesAsync(object operation, ActionStatement statement, object operationContext, IExecuterContext context)
        {
            foreach (var argument in statement.Arguments)
            {
                var property = operation.GetType().GetProperty(argument.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite)
                    throw new ExecutionFailureException(true, $"{statement.ActionName} has no argument named \"{argument.Key}\".");

                var value = await context.EvaluateExpressionAsync(argument.Value).ConfigureAwait(false);
                property.SetValue(operation, Convert(value, property.PropertyType, argument.Key));
            }
        }

        public static void ReadOutputs(object operation, IDictionary<string, RuntimeVariableName> outArguments, IExecuterContext context)
        {
            foreach (var output in outArguments ?? new Dictionary<string, RuntimeVariableName>())
            {
                var property = operation.GetType().GetProperty(output.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanRead)
                    throw new ExecutionFailureException(true, $"{operation.GetType().Name} has no output named \"{output.Key}\".");

                context.SetVariable(output.Value, ToRuntimeValue(property.GetValue(operation)));
            }
        }

        private static object Convert(RuntimeValue value, Type type, string name)
        {
            if (type == typeof(RuntimeValue))
                return value;
            if (type == typeof(string))
                return value.AsString();
            if (type == typeof(string[]) || type == typeof(IEnumerable<string>) || type == typeof(IList<string>))
                return value.AsEnumerable().Select(v => v.AsString()).ToArray();

            var text = value.AsString();
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                type = underlying;
            }
            try
            {
                if (type.IsEnum)
                    return Enum.Parse(type, text, true);
                return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new ExecutionFailureException(true, $"\"{text}\" is not a valid value for argument \"{name}\".");
            }
        }

        private static RuntimeValue ToRuntimeValue(object value)
        {
            switch (value)
            {
                case null:
                    return new RuntimeValue(string.Empty);
                case RuntimeValue runtimeValue:
                    return runtimeValue;
                case string text:
                    return new RuntimeValue(text);
                case IDictionary dictionary:
                    return new RuntimeValue(dictionary.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => ToRuntimeValue(dictionary[k])));
                case IEnumerable list:
                    return new RuntimeValue(list.Cast<object>().Select(ToRuntimeValue));
                default:
                    return new RuntimeValue(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
