/*
 * Hosts an `Agent` in a console process. The constructors parse `-name=value` arguments and apply
 * them, along with culture, working directory, tracing, developer mode and port. `RunAsync` starts
 * the agent, reports a Running status over messaging, and prints an initialization line. It then
 * blocks until a disconnect or the completion monitor sets a shared signal, stops the agent and
 * kills the process. Start-up failures and unhandled exceptions are traced and printed; they are
 * also sent as an Error status when still connected.
 */
namespace Xamarin.Messaging.Client
{
    using Properties;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// This class know how to parse console arguments and configure an <see cref="Agent"/> accordingly for execution.
    /// </summary>
    public class AgentConsoleRunner
    {
        static readonly ITracer tracer = Tracer.Get<AgentConsoleRunner>();
        /// <summary>
        /// Static and shared: set by the agent's `Disconnected` event or by the `MonitorCompletion`
        /// action, and waited on in `RunAsync`.
        /// </summary>
        static readonly ManualResetEvent agentStoppedSignal = new ManualResetEvent(false);

        readonly Agent agent;
        readonly string sessionId;

        enum ExitCodes
        {
            Success,
            ConnectionFailed,
            UnknownError
        }

        /// <summary>
        /// Initializes the instance with arguments provided by console in the MSBuild supported format.
        /// </summary>
        /// <param name="agent">The agent to be executed.</param>
        /// <param name="arguments">Arguments passed to the agent.</param>
        public AgentConsoleRunner(Agent agent, string[] arguments)
            :this(agent, ParseArguments(arguments))
        {
        }

        /// <summary>
        /// Initializes the instance with console arguments.
        /// </summary>
        /// <param name="agent">The agent to be executed.</param>
        /// <param name="port">The communication port to be used while connecting to the messaging server.</param>
        /// <param name="processId">Process id</param>
        /// <param name="dateTime">Timestamp of the agent initialization. Will be used in the filename of the agent trace file.</param>
        /// <param name="developerMode">Developer mode indication.</param>
        /// <param name="sessionId">The session ID.</param>
        /// <param name="culture">The user culture.</param>
        public AgentConsoleRunner(Agent agent, int port, string processId, string dateTime, bool developerMode, string sessionId, string culture)
        {
            // Both global handlers capture this agent, so any unhandled exception is reported
            // under its name with no session id.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => OnUnobservedAppDomainException(agent, e);
            TaskScheduler.UnobservedTaskException += (sender, e) => OnUnobservedTaskException(agent, e);

            SetCulture(culture);

            // The working directory becomes the agent assembly's folder, so relative paths resolve
            // there.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(agent.GetType().Assembly.Location));
            TracingConfiguration.Setup(agent.Name, agent.Version, processId, dateTime, developerMode);
            agent.DeveloperMode = developerMode;
            agent.Port = port;
            // A dropped connection releases the wait in `RunAsync` at once, without waiting for
            // the next monitor tick.
            agent.Disconnected += (sender, args) => agentStoppedSignal.Set();

            this.agent = agent;
            this.sessionId = sessionId;
        }

        // Allows unit testing of this type
        internal AgentConsoleRunner(Agent agent, AgentArguments arguments)
            : this(agent, arguments.Port, arguments.ProcessId, arguments.DateTime, arguments.DeveloperMode, arguments.SessionId, arguments.Culture)
        {
        }

        /// <summary>
        /// Allows users to add custom logging sources to the configuration.
        /// </summary>
        /// <param name="sourceName">The name of the source to be configured.</param>
        public void AddTracingSource(string sourceName)
        {
            TracingConfiguration.AddTracingSource(sourceName);
        }

        /// <summary>
        /// Runs the instance.
        /// </summary>
        /// <returns>
        /// A task representing the running operation.
        /// </returns>
        public async Task RunAsync()
        {
            try
            {
                tracer.Info("==== :: Xamarin :: {0} ====", ThisAssembly.InformationalVersion);
                tracer.Info(Resources.AgentConsoleRunner_Starting, agent.Name, agent.Version);
                await agent.StartAsync().ConfigureAwait(false);

                // A start that completed without a live connection is reported as a connection
                // failure instead.
                if (agent.IsConnected)
                {
                    InformInitialization(agent, sessionId);
                    agent.MonitorCompletion(() => agentStoppedSignal.Set());
                    // Blocks this thread until the signal is set.
                    agentStoppedSignal.WaitOne();
                    await agent.StopAsync().ConfigureAwait(false);
                }
                else
                {
                    var ex = string.Format(Resources.AgentConsoleRunner_ConnectFailed, agent.Name);
                    tracer.Error(ex);
                    InformFailure(ex, agent, sessionId);
                }
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception of the flattened aggregate is traced and
                // reported.
                Handle(ex.Flatten().InnerException, agent, sessionId);
            }
            catch (Exception ex)
            {
                Handle(ex, agent, sessionId);
            }

            // Every path ends here, so the process is terminated after a normal stop, a failed
            // connection, or an exception.
            Process.GetCurrentProcess().Kill();
        }

