/*
 * Wraps the native tag-list library in static calls that take and return CASTAGLIST handles.
 * Strings are sent as UTF-8 bytes and numbers as their decimal text, and the Get calls turn the
 * bytes back, so GetTagNumber reparses text and falls back to a default. A list comes from New and
 * goes back through Delete, a section opened with BeginSection is closed with EndSection, and
 * StartUp and ShutDown load and free a library by name around this use.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using FB_ENUMS;

namespace TalriVia
{
    /// <summary>
    /// Tag lists of CASTaglist.dll. Every value travels as bytes, numbers as their decimal text; the
    /// Get calls look at the list's own level, not inside its sections.
    /// </summary>
    static class CAS
    {
        /// <summary>
        /// Handle from NativeLibrary.Load; IntPtr.Zero means nothing is loaded, which ShutDown
        /// checks, so calling ShutDown twice or without StartUp does nothing.
        /// </summary>
        static IntPtr taglist_library;

        [DllImport("CASTaglist.dll")]
        static extern IntPtr tlNew();

        [DllImport("CASTaglist.dll")]
        static extern void tlDelete(IntPtr tl);

        [DllImport("CASTaglist.dll")]
        static extern void tlAddTag(
            IntPtr tl,
            [In] [MarshalAs(UnmanagedType.U4)] uint tag,
            [In] byte[] value,
            int length);

        [DllImport("CASTaglist.dll")]
        static extern IntPtr tlBeginSection(
            IntPtr tl,
            [In] [MarshalAs(UnmanagedType.U4)] uint tag,
            int index);

        [DllImport("CASTaglist.dll")]
        static extern void tlEndSection(IntPtr section);

        [DllImport("CASTaglist.dll")]
        static extern IntPtr tlGetSection(
            IntPtr tl,
            int index,
            [In] [MarshalAs(UnmanagedType.U4)] uint tag);

        [DllImport("CASTaglist.dll")]
        static extern IntPtr tlGetTag(
            IntPtr tl,
            [In] [MarshalAs(UnmanagedType.U4)] uint tag,
            int index,
            out int length);

        [DllImport("CASTaglist.dll")]
        static extern IntPtr tlDump(IntPtr tl);

        public static void StartUp(string dll_name)
        {
            // NativeLibrary.Load throws when the library cannot be found or loaded, so a failure
            // surfaces here and not at the first tag call.
            taglist_library = NativeLibrary.Load(dll_name, typeof(CAS).Assembly, null);
        }

        public static void ShutDown()
        {
            if (taglist_library != IntPtr.Zero)
            {
                NativeLibrary.Free(taglist_library);
                // Reset so that a second ShutDown does not free the same handle again.
                taglist_library = IntPtr.Zero;
            }
        }

        public static CASTAGLIST New()
        {
            return new CASTAGLIST(tlNew());
        }

        public static void Delete(CASTAGLIST tl)
        {
            tlDelete(tl.m_Tl);
            // The wrapper stops holding the freed handle, so it cannot be passed to tlDelete a
            // second time as a live pointer.
            tl.m_Tl = IntPtr.Zero;
        }

        public static void AddTag(CASTAGLIST tl, int tag)
        {
            // A tag with no value goes out as a null array and a length of 0.
            tlAddTag(tl.m_Tl, (uint)tag, null, 0);
        }

        public static void AddTag(CASTAGLIST tl, int tag, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The length is the UTF-8 byte count, not the character count: "é" is one char but two
            // bytes.
            tlAddTag(tl.m_Tl, (uint)tag, bytes, bytes.Length);
        }

        public static void AddTag(CASTAGLIST tl, int tag, int value)
        {
            AddTag(tl, tag, value.ToString());
        }

        public static void AddTag(CASTAGLIST tl, string tag_name)
        {
            // Enum.Parse matches CPS_TAG names exactly, so "CPS_STATUS" gives 10, and an unknown
            // name throws ArgumentException.
            AddTag(tl, (int)Enum.Parse<CPS_TAG>(tag_name));
        }

        /// <summary>
        /// Starts a section of tag in tl, filled by AddTag on the list returned until EndSection.
        /// Sections are started in order, so index is the number of earlier sections of that tag.
        /// </summary>
        public static CASTAGLIST BeginSection(CASTAGLIST tl, int tag, int index)
        {
            return new CASTAGLIST(tlBeginSection(tl.m_Tl, (uint)tag, index));
        }

        public static void EndSection(CASTAGLIST section)
        {
            tlEndSection(section.m_Tl);
        }

        /// <summary>
        /// A copy of the index-th section of tag, which the caller deletes; null when there is none.
        /// </summary>
        public static CASTAGLIST GetSection(CASTAGLIST tl, int index, int tag)
        {
            IntPtr section = tlGetSection(tl.m_Tl, index, (uint)tag);
            // A zero pointer from the library means no such section, and becomes null rather than
            // a wrapper around a zero handle.
            return (section == IntPtr.Zero) ? null : new CASTAGLIST(section);
        }

        public static string GetTag(CASTAGLIST tl, int tag, int index)
        {
            byte[] bytes = GetByteBlockTag(tl, tag, index);
            // An absent tag stays null instead of becoming an empty string, so callers can tell
            // "missing" from "empty".
            return (bytes == null) ? null : Encoding.UTF8.GetString(bytes);
        }

        public static int GetTagNumber(CASTAGLIST tl, int tag, int index, int default_value)
        {
            int number;
            // A missing tag gives null, which TryParse rejects, as it rejects text like "abc" or
            // "99999999999"; each of these returns default_value.
            return int.TryParse(GetTag(tl, tag, index), out number) ? number : default_value;
        }

        public static byte[] GetByteBlockTag(CASTAGLIST tl, int tag, int index)
        {
            int length;
            // length is only read once the pointer is known to be non-zero.
            IntPtr value = tlGetTag(tl.m_Tl, (uint)tag, index, out length);
            if (value == IntPtr.Zero)
            {
                return null;
            }

            byte[] bytes = new byte[length];
            // The bytes are copied into a managed array, so the result does not depend on the
            // native buffer afterwards.
            Marshal.Copy(value, bytes, 0, length);
            return bytes;
        }

        public static string DumpTagListToString(CASTAGLIST tl)
        {
            return Marshal.PtrToStringUTF8(tlDump(tl.m_Tl));
        }
    }
}
