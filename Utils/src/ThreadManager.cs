using System;

namespace Utils
{
    public static class ThreadManager
    {
        public enum AllowedUsage
        {
            InstanceSafe
        }

        /// <summary>
        /// Documents how a class may be shared between threads.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class ThreadSafeAttribute : Attribute
        {
            public ThreadSafeAttribute(AllowedUsage usage)
            {
            }
        }
    }
}
