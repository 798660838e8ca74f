using System;

namespace TalriVia
{
    /// <summary>
    /// A tag list of CASTaglist.dll, by its native handle.
    /// </summary>
    class CASTAGLIST
    {
        public IntPtr m_Tl;

        public CASTAGLIST(IntPtr tl)
        {
            m_Tl = tl;
        }
    }
}
