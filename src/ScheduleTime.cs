/*
 * Converts between clock times and numbered slots of equal length within a UTC day, and measures
 * how far a slot's start or end lies from the current time. DateTimeToTimeSlot builds a
 * ScheduleTime from a clock time, and TimeSlotToDateTime gives a slot's start. The instance
 * methods use these to count milliseconds against DateTime.UtcNow, so dates are treated as UTC.
 * IncrementDate moves an instance to the first slot of the next day.
 */
#region Using Directives

using System;

#endregion Using Directives

namespace Encore.BL.ScheduleMgmt
{
    /// <summary>
    /// A date and one of its time slots; a day holds timeSlotsPerDay slots of equal length.
    /// </summary>
    public class ScheduleTime
    {
        #region Constructors

        public ScheduleTime(int timeSlotsPerDay, DateTime date, int timeSlot, int milliseconds)
        {
            this.timeSlotsPerDay = timeSlotsPerDay;
            // Only the calendar date is kept, so any time of day passed in is dropped here.
            Date = date.Date;
            TimeSlot = timeSlot;
            this.milliseconds = milliseconds;
        }

        #endregion Constructors

        #region Public Properties

        public DateTime Date { get; private set; }
        public int TimeSlot { get; set; }

        #endregion Public Properties

        #region Public Methods

        public static ScheduleTime DateTimeToTimeSlot(int timeSlotsPerDay, DateTime dateTime)
        {
            // Integer division truncates toward the slot's start. With 144 slots each slot lasts
            // 10 minutes, so 14:37 is 877 minutes and falls in slot 87. A timeSlotsPerDay of zero
            // throws DivideByZeroException.
            var timeSlot = (int)(dateTime.TimeOfDay.Ticks / (TimeSpan.TicksPerDay / timeSlotsPerDay));
            return new ScheduleTime(timeSlotsPerDay, dateTime, timeSlot, 0);
        }

        public static DateTime TimeSlotToDateTime(int timeSlotsPerDay, DateTime date, int timeSlot)
        {
            // Slot 87 of 144 maps to 87 × 10 minutes, which is 14:30 on that date.
            return date.Date.AddTicks(timeSlot * (TimeSpan.TicksPerDay / timeSlotsPerDay));
        }

        public int DetermineMillisecondsFromNow()
        {
            // The stored milliseconds offset is added after the slot's start. The result is
            // negative once that moment has passed.
            var start = TimeSlotToDateTime(timeSlotsPerDay, Date, TimeSlot).AddMilliseconds(milliseconds);
            return (int)(start - DateTime.UtcNow).TotalMilliseconds;
        }

        public int MillisecondsLeftInTimeSlot()
        {
            // This uses the next slot's start as the end, so for the last slot of the day it gives
            // the following midnight. The milliseconds offset is not applied here.
            var end = TimeSlotToDateTime(timeSlotsPerDay, Date, TimeSlot + 1);
            return (int)(end - DateTime.UtcNow).TotalMilliseconds;
        }

        public void IncrementDate()
        {
            Date = Date.AddDays(1);
            TimeSlot = 0;
        }

        #endregion Public Methods

        #region Private Fields

        private readonly int timeSlotsPerDay;
        private readonly int milliseconds;

        #endregion Private Fields
    }
}
