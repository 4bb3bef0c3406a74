// Stand-in for the outside script engine's compiler (Privobex.ExecutionEngine.Parser): a small subset of the plan language.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Parser.Tokenizer;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    public enum ScriptErrorLevel
    {
        Warning,
        Error
    }

    public sealed class ScriptError
    {
        public ScriptError(int line, ScriptErrorLevel level, string message)
        {
            this.Line = line;
            this.Level = level;
            this.Message = message;
        }

        public int Line { get; }
        public ScriptErrorLevel Level { get; }
        public string Message { get; }
        public override string ToString() => $"Line {this.Line}: {this.Message}";
    }

    /// <summary>The compiled script, or null with the errors that prevented it.</summary>
    public sealed class ScriptProcessorOutput
    {
        public ScriptProcessorOutput(ScopedStatementBlock script, IEnumerable<ScriptError> errors)
        {
            this.Script = script;
            this.Errors = errors.ToList();
        }

        public ScopedStatementBlock Script { get; }
        public IReadOnlyList<ScriptError> Errors { get; }
    }
}

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    /// <summary>Reads the pieces of one statement line: names, quoted strings and bare values.</summary>
    public sealed class StatementReader
    {
        private readonly string text;

        public StatementReader(string text) => this.text = text;

        public int Position { get; set; }
        public bool AtEnd => this.Position >= this.text.Length;
        public char Current => this.text[this.Position];

        public void SkipWhitespace()
        {
            while (!this.AtEnd && char.IsWhiteSpace(this.Current))
                this.Position++;
        }

        public bool TryRead(string token)
        {
            this.SkipWhitespace();
            if (string.CompareOrdinal(this.text, this.Position, token, 0, token.Length) != 0)
                return false;
            this.Position += token.Length;
            return true;
        }

        /// <summary>Letters, digits, '-', '_', '.' and '::' namespace separators.</summary>
        public string ReadName()
        {
            this.SkipWhitespace();
            int start = this.Position;
            while (!this.AtEnd)
            {
                if (char.IsLetterOrDigit(this.Current) || this.Current == '-' || this.Current == '_' || this.Current == '.')
                    this.Position++;
                else if (this.Current == ':' && this.Position + 1 < this.text.Length && this.text[this.Position + 1] == ':')
                    this.Position += 2;
                else
                    break;
            }
            return this.text.Substring(start, this.Position - start);
        }

        /// <summary>A double-quoted string (a backtick escapes the next character and stays for the expression), or bare text up to one of the stop characters.</summary>
        public string ReadValue(string stopCharacters)
        {
            this.SkipWhitespace();
            if (!this.AtEnd && this.Current == '"')
            {
                var buffer = new StringBuilder();
                this.Position++;
                while (true)
                {
                    if (this.AtEnd)
                        throw new FormatException("Unterminated string.");
                    char c = this.text[this.Position++];
                    if (c == '"')
                        return buffer.ToString();
                    buffer.Append(c);
                    if (c == '`' && !this.AtEnd)
                        buffer.Append(this.text[this.Position++]);
                }
            }

            int start = this.Position;
            int depth = 0;
            while (!this.AtEnd && (depth > 0 || stopCharacters.IndexOf(this.Current) < 0))
            {
                if (this.Current == '(')
                    depth++;
                else if (this.Current == ')')
                    depth--;
                this.Position++;
            }
            return this.text.Substring(start, this.Position - start).Trim();
        }
    }
}

namespace Privobex.ExecutionEngine.Parser
{
    /// <summary>
    /// Compiles plan text, one statement a line ending in ';' (blank lines and lines starting with '#' are skipped):
    /// <c>Log-Information "text";</c> (also Log-Debug, Log-Warning, Log-Error), <c>set $name = value;</c> and an
    /// operation call <c>Namespace::Name(Arg: value, Output =&gt; $var);</c>.
    /// </summary>
    public static class Compiler
    {
        public static ScriptProcessorOutput Compile(Stream stream)
        {
            string source;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                source = reader.ReadToEnd();

            var statements = new List<Statement>();
            var errors = new List<ScriptError>();
            var lines = source.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                try
                {
                    var statement = ParseStatement(new StatementReader(line));
                    statement.Line = i + 1;
                    statements.Add(statement);
                }
                catch (FormatException ex)
                {
                    errors.Add(new ScriptError(i + 1, ScriptErrorLevel.Error, ex.Message));
                }
            }

            return new ScriptProcessorOutput(errors.Count == 0 ? new ScopedStatementBlock(statements) : null, errors);
        }

        private static Statement ParseStatement(StatementReader reader)
        {
            Statement statement;
            var name = reader.ReadName();
            if (name.Length == 0)
                throw new FormatException("Expected a statement.");

            if (string.Equals(name, "set", StringComparison.OrdinalIgnoreCase))
            {
                reader.SkipWhitespace();
                if (reader.AtEnd || "$@%".IndexOf(reader.Current) < 0)
                    throw new FormatException("Expected a variable name after set.");
                var type = RuntimeVariableName.GetType(reader.Current);
                reader.Position++;
                var variable = reader.ReadName();
                if (variable.Length == 0)
                    throw new FormatException("Expected a variable name after set.");
                if (!reader.TryRead("="))
                    throw new FormatException("Expected '=' after the variable name.");
                statement = new AssignVariableStatement(new RuntimeVariableName(variable, type), reader.ReadValue(";"));
            }
            else if (name.StartsWith("Log-", StringComparison.OrdinalIgnoreCase))
            {
                if (!Enum.TryParse<LogLevel>(name.Substring(4), true, out var level) || !Enum.IsDefined(typeof(LogLevel), level))
                    throw new FormatException($"Unknown log statement \"{name}\".");
                statement = new LogStatement(level, reader.ReadValue(";"));
            }
            else
            {
                if (!reader.TryRead("("))
                    throw new FormatException($"Expected '(' after \"{name}\".");

                var arguments = new Dictionary<string, string>();
                var outArguments = new Dictionary<string, RuntimeVariableName>();
                while (!reader.TryRead(")"))
                {
                    var argumentName = reader.ReadName();
                    if (argumentName.Length == 0)
                        throw new FormatException("Expected an argument name.");
                    if (reader.TryRead("=>"))
                    {
                        reader.SkipWhitespace();
                        if (reader.AtEnd || "$@%".IndexOf(reader.Current) < 0)
                            throw new FormatException($"Expected a variable after \"{argumentName} =>\".");
                        var type = RuntimeVariableName.GetType(reader.Current);
                        reader.Position++;
                        outArguments[argumentName] = new RuntimeVariableName(reader.ReadName(), type);
                    }
                    else if (reader.TryRead(":"))
                    {
                        arguments[argumentName] = reader.ReadValue(",);");
                    }
                    else
                    {
                        throw new FormatException($"Expected ':' or '=>' after argument \"{argumentName}\".");
                    }

                    if (!reader.TryRead(","))
                    {
                        reader.SkipWhitespace();
                        if (reader.AtEnd || reader.Current != ')')
                            throw new FormatException("Expected ',' or ')' in the argument list.");
                    }
                }
                statement = new ActionStatement(QualifiedName.Parse(name), arguments, null, outArguments);
            }

            if (!reader.TryRead(";"))
                throw new FormatException("Expected ';' at the end of the statement.");
            reader.SkipWhitespace();
            if (!reader.AtEnd)
                throw new FormatException("Unexpected text after ';'.");
            return statement;
        }
    }
}
