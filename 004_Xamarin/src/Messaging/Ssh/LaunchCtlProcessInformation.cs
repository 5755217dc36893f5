/*
 * Holds the session id and remote output file path of a process started on the host, and reads
 * that file's current content over ISshCommands on each request.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Provides access to data of a launched process.
    /// </summary>
    public class LaunchCtlProcessInformation
    {
        private readonly ISshCommands commands;
        private readonly string outputFileName;

        /// <summary>
        /// Initializes a new instance of the <see cref="LaunchCtlProcessInformation" /> class.
        /// </summary>
        /// <param name="sessionId">The session identifier, which is generated from the launched process info.</param>
        /// <param name="outputFileName">The path to the output file for the launched process.</param>
        /// <param name="commands">An instance of <see cref="ISshCommands" /> that will be used
        ///     to retrieve the output data from the process.</param>
        public LaunchCtlProcessInformation(string sessionId, string outputFileName, ISshCommands commands)
        {
            this.outputFileName = outputFileName;
            this.commands = commands;
            SessionId = sessionId;
        }

        /// <summary>
        /// Gets the session identifier for the launched process.
        /// </summary>
        /// <value>The session identifier.</value>
        public string SessionId { get; }

        /// <summary>
        /// Gets the content of the output file for the launched process.
        /// </summary>
        public Task<string> GetOutputAsync()
        {
            // Runs cat on the remote output file and returns its text. The path goes into the
            // command line as is, and each call reads the file again, so later calls can see more
            // output.
            return commands.RunCommandAsync($"cat {outputFileName}", true);
        }
    }
}
