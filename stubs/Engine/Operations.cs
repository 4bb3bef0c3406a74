// Stand-in for the outside operation contract (Privobex.Extensibility.Operations): what an extension's operation implements and the executer calls.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Execution;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Agents;

namespace Privobex.Extensibility.Operations
{
    /// <summary>
    /// An operation a plan calls by name. An extension assembly provides it as a public class deriving from this one and
    /// implementing <see cref="IExecutingOperation"/>; its public settable properties are the statement's arguments.
    /// </summary>
    public abstract class Operation : ILogSink
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(IMessage message) => this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message));
        public void LogError(string message) => this.Log(new LogMessageEventArgs(MessageLevel.Error, message));

        /// <summary>Progress of the running operation; null when it reports none.</summary>
        public virtual OperationProgress GetProgress() => null;

        /// <summary>The operation's display name (its DisplayName attribute, or the statement's name) and its arguments.</summary>
        public static ExtendedRichDescription GetOperationDescription(Type operationType, ActionStatement statement)
        {
            if (operationType == null)
                throw new ArgumentNullException(nameof(operationType));

            var name = operationType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? statement.ActionName.Name;
            return new ExtendedRichDescription(
                new RichDescription(name),
                new RichDescription(string.Join(", ", statement.Arguments.Select(a => a.Key + ": " + a.Value)))
            );
        }

        /// <summary>The name of the log scope the operation's messages are written to.</summary>
        public static string GetLogScopeName(Type operationType, ActionStatement statement)
        {
            return operationType?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? statement.ActionName.ToString();
        }
    }

    public interface IOperationExecutionContext
    {
        int ExecutionId { get; }
        string ServerName { get; }
        /// <summary>The directory set by a directory context, or the execution's base directory on the server.</summary>
        string WorkingDirectory { get; }
        Agent Agent { get; }
        CancellationToken CancellationToken { get; }
    }

    public interface IExecutingOperation
    {
        Task ExecuteAsync(IOperationExecutionContext context);
    }
}
