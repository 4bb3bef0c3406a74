// Stand-in for the outside script engine (Privobex.ExecutionEngine): the statement tree and runtime values of a plan.
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    public abstract class Statement
    {
        /// <summary>Line of the source text the statement was compiled from; 0 when built in code.</summary>
        public int Line { get; set; }
    }

    public sealed class ScopedStatementBlock
    {
        public ScopedStatementBlock() : this(Enumerable.Empty<Statement>())
        {
        }
        public ScopedStatementBlock(params Statement[] statements) : this((IEnumerable<Statement>)statements)
        {
        }
        public ScopedStatementBlock(IEnumerable<Statement> statements) => this.Statements = statements.ToList();

        public List<Statement> Statements { get; }
        public Dictionary<string, NamedTemplate> Templates { get; } = new Dictionary<string, NamedTemplate>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class NamedTemplate
    {
    }

    public sealed class AnonymousBlockStatement : Statement
    {
        public AnonymousBlockStatement(ScopedStatementBlock body) => this.Body = body ?? new ScopedStatementBlock();
        public ScopedStatementBlock Body { get; }
    }

    /// <summary>A name with an optional namespace, written <c>Namespace::Name</c>.</summary>
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        public QualifiedName(string name, string @namespace = null)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Namespace = string.IsNullOrEmpty(@namespace) ? null : @namespace;
        }

        public string Name { get; }
        public string Namespace { get; }
        public string FullName => this.Namespace == null ? this.Name : this.Namespace + "::" + this.Name;

        public static QualifiedName Parse(string text)
        {
            int index = text.IndexOf("::", StringComparison.Ordinal);
            return index < 0 ? new QualifiedName(text) : new QualifiedName(text.Substring(index + 2), text.Substring(0, index));
        }

        public bool Equals(QualifiedName other) => other != null && string.Equals(this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as QualifiedName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.FullName);
        public override string ToString() => this.FullName;
    }

    /// <summary>An operation call: named arguments are expressions evaluated when the statement runs.</summary>
    public sealed class ActionStatement : Statement
    {
        public ActionStatement(QualifiedName actionName, Dictionary<string, string> arguments)
            : this(actionName, arguments, null, null)
        {
        }
        public ActionStatement(string actionName, Dictionary<string, string> arguments)
            : this(QualifiedName.Parse(actionName), arguments, null, null)
        {
        }
        public ActionStatement(string actionName, Dictionary<string, string> arguments, IList<string> positionalArguments, Dictionary<string, RuntimeVariableName> outArguments)
            : this(QualifiedName.Parse(actionName), arguments, positionalArguments, outArguments)
        {
        }
        public ActionStatement(QualifiedName actionName, Dictionary<string, string> arguments, IList<string> positionalArguments, Dictionary<string, RuntimeVariableName> outArguments)
        {
            this.ActionName = actionName ?? throw new ArgumentNullException(nameof(actionName));
            this.Arguments = new Dictionary<string, string>(arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            this.PositionalArguments = positionalArguments?.ToList() ?? new List<string>();
            this.OutArguments = new Dictionary<string, RuntimeVariableName>(outArguments ?? new Dictionary<string, RuntimeVariableName>(), StringComparer.OrdinalIgnoreCase);
        }

        public QualifiedName ActionName { get; }
        public Dictionary<string, string> Arguments { get; }
        public List<string> PositionalArguments { get; }
        public Dictionary<string, RuntimeVariableName> OutArguments { get; }
    }

    /// <summary>Runs the body with the external context of the given type set to the evaluated value.</summary>
    public sealed class SetContextStatement : Statement
    {
        public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
        {
            this.ContextType = contextType;
            this.ContextValue = contextValue;
            this.Body = body ?? new ScopedStatementBlock();
        }

        public string ContextType { get; }
        public string ContextValue { get; }
        public ScopedStatementBlock Body { get; }
    }

    /// <summary>Runs the body once for each item of the evaluated source, with that item as the context.</summary>
    public sealed class ContextIterationStatement : Statement
    {
        public ContextIterationStatement(string contextType, string source, ScopedStatementBlock body)
        {
            this.ContextType = contextType;
            this.Source = source;
            this.Body = body ?? new ScopedStatementBlock();
        }

        public string ContextType { get; }
        public string Source { get; }
        public ScopedStatementBlock Body { get; }
    }

    public sealed class AssignVariableStatement : Statement
    {
        public AssignVariableStatement(RuntimeVariableName target, string value)
        {
            this.Target = target;
            this.VariableValue = value;
        }

        public RuntimeVariableName Target { get; }
        public string TargetExpression => this.Target.ToString();
        public string VariableValue { get; }
    }

    public sealed class LogStatement : Statement
    {
        public LogStatement(LogLevel level, string text)
        {
            this.Level = level;
            this.Text = text;
        }

        public LogLevel Level { get; }
        public string Text { get; }
    }

    // The statements below are read by status reporting only; the subset compiler does not produce them.
    public sealed class PredicateStatement : Statement
    {
        public string Predicate { get; }
    }

    public sealed class IterationBlockStatement : Statement
    {
        public string Source { get; }
    }

    public sealed class AwaitStatement : Statement
    {
        public string Token { get; }
    }

    public sealed class ExecutionDirectiveStatement : Statement
    {
        public bool Exclusive { get; }
        public string ExclusiveToken { get; }
    }
}
