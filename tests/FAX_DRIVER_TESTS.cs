/*
 * Checks that the connector writes one log entry per fax in the receiving state, even while it
 * keeps seeing that fax, and that a second fax from another sender gets its own single entry.
 */
using System.Threading;
using Xunit;

namespace TalriVia
{
    public class FAX_DRIVER_TESTS
    {
        [Fact]
        public void logs_each_fax_being_received_once()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.fax("receiving", 7, "CPS_SENDER_NAME=Alice");
                run.start();
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Receiving a fax, Alice"), 20, "Alice");
                Thread.Sleep(6000);  // more passes over the same fax

                run.fax("receiving", 8, "CPS_SENDER_NAME=Bob");
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Receiving a fax, Bob"), 20, "Bob");
                Thread.Sleep(6000);
                run.stop();

                // There must be exactly one entry for each sender, despite the pauses that let
                // each fax be seen again.
                Assert.Equal(1, CONNECTOR_RUN.count(run.log(), "Receiving a fax, Alice"));
                Assert.Equal(1, CONNECTOR_RUN.count(run.log(), "Receiving a fax, Bob"));
            }
        }
    }
}
