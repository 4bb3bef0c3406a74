namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Holds configuration values for the BuildMaster Service.
    /// </summary>
    internal sealed class ServiceConfig : Privobex.Configuration.Config
    {
        /// <summary>
        /// Both instances use the "Service" section; only the config source differs.
        /// </summary>
        private static readonly ServiceConfig current = new ServiceConfig();
        /// <summary>
        /// Uses the base class's default config source, not the database one set in
        /// GetConfigSource, so CrashOnDbFailure can still be read when the database is unreachable.
        /// </summary>
        private static readonly AppSettingsServiceConfig dbBootstrap = new AppSettingsServiceConfig();
        /// <summary>
        /// Initializes a new instance of the ServiceConfig class.
        /// </summary>
        private ServiceConfig()
            : base("Service")
        {
        }


        /// <summary>
        /// Gets the configuration source to use when loading configuration.
        /// </summary>
        /// <returns>Configuration source.</returns>
        protected override Privobex.Configuration.Sources.IConfigSource GetConfigSource()
        {
            // Every setting read or written through current goes to the database, so these
            // properties need a working connection.
            return new Privobex.BuildMaster.Configuration.Sources.DatabaseConfigSource();
        }

        /// <summary>
        /// Gets whether to crash on database failure.
        /// </summary>
        public static bool CrashOnDbFailure
        {
            // Read through the non-database instance: deciding whether to crash on a database
            // failure must not itself depend on the database.
            get { return dbBootstrap.CrashOnDbFailure; }
        }
        /// <summary>
        /// Gets or sets the throttling level for the PlanExecuter.
        /// </summary>
        public static int PlanExecuterThrottle
        {
            // Defaults to 10 when the database holds no value for this key.
            get { return current.ReadInt32("PlanExecuterThrottle") ?? 10; }
            set { current.WriteValue("PlanExecuterThrottle", value); }
        }
        /// <summary>
        /// Gets or sets the throttling level for the AgentUpdaterInitiator.
        /// </summary>
        public static int AgentUpdaterThrottle
        {
            // A missing value gives -1, unlike PlanExecuterThrottle, which defaults to 10; the
            // other throttles below share the -1 default.
            get { return current.ReadInt32("AgentUpdaterThrottle") ?? -1; }
            set { current.WriteValue("AgentUpdaterThrottle", value); }
        }
        /// <summary>
        /// Gets or sets the throttling level for the EmailNotifier.
        /// </summary>
        public static int EmailNotifierThrottle
        {
            get { return current.ReadInt32("EmailNotifierThrottle") ?? -1; }
            set { current.WriteValue("EmailNotifierThrottle", value); }
        }
        /// <summary>
        /// Gets or sets the throttling level for the ScheduleExecuter.
        /// </summary>
        public static int ScheduleExecuterThrottle
        {
            get { return current.ReadInt32("ScheduleExecuterThrottle") ?? -1; }
            set { current.WriteValue("ScheduleExecuterThrottle", value); }
        }
        /// <summary>
        /// Gets or sets the throttling level for the PromotionRequirementVerifier.
        /// </summary>
        public static int PromotionRequirementVerifierThrottle
        {
            get { return current.ReadInt32("PromotionRequirementVerifierThrottle") ?? -1; }
            set { current.WriteValue("PromotionRequirementVerifierThrottle", value); }
        }
        public static bool DisableActionExecution
        {
            // Action execution stays enabled unless this value is stored as true.
            get { return current.ReadBoolean("DisableActionExecution") ?? false; }
            set { current.WriteValue("DisableActionExecution", value); }
        }

        private sealed class AppSettingsServiceConfig : Privobex.Configuration.Config
        {
            public AppSettingsServiceConfig()
                : base("Service")
            {
            }
            /// <summary>
            /// Defaults to false when the value is absent, so the service keeps running on database
            /// failure unless configured otherwise.
            /// </summary>
            public bool CrashOnDbFailure => this.ReadBoolean("CrashOnDbFailure") ?? false;
        }

    }
}
