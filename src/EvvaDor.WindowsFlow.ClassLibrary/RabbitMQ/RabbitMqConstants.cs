namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ
{
    public static class RabbitMqConstants
    {
        /// <summary>
        /// Tasks, results and telemetry all go through this one exchange and are told apart by
        /// routing key.
        /// </summary>
        public static readonly string exchangeName = "tasks";

        public static readonly string webRoutingKey = "operatorType.web";

        public static readonly string webQueue = "tasks_web";

        /// <summary>
        /// Queues per operator: the queue name is this prefix followed by the operator id
        /// (tasks_win.op.&lt;operatorId&gt;).
        /// </summary>
        public static readonly string operatorQueuePrefix = "tasks_win.op.";

        /// <summary>
        /// Example: operator "42" gives "tasks_win.op.42".
        /// </summary>
        public static string OperatorQueue(string operatorId) => operatorQueuePrefix + operatorId;

        /// <summary>
        /// The operator's licence queue: the operator queue's name with ".license" appended.
        /// </summary>
        public static string LicenseQueue(string operatorId) => OperatorQueue(operatorId) + ".license";

        public static readonly string statusRoutingKey = "operatorType.status";

        // One shared queue for machine results.
        public static readonly string statusQueue = "tasks_status";

        /// <summary>Fleet telemetry routing key, same exchange as tasks and results.</summary>
        public static readonly string telemetryRoutingKey = "operatorType.telemetry";

        /// <summary>
        /// Shared queue for fleet telemetry.
        /// </summary>
        public static readonly string telemetryQueue = "tasks_telemetry";
    }
}
