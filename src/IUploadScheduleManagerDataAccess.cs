/*
 * Declares the storage operations the upload schedule relies on. They check a machine's
 * high-priority jobs, find a slot to reserve, read one client's reservations for a date and record
 * an upload against a slot.
 */
#region Using Directives

using System;
using Encore.DataContainers.SqlContainers;

#endregion Using Directives

namespace Encore.DAL.Interface
{
    public interface IUploadScheduleManagerDataAccess
    {
        bool HasHighPriorityJobsToDo(int maxNumberOfHighPriorityJobs, string machineID);

        /// <summary>
        /// The two ref parameters are results, and the implementation shown overwrites both without
        /// reading them.
        /// </summary>
        void FindReservationSlot(string authToken, bool hasHighPriorityJobs, int timeSlot, DateTime date,
            ref int timeSlotToReserve, ref DateTime dateToReserveFor);

        ClientScheduleReservations GetClientReservations(string authToken, DateTime date);

        /// <summary>
        /// usage is the amount added to the slot's used count, and sizeInBytes is stored separately
        /// with the job.
        /// </summary>
        void RecordReservationUsage(string authToken, int timeSlot, int usage, DateTime timeSlotStart,
            DateTime uploadTime, int sizeInBytes);
    }
}
