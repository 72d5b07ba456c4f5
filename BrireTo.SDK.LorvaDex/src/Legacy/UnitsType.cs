namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Unit texts of SLM values.
    /// </summary>
    public static class UnitsType
    {
        public const string Unit_dB = "dB";
    }
}
