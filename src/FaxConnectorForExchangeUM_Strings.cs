namespace FB_ENUMS
{
    /// <summary>
    /// Names of the strings in the FaxConnectorForExchangeUM_Strings resources.
    /// </summary>
    public enum FaxConnectorForExchangeUM_Strings
    {
        FaxConnectorForExchangeUM_DefaultSubject,
        FaxConnectorForExchangeUM_DefaultBodyText,
        FaxConnectorForExchangeUM_FallbackBodyText1,
        FaxConnectorForExchangeUM_FallbackBodyText2
    }
}
