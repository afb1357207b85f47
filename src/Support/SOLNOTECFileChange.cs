namespace SOLNOTEC.Support
{
    /// <summary>
    /// What happened to a watched file - see SOLNOTECFileEvent.change
    /// </summary>
    public enum SOLNOTECFileChange
    {
        Created,
        Deleted,
        Changed,
        Renamed
    }
}
