namespace FB_ENUMS
{
    /// <summary>
    /// Numbers of the connector's own messages in the message table (FB_MSG).
    /// </summary>
    public enum UM_FAX_PROCESSOR_MSG_CLASS
    {
        UmConfigInvalidKey = 1001,
        UmConfigMissingNode = 1002,
        UmConfigFileInvalid = 1003
    }
}
