/*
 * Hosts FAX_PROCESSOR as a console process, exiting 0 after a signal-driven stop and 1 when start
 * reports an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalriVia
{
    /// <summary>
    /// The console start of the service: runs FAX_PROCESSOR until Ctrl+C or SIGTERM.
    /// </summary>
    class PROGRAM
    {
        static int Main()
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting Cancel keeps the runtime from ending the process at once, so Main leaves the
            // using block and disposes the processor.
            Action<PosixSignalContext> on_signal = context => { context.Cancel = true; stop.Set(); };

            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, on_signal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, on_signal))
            using (FAX_PROCESSOR fax_processor = new FAX_PROCESSOR())
            {
                if (fax_processor.start() != null)
                {
                    return 1;
                }
                stop.WaitOne();
            }
            return 0;
        }
    }
}
