namespace DBLib.Errors
{
    /// <summary>
    /// Return codes of the DBLib access functions.
    /// </summary>
    public static class ErrorCode
    {
        public const int ALL_OK = 0;
    }
}
