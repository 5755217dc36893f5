/*
 * Checks that AgentConsoleRunner copies -port and -developerMode onto the agent it is given, lets
 * an unknown option pass without error, and throws when the port is not a number.
 */
using System;
using Xamarin.Messaging.Client;
using Xunit;

namespace DevTools.Tests
{
    public class AgentConsoleRunnerTests
    {
        [Fact]
        public void Arguments_set_the_agent_port_and_a_bad_port_is_refused()
        {
            var agent = new ConsoleAgent();
            // The -unknown=1 option must cause no exception, so unknown names are skipped rather
            // than refused.
            new AgentConsoleRunner(agent, new[] { "-port=18999", "-developerMode=true", "-unknown=1" });
            Assert.Equal(18999, agent.Port);
            Assert.True(agent.DeveloperMode);

            // Parsing happens in the constructor, so a port that int parsing rejects fails right
            // there, with no call made on the runner.
            Assert.ThrowsAny<Exception>(() => new AgentConsoleRunner(new ConsoleAgent(), new[] { "-port=abc" }));

            // A culture name the framework rejects leaves the culture as it was.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            new AgentConsoleRunner(new ConsoleAgent(), new[] { "-culture=not a culture!" });
            Assert.Equal(culture, System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
