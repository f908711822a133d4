using System;

namespace Engine.Util
{
    public static class Error
    {
        /// <summary>
        /// Writes a warning to standard error and carries on.
        /// </summary>
        public static void LogWarning(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }
    }
}
