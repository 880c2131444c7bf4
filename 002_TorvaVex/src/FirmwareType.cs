namespace TorvaVex
{
    /// <summary>
    /// The kinds of file kept in PROGFILES. The member name is stored in PROGFILES.FIRMWARETYPE.
    /// </summary>
    public enum FirmwareType
    {
        EN,
        Battery,
        Control,
        Display,
        ControlMode,
        StandardMode,
        DynamicMode,
        AnandaControl
    }
}
