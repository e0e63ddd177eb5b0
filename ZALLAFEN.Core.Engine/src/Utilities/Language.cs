using System;

namespace ZALLAFEN.Core.Engine.Utilities
{
    /// <summary>
    /// Turns enum values into their numbers and back.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// The number of an enum value, such as 2 for PastelDataType.Project.
        /// </summary>
        public static int GetEnumInt<T>(T value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// The enum value of a number.
        /// </summary>
        public static T GetEnum<T>(int value)
        {
            return (T)Enum.ToObject(typeof(T), value);
        }
    }
}
