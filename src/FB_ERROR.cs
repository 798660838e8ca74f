/*
 * Builds an error text by filling the numbered message's brief format string with args.
 */
using FB_ENUMS;

namespace TalriVia
{
    class FB_ERROR
    {
        public string error_message;

        public FB_ERROR(UM_FAX_PROCESSOR_MSG_CLASS msg_class, object[] args)
        {
            error_message = string.Format(FB_MSG.get_brief_msg_string((uint)msg_class), args);
        }
    }
}
