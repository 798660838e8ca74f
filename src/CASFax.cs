/*
 * Wraps the native CASFax library behind one process-wide instance handle. Open stores the handle,
 * ProcessTaglist passes a taglist through it, and Close releases it, so calls should run in that
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
    class CASFAX
    {

        /// <summary>
        /// Shared by all calls; zero means not open.
        /// </summary>
        static IntPtr casfax_inst;

        [DllImport("CASFax.dll")]
        static extern IntPtr sdkOpen(
            [In] [MarshalAs(UnmanagedType.U4)] uint mode,
            [In] [MarshalAs(UnmanagedType.LPStr)] string dbg_file,
            [In] [MarshalAs(UnmanagedType.U4)] uint dbg_size);

        [DllImport("CASFax.dll")]
        static extern void sdkClose(IntPtr cas_instance);


        [DllImport("CASFax.dll")]
        static extern IntPtr sdkProcessTaglist(
            IntPtr cas_instance, 
            IntPtr taglist);

        public static bool Open(uint mode, string dbg_file, uint dbg_size)
        {
            // The handle is stored even when it is zero.
            if ((casfax_inst = sdkOpen(mode, dbg_file, dbg_size))
                    != IntPtr.Zero)
            {
                return true;
            }

            return false;
        }

        public static void Close()
        {
            if (casfax_inst != IntPtr.Zero)
            {
                sdkClose(casfax_inst);
                // Resetting makes a second Close do nothing.
                casfax_inst = IntPtr.Zero;
            }
        }

        public static CASTAGLIST ProcessTaglist(CASTAGLIST send_tl)
        {
            // The taglist's pointer is replaced by the native result, and the same object is
            // returned.
            send_tl.m_Tl = sdkProcessTaglist(casfax_inst, send_tl.m_Tl);
            return send_tl;
        }

    }
}
