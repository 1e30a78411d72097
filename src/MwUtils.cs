using System;

namespace MileTix
{
    /// <summary>
    /// Shared randomness for the voice controllers.
    /// </summary>
    public static class MwUtils
    {
        public static Random rand = new Random();

        /// <summary>
        /// Returns one element of the array, each equally likely.
        /// </summary>
        public static object RandomChoice(object[] array)
        {
            return array[rand.Next(array.Length)];
        }
    }
}
