/*
 * Defines execution outcomes. ExecutionResult carries success and no-op flags, and its generic
 * form adds failure details. The error records form a tree: an Execution element holds an optional
 * DeploymentPlan, which holds Action elements, and each Action can hold a nested DeploymentPlan.
 * Each record has an XElement constructor and a SerializeToXml method, and the two read and write
 * the same element and attribute names so a tree can round-trip. RetainState rolls up from the
 * actions to the plan and then to the promotion error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal class ExecutionResult
    {
        protected ExecutionResult(bool succeeded, bool noOp)
        {
            this.Succeeded = succeeded;
            this.NoOp = noOp;
        }
        public bool Succeeded { get; private set; }
        public bool NoOp { get; private set; }
    }
    internal sealed class ExecutionResult<TDetails> : ExecutionResult
        where TDetails : class
    {
        private ExecutionResult(TDetails details, bool succeeded, bool noOp)
            : base(succeeded, noOp)
        {
            this.Details = details;
        }

        public TDetails Details { get; private set; }

        /// <summary>
        /// A success never carries details. NoOp can only be set on a successful result.
        /// </summary>
        public static ExecutionResult<TDetails> Success(bool noOp = false)
        {
            return new ExecutionResult<TDetails>(null, true, noOp);
        }

        /// <summary>
        /// Failures always report NoOp as false.
        /// </summary>
        public static ExecutionResult<TDetails> Failure(TDetails details)
        {
            return new ExecutionResult<TDetails>(details, false, false);
        }
    }

    internal sealed class PromotionExecutionError
    {
        public PromotionExecutionError(PlanExecutionError plan, IEnumerable<int> initializedServers)
        {
            this.Plan = plan;
            // ToList takes a copy of the sequence, so later changes to the caller's source do not
            // alter this list.
            this.InitializedServers = initializedServers.ToList().AsReadOnly();
        }

        public PromotionExecutionError(XElement element)
        {
            // Throws a bare ArgumentException when the element name does not match what this type
            // reads.
            if (element.Name.LocalName != "Execution")
                throw new ArgumentException();

            // The attribute must be present. For example, "3,7," splits into "3", "7" and "", the
            // blank entry is dropped, and the result is [3, 7]. An empty value gives an empty
            // list. A non-numeric entry makes int.Parse throw.
            this.InitializedServers = element.Attribute("InitializedServers").Value.Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).Select(int.Parse).ToList().AsReadOnly();
            var planElement = element.Element("DeploymentPlan");
            // When there is no DeploymentPlan child, Plan stays null. SerializeToXml then writes
            // no child, which keeps the round trip consistent.
            if (planElement != null)
                this.Plan = new PlanExecutionError(planElement);
        }

        public PlanExecutionError Plan { get; private set; }
        public ReadOnlyCollection<int> InitializedServers { get; private set; }

        /// <summary>
        /// With no plan recorded, the result is false.
        /// </summary>
        public bool RetainState => this.Plan != null && this.Plan.RetainState;

        /// <summary>
        /// Server ids are joined with commas, which matches the split in the XML constructor.
        /// </summary>
        public XElement SerializeToXml()
        {
            var element = new XElement(
                "Execution",
                new XAttribute("InitializedServers", string.Join(",", this.InitializedServers))
            );

            if (this.Plan != null)
                element.Add(this.Plan.SerializeToXml());

            return element;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The writer has to be disposed before sb is read, so that its buffered output is
            // flushed into the builder.
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = false }))
            {
                this.SerializeToXml().WriteTo(writer);
            }

            return sb.ToString();
        }
    }

    internal sealed class PlanExecutionError
    {
        public PlanExecutionError(int deploymentPlanId, int groupSequence, IEnumerable<ActionExecutionError> actionErrors)
        {
            this.DeploymentPlanId = deploymentPlanId;
            this.GroupSequence = groupSequence;
            this.Actions = actionErrors.ToList().AsReadOnly();
        }
        public PlanExecutionError(XElement element)
        {
            if (element.Name.LocalName != "DeploymentPlan")
                throw new ArgumentException();

            // The explicit XAttribute casts throw if the attribute is missing or is not a valid
            // integer.
            this.DeploymentPlanId = (int)element.Attribute("DeploymentPlanId");
            this.GroupSequence = (int)element.Attribute("GroupSequence");
            this.Actions = element.Elements("Action").Select(e => new ActionExecutionError(e)).ToList().AsReadOnly();
        }

        public int DeploymentPlanId { get; private set; }
        public int GroupSequence { get; private set; }
        public ReadOnlyCollection<ActionExecutionError> Actions { get; private set; }

        /// <summary>
        /// All returns true when Actions is empty, so a plan with no action errors counts as
        /// retaining state.
        /// </summary>
        public bool RetainState => this.Actions.All(a => a.RetainState);

        public XElement SerializeToXml()
        {
            return new XElement(
                "DeploymentPlan",
                new XAttribute("DeploymentPlanId", this.DeploymentPlanId),
                new XAttribute("GroupSequence", this.GroupSequence),
                this.Actions.Select(a => a.SerializeToXml())
            );
        }
    }

    internal sealed class ActionExecutionError
    {
        public ActionExecutionError(int deploymentPlanActionGroupId, int actionSequence, int? iteratedDeployableId = null, int? iteratedServerId = null, int? actionServerId = null, PlanExecutionError nestedPlanError = null, bool retainState = true)
        {
            this.DeploymentPlanActionGroupId = deploymentPlanActionGroupId;
            this.ActionSequence = actionSequence;
            this.IteratedDeployableId = iteratedDeployableId;
            this.IteratedServerId = iteratedServerId;
            this.ActionServerId = actionServerId;
            this.NestedPlanError = nestedPlanError;
            this.RetainState = retainState;
        }
        public ActionExecutionError(XElement element)
        {
            if (element.Name.LocalName != "Action")
                throw new ArgumentException();

            this.DeploymentPlanActionGroupId = (int)element.Attribute("DeploymentPlanActionGroupId");
            this.ActionSequence = (int)element.Attribute("ActionSequence");
            // Nullable casts give null when the attribute is absent, so these optional ids stay
            // unset.
            this.IteratedDeployableId = (int?)element.Attribute("IteratedDeployableId");
            this.IteratedServerId = (int?)element.Attribute("IteratedServerId");
            this.ActionServerId = (int?)element.Attribute("ActionServerId");
            // Records written without the attribute keep the constructor's default.
            this.RetainState = (bool?)element.Attribute("RetainState") ?? true;

            var nestedPlan = element.Element("DeploymentPlan");
            // Reads nested plans recursively, through as many levels as the XML contains.
            if (nestedPlan != null)
                this.NestedPlanError = new PlanExecutionError(nestedPlan);
        }

        public int DeploymentPlanActionGroupId { get; private set; }
        public int ActionSequence { get; private set; }
        public int? IteratedDeployableId { get; private set; }
        public int? IteratedServerId { get; private set; }
        public int? ActionServerId { get; private set; }
        public PlanExecutionError NestedPlanError { get; private set; }
        public bool RetainState { get; private set; }

        public XElement SerializeToXml()
        {
            var element = new XElement(
                "Action",
                new XAttribute("DeploymentPlanActionGroupId", this.DeploymentPlanActionGroupId),
                new XAttribute("ActionSequence", this.ActionSequence),
                new XAttribute("RetainState", this.RetainState));

            if (this.IteratedDeployableId.HasValue)
                element.SetAttributeValue("IteratedDeployableId", this.IteratedDeployableId);
            if (this.IteratedServerId.HasValue)
                element.SetAttributeValue("IteratedServerId", this.IteratedServerId);
            if (this.ActionServerId.HasValue)
                element.SetAttributeValue("ActionServerId", this.ActionServerId);

            if (this.NestedPlanError != null)
                element.Add(this.NestedPlanError.SerializeToXml());

            return element;
        }
    }
}
