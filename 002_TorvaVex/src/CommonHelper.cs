namespace TorvaVex
{
    /// <summary>
    /// Shared helpers of the windows.
    /// </summary>
    public static partial class CommonHelper
    {
        /// <summary>
        /// Battery_Bind_State of a vehicle in the local store, stored as the int value.
        /// </summary>
        public enum VehicleBindingState
        {
            Bind,
            DisBind
        }
    }
}
