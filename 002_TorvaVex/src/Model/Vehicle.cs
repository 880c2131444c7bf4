namespace TorvaVex.Model
{
    /// <summary>
    /// A vehicle of the local store (table VEHICLE), known by its controller serial number.
    /// </summary>
    public class Vehicle
    {
        public string ControlSn { get; set; }
    }
}
