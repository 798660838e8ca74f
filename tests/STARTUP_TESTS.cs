/*
 * Runs the connector as a whole and checks how it starts and stops. It reports Started in its log
 * and in the event log, and stopping it gives exit code zero. It refuses to start when the SMTP
 * server and sender address are empty. The configured log level decides which entries reach the
 * log file.
 */
using Xunit;

namespace TalriVia
{
    public class STARTUP_TESTS
    {
        [Fact]
        public void starts_and_stops_on_ctrl_c()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.start();
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Message=\"Started\""), 20, "Started");

                Assert.Equal(0, run.stop());
                Assert.Contains("Message=\"Stopped\"", run.log());
                // At the default level the Debug entry Stopping is left out; the Debug-level test
                // below shows that this message exists.
                Assert.DoesNotContain("Stopping", run.log());
                Assert.Contains("FaxConnectorForExchangeUM Information: Started", run.event_log.ToString());
            }
        }

        [Fact]
        public void refuses_configuration_without_smtp_server_and_from_address()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                // Both values are empty, and the event-log error names both keys together.
                run.config("", "");
                run.start();

                Assert.NotEqual(0, run.exit_code());
                Assert.Contains("FaxConnectorForExchangeUM Error: The configuration keys SmtpServer,FromAddress of node FaxConnectorForExchangeUM", run.event_log.ToString());
                Assert.DoesNotContain("Started", run.log());
            }
        }

        [Fact]
        public void log_level_decides_which_entries_are_written()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config("<LogLevel>Debug</LogLevel>");
                run.start();
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Started"), 20, "Started");
                run.stop();
                Assert.Contains("Type=\"Debug\" Message=\"Stopping\"", run.log());
            }

            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config("<LogLevel>Error</LogLevel>");
                run.start();
                // At Error level a normal run writes nothing to the log file, so this wait watches
                // the event log instead.
                CONNECTOR_RUN.wait_for(() => run.event_log.ToString().Contains("Started"), 20, "Started");
                run.stop();
                // The log file stays empty because no entry reached Error severity.
                Assert.Equal("", run.log());
            }
        }
    }
}
