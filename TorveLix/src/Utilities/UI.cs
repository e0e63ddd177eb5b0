using System;

namespace TorveLix.Utilities
{
    /// <summary>
    /// Console texts shown to the user.
    /// </summary>
    public static class UI
    {
        /// <summary>
        /// The text printed for a failed option: the given message and the exception's message.
        /// </summary>
        public static string GetError(string message, Exception e)
        {
            return message + ": " + e.Message;
        }
    }
}
