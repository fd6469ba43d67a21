#region Using Directives

using System.Collections.Generic;

#endregion Using Directives

namespace Encore.DataContainers.SqlContainers
{
    /// <summary>
    /// One client's reservations on one date, by time slot.
    /// </summary>
    public class ClientScheduleReservations : Dictionary<int, TimeSlotValue>
    {
        #region Public Methods

        /// <summary>
        /// Returns false both for a slot with no entry and for one where Used has reached
        /// Allocated; for example, Allocated 2 with Used 1 gives true.
        /// </summary>
        public bool TimeSlotExistsAndIsNotFull(int timeSlot)
        {
            TimeSlotValue value;
            return TryGetValue(timeSlot, out value) && value.Used < value.Allocated;
        }

        /// <summary>
        /// The parameter is ref so that, when the slot has no entry, the caller's value is left
        /// exactly as it was passed.
        /// </summary>
        public void GetTimeSlotValue(int timeSlot, ref TimeSlotValue value)
        {
            TimeSlotValue found;
            if (TryGetValue(timeSlot, out found))
                value = found;
        }

        #endregion Public Methods
    }
}
