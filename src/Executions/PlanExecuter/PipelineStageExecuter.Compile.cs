using System.Collections.Generic;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed partial class PipelineStageExecuter
    {
        /// <summary>
        /// Turns the stage's targets, in order, into one script of Deploy-Target statements. A server pool
        /// target must name exactly one role, as for a build target; otherwise the error is logged and null
        /// is returned.
        /// </summary>
        private static ScopedStatementBlock BuildOtterScript(PipelineStage stage, ILogSink log)
        {
            var statements = new List<Statement>(stage.Targets.Count);
            for (int i = 0; i < stage.Targets.Count; i++)
            {
                var target = stage.Targets[i];
                if (target.DefaultServerContext == DefaultTargetServerContext.Pool && target.ServerRoleNames.Count != 1)
                {
                    log.LogError($"Target {i + 1} of stage \"{stage.Name}\" uses a server pool, so it must name exactly one server role.");
                    return null;
                }

                statements.Add(ToActionStatement(target, i));
            }

            return new ScopedStatementBlock(statements);
        }
    }
}