        static AgentArguments ParseArguments(string[] arguments)
        {
            var result = new AgentArguments();
            // A missing argument gives `default(T)`: `Port` 0, `DeveloperMode` false, strings
            // null.
            result.Port = GetArgument<int>("port", arguments);
            result.ProcessId = GetArgument<string>("processId", arguments);
            result.DateTime = GetArgument<string>("dateTime", arguments);
            result.DeveloperMode = GetArgument<bool>("developerMode", arguments);
            result.SessionId = GetArgument<string>("sessionId", arguments);
            result.Culture = GetArgument<string>("culture", arguments);

            return result;
        }

        static T GetArgument<T>(string name, string[] arguments)
        {
            // Example: with `"-port=1883"`, the prefix is `"-port="`, the value is `"1883"` and
            // the converter yields 1883. The first matching argument wins. A value the converter
            // rejects, such as `-port=abc`, makes `ConvertFrom` throw out of the constructor.
            var argumentPrefix = $"-{name}=";
            var stringValue = arguments.Where(a => a.StartsWith(argumentPrefix))
                .Select(a => a.Substring(a.IndexOf(argumentPrefix) + argumentPrefix.Length))
                .FirstOrDefault();
            var converter = TypeDescriptor.GetConverter(typeof(T));
            T value = default(T);
            if (stringValue != null && converter.CanConvertFrom(typeof(string)))
            {
                value = (T)converter.ConvertFrom(stringValue);
            }
            return value;
        }

        void SetCulture(string culture)
        {
            if (string.IsNullOrEmpty(culture))
            {
                return;
            }

            CultureInfo cultureInfo;
            try
            {
                cultureInfo = CultureInfo.GetCultureInfo(culture);
            }
            catch (CultureNotFoundException)
            {
                return;
            }
            // A culture whose display name contains "unknown" is skipped, leaving the thread
            // culture unchanged.
            if (cultureInfo.DisplayName.ToLowerInvariant().Contains("unknown"))
            {
                return;
            }

            // Only the current thread's culture and UI culture are changed.
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
        }

        void Handle(Exception ex, Agent agent, string sessionId = null)
        {
            tracer.Error(ex, Resources.AgentConsoleRunner_Error, agent.Name, agent.Version);
            InformFailure(ex, agent, sessionId);
        }

        void InformInitialization(Agent agent, string sessionId)
        {
            agent.Client.Send(new AgentStatusMessage
            {
                Agent = agent.Name,
                Version = agent.Version,
                Status = AgentStatus.Running
            });
            // Printed to standard output with the session id, so the launching process can see the
            // agent is up.
            Console.WriteLine(MessagingConstants.GetProcessInitializedMessage(sessionId));
        }

        void InformFailure(Exception ex, Agent agent, string sessionId)
        {
            InformFailure(ex.Message, agent, sessionId);
        }

        void InformFailure(string message, Agent agent, string sessionId)
        {
            // The same text is used for the status message and the console. Example: the
            // failed-message for the session, then "-", then the error text. The status is sent
            // only when connected, but the text is always printed.
            var debugMessage = $"{MessagingConstants.GetProcessFailedMessage(sessionId)}-{message}";
            if (agent.IsConnected)
            {
                agent.Client.Send(new AgentStatusMessage
                {
                    Agent = agent.Name,
                    Version = agent.Version,
                    Status = AgentStatus.Error,
                    Error = debugMessage
                });
            }
            Console.WriteLine(debugMessage);
        }

        void OnUnobservedAppDomainException(Agent agent, UnhandledExceptionEventArgs e)
        {
            Handle(e.ExceptionObject as Exception, agent);
        }

        void OnUnobservedTaskException(Agent agent, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed keeps the runtime from treating it as unhandled; its
            // first inner exception is then reported.
            e.SetObserved();
            Handle(e.Exception.Flatten().InnerException, agent);
        }
    }

    /// <summary>
    /// Holds the parsed command-line values for the internal constructor; a missing value keeps its
    /// default.
    /// </summary>
    internal class AgentArguments
    {
        internal int Port { get; set; }

        internal string ProcessId { get; set; }

        internal string DateTime { get; set; }

        internal bool DeveloperMode { get; set; }

        internal string SessionId { get; set; }

        internal string Culture { get; set; }
    }
}
