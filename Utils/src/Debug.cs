namespace Utils
{
    public static class Debug
    {
        /// <summary>
        /// Thresholds compared with ConfGeneral.DebugLevel. DEBUG is the level at which register
        /// accesses are logged.
        /// </summary>
        public enum DebugLevel : uint
        {
            DEBUG = 2
        }
    }
}
