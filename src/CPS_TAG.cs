namespace FB_ENUMS
{
    /// <summary>
    /// Tags of the fax driver's tag lists; the driver stand-in in stubs/ uses the same numbers.
    /// </summary>
    public enum CPS_TAG
    {
        SENDRECV_CMD = 1,
        SENDRECV_MSG_Q_ID = 2,
        SENDRECV_MSG_LIST = 3,
        GET_EXTENDED_MESSAGE_INFO = 4,
        CPS_COMMAND_DELETEFAXMESSAGE = 5,
        CPS_STATUS = 10,
        CPS_ERROR_STRING = 11,
        CPS_MESSAGE_COUNT = 12,
        CPS_MESSAGE_HANDLE = 13,
        CPS_MESSAGE_CONTENT_PART = 14,
        CPS_CURRENT_FILESPEC = 15,
        CPS_MESSAGE_CONTENT_DATA = 16,
        CPS_SENDER_NAME = 20,
        CPS_STATION = 21,
        CPS_REMOTE_CSID = 22,
        CPS_TIME = 23,
        CPS_BIT_RATE = 24,
        CPS_PAGE_COUNT = 25,
        CPS_LOCAL_TSI = 26,
        CPS_COMPLETION_CODE = 27,
        CPS_COMPLETION_STRING = 28
    }
}
