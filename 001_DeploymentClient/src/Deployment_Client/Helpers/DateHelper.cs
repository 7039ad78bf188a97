/*
 * Returns the span from start to end in fractional minutes; it is negative when end is earlier.
 */
using System;

namespace Deployment_Client.Helpers
{
    internal static class DateHelper
    {
        internal static double GetMinutesBetweenDates(DateTime start, DateTime end)
        {
            return (end - start).TotalMinutes;
        }
    }
}
