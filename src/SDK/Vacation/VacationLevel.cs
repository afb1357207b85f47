namespace SOLNOTEC.SDK.Vacation
{
    /// <summary>
    /// One light's level at a time of day, in seconds since midnight.
    /// </summary>
    public class VacationLevel
    {
        public int t { get; set; }
        public int id { get; set; }
        public int level { get; set; }
    }
}
