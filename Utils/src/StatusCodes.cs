namespace Utils
{
    public class StatusCodes
    {
        /// <summary>
        /// Status of a message and, after Analyze, of the whole test.
        /// </summary>
        public enum _PT_STATUS
        {
            PASS,
            WARNING,
            FAIL
        }
    }
}
