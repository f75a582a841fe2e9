/*
 * Gives the seconds from now until a given time, negative once it has passed.
 */
using System;

namespace AllaVia
{
    public static class ExtentionMethods
    {
       public static double SecondsFromNow(this DateTime date)
        {
            // Both sides are compared in UTC, so local and UTC inputs mix correctly.
            return (date.ToUniversalTime() - DateTime.UtcNow).TotalSeconds;
        }
    }
}
