namespace TorvaVex.Functions
{
    /// <summary>
    /// Text groups of the TRANSLATION table. The member name is stored in TEXTGROUP, and the
    /// translation page lists the groups by these names.
    /// </summary>
    public enum Tg
    {
        Common,
        CE_Errors,
        CE_UI,
        CE_UserControl,
        Login_UI,
        Port_UI,
        PSP_UI,
        CE_RerunDiagnosis,
        CE_ChoosedPackageNotBelongThisDevice,
        P_PleaseChooseTheRightPackage,
        P_WillBeIgnored,
        P_IgnoreChooseAnother,
        CE_Version,
        CE_VersionIdentify,
        CE_FirmwarePackageError,
        CE_DisToBootload
    }
}
