/*
 * Wraps one variable row as a scalar runtime variable bound to the context in which it was found.
 * GetValue queries the database again on each call and returns the current text, or a null string
 * when no row matches the name. SetValue throws NotImplementedException.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class BmSystemVariable : IRuntimeVariable, ILogger
    {
        private string scope;
        private string currentValue;
        private IGenericBuildMasterContext context;

        public BmSystemVariable(Variable_Values variable, IGenericBuildMasterContext context)
        {
            this.context = context;
            // Interned so that variables sharing a scope code refer to one string instance.
            this.scope = string.Intern(variable.Scope_Code);
            this.Name = variable.Variable_Name;
            this.currentValue = variable.Value_Text;
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public string Name { get; private set; }
        public RuntimeValueType Type => RuntimeValueType.Scalar;

        public RuntimeValue GetValue()
        {
            // The lookup uses the scope ids of the context the variable was found in.
            var v = StoredProcs.Variables_GetVariableValues(
                this.context.EnvironmentId,
                this.context.ServerId,
                this.context.ApplicationGroupId,
                this.context.ApplicationId,
                this.context.DeployableId,
                this.context.ReleaseNumber,
                this.context.BuildNumber,
                this.context.ExecutionId
            ).Enumerate().FirstOrDefault(c => string.Equals(c.Variable_Name, this.Name, StringComparison.OrdinalIgnoreCase));

            // When no row matches the name, a null scalar comes back instead of an exception.
            if (v == null)
                return (RuntimeValue)(string)null;

            // Relies on the implicit conversion from string to RuntimeValue.
            return v.Value_Text;
        }

        public void SetValue(RuntimeValue value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The delegate is copied first so that a handler removed between the null check and the
        /// call cannot cause a call on null.
        /// </summary>
        public void Log(MessageLevel logLevel, string message)
        {
            var evt = this.MessageLogged;
            if (evt != null)
                evt(this, new LogMessageEventArgs(logLevel, message));
        }
    }
}
