/*
 * Runs an agent as a console process: options of the form -name=value set culture, working
 * directory, tracing, port and developer mode, then RunAsync starts the agent, reports success or
 * failure to the host and to standard output, and blocks on a static stop signal. The signal is
 * set by agent disconnection or by MonitorCompletion's completion action, after which the agent is
 * stopped and the process kills itself. Unhandled AppDomain exceptions and unobserved task
 * exceptions go through the same failure reporting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Run a Xamarin Messaging Client Agent
    /// </summary>
    public class AgentConsoleRunner
    {
        /// <summary>
        ///     Exit codes
        /// </summary>
        enum ExitCodes
        {
            Success = 0,
            ConnectionFailed = 1,
            UnknownError = 2
        }

        static readonly ITracer tracer = Tracer.Get<AgentConsoleRunner>();

        /// <summary>
        /// Static, so it is shared by every runner in the process; as a manual-reset event it stays
        /// set once set.
        /// </summary>
        static readonly ManualResetEvent agentStoppedSignal = new ManualResetEvent(false);

        readonly Agent agent;
        readonly string sessionId;

        /// <summary>
        ///     Initializes a new instance of <see cref="Xamarin.Messaging.Client.AgentConsoleRunner" /> class.
        /// </summary>
        /// <param name="agent">Message handling agent.</param>
        /// <param name="arguments">An array of string arguments.</param>
        public AgentConsoleRunner(Agent agent, string[] arguments)
            : this(agent, ParseArguments(arguments))
        {
        }

        /// <summary>
        ///     Initializes a new instance of <see cref="Xamarin.Messaging.Client.AgentConsoleRunner" /> class.
        /// </summary>
        /// <param name="agent">Message handling agent.</param>
        /// <param name="port">Port.</param>
        /// <param name="processId">Process identifier.</param>
        /// <param name="dateTime">Object used to differentiate logs.</param>
        /// <param name="developerMode">If set to <c>true</c> developer mode.</param>
        public AgentConsoleRunner(Agent agent, int port, string processId, string dateTime, bool developerMode, string sessionId, string culture)
        {
            // Registered before the agent starts, so failures during startup are reported as well.
            AppDomain.CurrentDomain.UnhandledException += 
                (sender, e) => OnUnobservedAppDomainException(agent, e);
            TaskScheduler.UnobservedTaskException += 
                (sender, e) => OnUnobservedTaskException(agent, e);

            SetCulture(culture);
            // Makes the agent assembly's folder the working directory so relative paths resolve
            // there.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(agent.GetType().Assembly.Location));

            TracingConfiguration.Setup(agent.Name, agent.Version, processId, dateTime, developerMode, false);
            agent.DeveloperMode = developerMode;
            agent.Port = port;
            // A disconnect releases the wait in RunAsync.
            agent.Disconnected += (sender, e) => agentStoppedSignal.Set();

            this.agent = agent;
            this.sessionId = sessionId;
        }

        internal AgentConsoleRunner(Agent agent, AgentArguments arguments)
            : this(agent, arguments.Port, arguments.ProcessId, arguments.DateTime, arguments.DeveloperMode, arguments.SessionId, arguments.Culture)
        {
        }

        /// <summary>
        ///     Add extra sources to be added to the tracing configuration
        /// </summary>
        /// <param name="sourceName">the name of the source to add</param>
        public void AddTracingSource(string sourceName) => TracingConfiguration.AddTracingSource(sourceName);

        /// <summary>
        ///     Run the processing loop.
        /// </summary>
        public async Task RunAsync()
        {
            try
            {
                tracer.Info("==== :: Xamarin :: {0} ====", ThisAssembly.InformationalVersion);

                tracer.Info(Resources.AgentConsoleRunner_Starting, agent.Name, agent.Version);
                await agent.StartAsync().ConfigureAwait(false);

                // A start that returns without a live connection is reported as a connection
                // failure rather than an exception.
                if (agent.IsConnected)
                {
                    InformInitialization(agent, sessionId);

                    agent.MonitorCompletion(() => agentStoppedSignal.Set());

                    // Blocks the current thread, without awaiting, until disconnection or the
                    // monitor's completion action.
                    agentStoppedSignal.WaitOne();

                    await agent.StopAsync().ConfigureAwait(false);
                }
                else
                {
                    var message = string.Format(Resources.AgentConsoleRunner_ConnectFailed, agent.Name);
                    tracer.Error(message);
                    InformFailure(message, agent, sessionId);
                }
            }
            catch (AggregateException aggregateException)
            {
                // Flatten collapses nested aggregates; only the first inner exception is reported.
                Handle(aggregateException.Flatten().InnerException, agent, sessionId);
            }
            catch (Exception ex)
            {
                Handle(ex, agent, sessionId);
            }

            // Eff it
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Each option is looked up on its own, so option order does not matter and unrecognised
        /// arguments are ignored.
        /// </summary>
        static AgentArguments ParseArguments(string[] arguments)
        {
            var parsedArguments = new AgentArguments
            {
                Port = GetArgument<int>("port", arguments),
                ProcessId = GetArgument<string>("processId", arguments),
                DateTime = GetArgument<string>("dateTime", arguments),
                DeveloperMode = GetArgument<bool>("developerMode", arguments),
                SessionId = GetArgument<string>("sessionId", arguments),
                Culture = GetArgument<string>("culture", arguments)
            };

            return parsedArguments;
        }

        /// <summary>
        /// Takes the first argument starting with -name= and converts the text after it with the
        /// type's TypeDescriptor converter, e.g. -port=1883 gives 1883 as int. A missing option
        /// yields default(T): no -port gives 0 and no -developerMode gives false. Matching is
        /// case-sensitive, and text the converter rejects throws from the constructor.
        /// </summary>
        static T GetArgument<T>(string name, string[] arguments)
        {
            var argument = string.Format("-{0}=", name);
            var entry = arguments
                .Where(a => a.StartsWith(argument))
                .Select(a => a.Substring(a.IndexOf(argument) + argument.Length))
                .FirstOrDefault();
            var converter = TypeDescriptor.GetConverter(typeof(T));

            var result = default(T);
            if (entry != null && converter.CanConvertFrom(typeof(string)))
            {
                result = (T)converter.ConvertFrom(entry);
            }

            return result;
        }

        /// <summary>
        /// A null or empty name leaves cultures unchanged, and so does a name whose display name
        /// contains "unknown" or that the framework rejects. Only the constructing thread's
        /// cultures change.
        /// </summary>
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

            if (cultureInfo.DisplayName.ToLowerInvariant().Contains("unknown"))
            {
                return;
            }

            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
        }

        /// <summary>
        /// sessionId is null when the exception comes from the global exception handlers.
        /// </summary>
        void Handle(Exception ex, Agent agent, string sessionId = null)
        {
            tracer.Error(ex, Resources.AgentConsoleRunner_Error, agent.Name, agent.Version);
            InformFailure(ex, agent, sessionId);
        }

        void InformInitialization(Agent agent, string sessionId)
        {
            tracer.Info(Resources.Agent_Started, agent.Name, agent.Version);
            agent.Client.Send(new AgentStatusMessage { Agent = agent.Name, Version = agent.Version, Status = AgentStatus.Initialized });
            Console.WriteLine(MessagingContext.GetProcessInitializedMessage(sessionId));
        }

        void InformFailure(Exception ex, Agent agent, string sessionId)
        {
            InformFailure(ex.Message, agent, sessionId);
        }

        void InformFailure(string message, Agent agent, string sessionId)
        {
	        // The reported text is the session's failure marker, a dash, then the message; it goes
	        // to the host only while connected but is always printed.
	        var error = $"{MessagingContext.GetProcessFailedMessage(sessionId)}-{message}";
            if (agent.IsConnected)
            {
                agent.Client.Send(new AgentStatusMessage
                {
                    Agent = agent.Name,
                    Version = agent.Version,
                    Status = AgentStatus.Failed,
                    Error = error
                });
            }

            Console.WriteLine(error);
        }

        void OnUnobservedAppDomainException(Agent agent, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case null is passed on.
            Handle(e.ExceptionObject as Exception, agent, null);
        }

        void OnUnobservedTaskException(Agent agent, UnobservedTaskExceptionEventArgs e)
        {
            // Marking it observed keeps it from escalating when the runtime is set to throw on
            // unobserved task exceptions.
            e.SetObserved();
            Handle(e.Exception.Flatten().InnerException, agent, null);
        }
    }
}
