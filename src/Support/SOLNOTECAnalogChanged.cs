namespace SOLNOTEC.Support
{
    /// <summary>
    /// Receives the latest analogue level from SOLNOTECAnalog.onAnalog
    /// </summary>
    /// <param name="value"></param>
    public delegate void SOLNOTECAnalogChanged(ushort value);
}
