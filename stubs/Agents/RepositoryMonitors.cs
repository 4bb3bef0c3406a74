// Stand-in for the outside repository-monitor SDK (Privobex.Extensibility.RepositoryMonitors) and a monitor of a local git repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.Extensibility.RepositoryMonitors
{
    public interface IRepositoryMonitorContext
    {
        Agent Agent { get; }
        CancellationToken CancellationToken { get; }
        int? EnvironmentId { get; }
        int? ApplicationId { get; }
    }

    /// <summary>The head of one branch, as a monitor reports and stores it.</summary>
    public abstract class RepositoryCommit
    {
        /// <summary>Variables a build trigger gets for this commit; null for none.</summary>
        public abstract IEnumerable<KeyValuePair<RuntimeVariableName, RuntimeValue>> GetRuntimeVariables();
    }

    /// <summary>Reports the head commit of each branch of a repository.</summary>
    public abstract class RepositoryMonitor
    {
        public abstract Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RepositoryMonitorPropertiesAttribute : Attribute
    {
        /// <summary>The monitor is not tied to applications and runs once with none.</summary>
        public bool SystemOnly { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// Reads the branch heads of a git repository folder on the agent's machine (<c>git for-each-ref refs/heads</c>).
    /// Persisted as <c>&lt;Privobex.BuildMaster.Extensibility.RepositoryMonitors.GitRepositoryMonitor Assembly="..."&gt;&lt;Properties RepositoryPath="/path/to/repo" /&gt;...</c>.
    /// </summary>
    public sealed class GitRepositoryMonitor : RepositoryMonitor
    {
        [Persistent]
        public string RepositoryPath { get; set; }

        public override async Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context)
        {
            if (string.IsNullOrWhiteSpace(this.RepositoryPath))
                throw new InvalidOperationException("No repository path is set for the git repository monitor.");

            if (!await context.Agent.GetService<IFileOperationsExecuter>().DirectoryExistsAsync(this.RepositoryPath).ConfigureAwait(false))
                throw new InvalidOperationException($"Repository folder {this.RepositoryPath} does not exist.");

            var result = await context.Agent.GetService<IRemoteProcessExecuter>().ExecuteProcessAsync(
                new RemoteProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "for-each-ref \"--format=%(refname:short) %(objectname)\" refs/heads",
                    WorkingDirectory = this.RepositoryPath
                },
                context.CancellationToken
            ).ConfigureAwait(false);

            if (result.ExitCode != 0)
                throw new InvalidOperationException($"git for-each-ref failed in {this.RepositoryPath} (exit code {result.ExitCode}): {result.Error?.Trim()}");

            var commits = new Dictionary<string, RepositoryCommit>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in result.Output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var space = line.LastIndexOf(' ');
                if (space > 0)
                    commits[line.Substring(0, space)] = new GitRepositoryCommit { Hash = line.Substring(space + 1).Trim() };
            }

            return commits;
        }
    }

    public sealed class GitRepositoryCommit : RepositoryCommit
    {
        [Persistent]
        public string Hash { get; set; }

        public override IEnumerable<KeyValuePair<RuntimeVariableName, RuntimeValue>> GetRuntimeVariables()
        {
            yield return new KeyValuePair<RuntimeVariableName, RuntimeValue>(new RuntimeVariableName("CommitHash", RuntimeValueType.Scalar), this.Hash);
        }

        public override bool Equals(object obj) => obj is GitRepositoryCommit other && string.Equals(this.Hash, other.Hash, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Hash ?? string.Empty);

        public override string ToString() => this.Hash;
    }
}
