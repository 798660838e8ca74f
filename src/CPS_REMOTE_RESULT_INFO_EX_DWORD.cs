namespace FB_ENUMS
{
    /// <summary>
    /// Fax completion codes that the connector sets itself.
    /// </summary>
    public enum CPS_REMOTE_RESULT_INFO_EX_DWORD
    {
        CRRIE_FAX_ERROR_IN_FILE_SAVE = 29301
    }
}
