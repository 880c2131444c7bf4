namespace TorvaVex.Functions
{
    /// <summary>Riding mode as the controller reports it (Ananda debug byte 4; Bafang name letter C/S/D).</summary>
    public enum RidingSetting
    {
        Control = 1,
        Standard = 2,
        Dynamic = 3
    }
}
