// Stand-in for the outside console library (Privobex.ConsoleUtilities): actions named on the command line with --Name=value arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Privobex.ConsoleUtilities
{
    /// <summary>
    /// Command line: <c>ACTION [--Name=value ...]</c>. The action and argument names are case-insensitive; a value runs
    /// to the end of its word (it may be empty or hold '='). Arguments not given take their defaults. No action, an
    /// unknown action, an unknown or repeated argument, or a missing required argument prints the error and the usage
    /// and gives exit code 1; otherwise the action's return value is the exit code.
    /// </summary>
    public abstract class ConsoleApplicationBase
    {
        public const int UsageExitCode = 1;
        private Dictionary<string, ConsoleArgumentValue> values;

        protected abstract ConsoleAction[] GetActions();
        protected abstract ConsoleArgument[] GetArguments();

        /// <summary>The value of an argument of the running action (or a global one): the given value, else its default.</summary>
        protected ConsoleArgumentValue Args(string name)
        {
            if (this.values != null && this.values.TryGetValue(name, out var value))
                return value;
            throw new ArgumentException("No argument named " + name + " is defined for this action.", nameof(name));
        }

        public static int RunConsoleApplication<T>(string[] args) where T : ConsoleApplicationBase, new() => new T().Run(args ?? new string[0], Console.Out, Console.Error);

        private int Run(string[] args, TextWriter output, TextWriter error)
        {
            var actions = this.GetActions();
            var globals = this.GetArguments() ?? new ConsoleArgument[0];
            if (args.Length == 0)
            {
                this.WriteUsage(output, actions, globals);
                return UsageExitCode;
            }

            var action = actions.FirstOrDefault(a => string.Equals(a.Name, args[0], StringComparison.OrdinalIgnoreCase));
            if (action == null)
                return this.Fail(error, "Unknown action: " + args[0], actions, globals);

            var defined = action.Arguments.Concat(globals).ToList();
            var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args.Skip(1))
            {
                if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length < 3)
                    return this.Fail(error, "Invalid argument \"" + arg + "\"; arguments are written --Name=value.", actions, globals);
                var eq = arg.IndexOf('=');
                var name = eq < 0 ? arg.Substring(2) : arg.Substring(2, eq - 2);
                var definition = defined.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (definition == null)
                    return this.Fail(error, "Unknown argument for " + action.Name + ": --" + name, actions, globals);
                if (eq < 0)
                    return this.Fail(error, "No value given for --" + definition.Name + "; write --" + definition.Name + "=value.", actions, globals);
                if (given.ContainsKey(definition.Name))
                    return this.Fail(error, "Argument --" + definition.Name + " is given more than once.", actions, globals);
                given[definition.Name] = arg.Substring(eq + 1);
            }

            var missing = defined.Where(d => d.IsRequired && !given.ContainsKey(d.Name)).Select(d => "--" + d.Name).ToList();
            if (missing.Count > 0)
                return this.Fail(error, "Missing required argument(s) for " + action.Name + ": " + string.Join(", ", missing), actions, globals);

            this.values = defined.ToDictionary(d => d.Name, d => new ConsoleArgumentValue(given.TryGetValue(d.Name, out var v) ? v : d.DefaultValue), StringComparer.OrdinalIgnoreCase);
            return action.Handler();
        }

        private int Fail(TextWriter error, string message, ConsoleAction[] actions, ConsoleArgument[] globals)
        {
            error.WriteLine(message);
            error.WriteLine();
            this.WriteUsage(error, actions, globals);
            return UsageExitCode;
        }

        private void WriteUsage(TextWriter writer, ConsoleAction[] actions, ConsoleArgument[] globals)
        {
            var exe = Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? this.GetType().Assembly.Location);
            writer.WriteLine("Usage: {0} ACTION [--Name=value ...]", exe);
            writer.WriteLine();
            writer.WriteLine("Actions:");
            foreach (var action in actions)
            {
                writer.WriteLine("  {0,-26} {1}", action.Name, action.Description);
                foreach (var arg in action.Arguments)
                    WriteArgument(writer, arg);
            }
            if (globals.Length > 0)
            {
                writer.WriteLine();
                writer.WriteLine("Arguments of every action:");
                foreach (var arg in globals)
                    WriteArgument(writer, arg);
            }
        }

        private static void WriteArgument(TextWriter writer, ConsoleArgument arg)
        {
            var note = arg.IsRequired ? " (required)" : string.IsNullOrEmpty(arg.DefaultValue) ? " (optional)" : " (default: " + arg.DefaultValue + ")";
            writer.WriteLine("      {0,-24} {1}{2}", "--" + arg.Name + "=value", arg.Description, note);
        }
    }

    public sealed class ConsoleAction
    {
        public ConsoleAction(string name, string description, Func<int> handler, params ConsoleArgument[] arguments)
        {
            this.Name = name;
            this.Description = description;
            this.Handler = handler;
            this.Arguments = arguments ?? new ConsoleArgument[0];
        }

        public string Name { get; }
        public string Description { get; }
        public Func<int> Handler { get; }
        public ConsoleArgument[] Arguments { get; }
    }

    public sealed class ConsoleArgument
    {
        public ConsoleArgument(string name, string description, string defaultValue = null, bool isRequired = false)
        {
            this.Name = name;
            this.Description = description;
            this.DefaultValue = defaultValue;
            this.IsRequired = isRequired;
        }

        public string Name { get; }
        public string Description { get; }
        public string DefaultValue { get; }
        public bool IsRequired { get; }
    }

    public sealed class ConsoleArgumentValue
    {
        internal ConsoleArgumentValue(string value) => this.Value = value;

        public string Value { get; }
    }
}
