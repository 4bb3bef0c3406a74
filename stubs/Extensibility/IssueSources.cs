// Stand-in for the outside issue-source extensions (Privobex.Extensibility.IssueSources): the contract and one plain source reading issues from a local JSON-lines file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.Serialization;

namespace Privobex.Extensibility.IssueSources
{
    /// <summary>An issue as an issue source reports it.</summary>
    public sealed class IssueSourceIssue
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string Submitter { get; set; }
        public DateTime SubmittedDate { get; set; }
        public bool IsClosed { get; set; }
        public string Url { get; set; }
    }

    /// <summary>What an issue source is asked for: the issues of one release of one application.</summary>
    public sealed class IssueSourceContext
    {
        public IssueSourceContext(string applicationName, string releaseNumber, CancellationToken cancellationToken)
        {
            this.ApplicationName = applicationName;
            this.ReleaseNumber = releaseNumber;
            this.CancellationToken = cancellationToken;
        }

        public string ApplicationName { get; }
        public string ReleaseNumber { get; }
        public CancellationToken CancellationToken { get; }
    }

    public abstract class IssueSource
    {
        public abstract Task<IReadOnlyList<IssueSourceIssue>> EnumerateIssuesAsync(IssueSourceContext context);
    }

    /// <summary>
    /// Plain source: <see cref="FileName"/> holds one JSON object an issue a line, e.g.
    /// {"id":"HDARS-4","title":"Crash on save","type":"Bug","status":"Open","closed":false,"release":"1.2.0",
    /// "application":"Accounts","description":"...","submitter":"jo","submitted":"2024-05-01T10:00:00Z","url":"https://..."}.
    /// An issue is reported for a release when its "release" equals the release number (or is absent) and its
    /// "application", when given, equals the application name (ignoring case). Blank lines and lines starting with # are skipped.
    /// </summary>
    public sealed class JsonLinesIssueSource : IssueSource
    {
        [Persistent]
        public string FileName { get; set; }

        public override Task<IReadOnlyList<IssueSourceIssue>> EnumerateIssuesAsync(IssueSourceContext context)
        {
            if (string.IsNullOrWhiteSpace(this.FileName))
                throw new InvalidOperationException("The issue source has no FileName.");
            if (!File.Exists(this.FileName))
                throw new FileNotFoundException("Issue file not found: " + this.FileName, this.FileName);

            var issues = new List<IssueSourceIssue>();
            int lineNumber = 0;
            foreach (var line in File.ReadLines(this.FileName))
            {
                lineNumber++;
                context.CancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                    continue;

                JObject o;
                try
                {
                    o = JObject.Parse(line);
                }
                catch (Exception ex)
                {
                    throw new FormatException($"Line {lineNumber} of {this.FileName} is not a JSON object: {ex.Message}", ex);
                }

                var release = (string)o["release"];
                var application = (string)o["application"];
                if (release != null && !string.Equals(release, context.ReleaseNumber, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (application != null && !string.Equals(application, context.ApplicationName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var id = (string)o["id"];
                if (string.IsNullOrWhiteSpace(id))
                    throw new FormatException($"Line {lineNumber} of {this.FileName} has no \"id\".");

                issues.Add(new IssueSourceIssue
                {
                    Id = id,
                    Title = (string)o["title"] ?? id,
                    Type = (string)o["type"],
                    Status = (string)o["status"],
                    Description = (string)o["description"],
                    Submitter = (string)o["submitter"],
                    SubmittedDate = ((DateTime?)o["submitted"])?.ToUniversalTime() ?? DateTime.UtcNow,
                    IsClosed = (bool?)o["closed"] ?? false,
                    Url = (string)o["url"]
                });
            }

            return Task.FromResult<IReadOnlyList<IssueSourceIssue>>(issues);
        }
    }
}
