namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    /// <summary>
    /// This enum is used to flag what type of hardware information is 
    /// present within the boundary information
    /// </summary>
    public enum BoundaryHardwareInformation
    {
        /// <summary>
        /// None is zero, so an unassigned field of this type reads as no hardware information.
        /// </summary>
        None = 0,
        Devices = 1,
        Models = 2
    }
}
