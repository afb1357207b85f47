namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The owner of a device's lists, handed in by the caller.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
