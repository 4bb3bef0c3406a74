// Stand-in for the third-party Loupe monitoring agent (Gibraltar.Agent, Gibraltar.Agent.Metrics): the metric attributes and calls, recording nothing.
using System;

namespace Gibraltar.Agent
{
    /// <summary>How a metric value is summarized.</summary>
    public enum SummaryFunction
    {
        Count,
        Average
    }
}

namespace Gibraltar.Agent.Metrics
{
    using Gibraltar.Agent;

    /// <summary>Marks a class whose instances are written as event-metric samples.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
    public sealed class EventMetricAttribute : Attribute
    {
        public EventMetricAttribute(string metricsSystem, string categoryName, string counterName)
        {
            this.MetricsSystem = metricsSystem;
            this.CategoryName = categoryName;
            this.CounterName = counterName;
        }

        public string MetricsSystem { get; }
        public string CategoryName { get; }
        public string CounterName { get; }
    }

    /// <summary>Marks a member whose value is one column of an event-metric sample.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class EventMetricValueAttribute : Attribute
    {
        public EventMetricValueAttribute(string name, SummaryFunction summaryFunction, string unitCaption)
        {
            this.Name = name;
            this.SummaryFunction = summaryFunction;
            this.UnitCaption = unitCaption;
        }

        public string Name { get; }
        public SummaryFunction SummaryFunction { get; }
        public string UnitCaption { get; }
        public string Caption { get; set; }
    }

    public static class EventMetric
    {
        /// <summary>Would record one sample of the object's metric values; this stand-in records nothing.</summary>
        public static void Write(object metricData)
        {
            if (metricData == null)
                throw new ArgumentNullException(nameof(metricData));
        }
    }
}
