#region Using Directives

using System;
using System.Configuration;
using Encore.BL;
using Encore.DAL.Interface;
using Encore.DataContainers.Security;
using Encore.DataContainers.SqlContainers;
using Encore.DI;
using RI.Encore.Web.Containers.ScheduleMgmt;
using Action = RI.Encore.Web.Containers.ScheduleMgmt.Action;

#endregion Using Directives

namespace Encore.BL.ScheduleMgmt
{
    public class UploadScheduleManager
    {
        #region Constructors

        private UploadScheduleManager()
        {
            bool bool1;
            // A missing or unparsable value keeps the field default (enabled = true); only "true"
            // or "false" as bool.TryParse accepts them change it.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BWThrottleEnable"]))
                if (bool.TryParse(ConfigurationManager.AppSettings["BWThrottleEnable"], out bool1))
                    enabled = bool1;
            int int1;
            // A missing or unparsable value keeps the default of 10.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["maxNumberOfHighPriorityJobs"]))
                if (int.TryParse(ConfigurationManager.AppSettings["maxNumberOfHighPriorityJobs"], out int1))
                    maxNumberOfHighPriorityJobs = int1;
            // The data access object is resolved by name from the DI container each time an
            // instance is built.
            uploadSchMgrDA =
                (IUploadScheduleManagerDataAccess)DIContext.GetObject("UploadScheduleManagerDataAccess");
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Each call builds a fresh instance, so configuration is read again on every call.
        /// </summary>
        public static UploadScheduleManager Factory()
        {
            return new UploadScheduleManager();
        }

        #endregion Public Methods

        #region Private Methods

        private bool FindNewReservationSlot(AuthToken authToken, string machineID, DateTime start,
            out UploadResponse reservation)
        {
            var ret = true;
            var slotToReserve = 0;
            var dateToReserveFor = DateTime.MinValue;
            reservation = null;

            // Queried before the slot search because the stored procedure takes the flag as an
            // input.
            var hasHighPriorityJobs = uploadSchMgrDA.HasHighPriorityJobsToDo(maxNumberOfHighPriorityJobs, machineID);

            //  First we find a time slot to make the 'reservation' using a stored proc - This stored
            //  proc finds the earliest possible slot w/ enough bandwidth and in which the user is
            //  able to upload (based on the timezone of their org, and the allowed upload date range
            //  of their org)...  It also 'creates' a new time slot if a particular day is out of slots
            try
            {
                var st1 = ScheduleTime.DateTimeToTimeSlot(TIME_SLOTS_PER_DAY, start);
                uploadSchMgrDA.FindReservationSlot(authToken.Value, hasHighPriorityJobs, st1.TimeSlot, st1.Date,
                    ref slotToReserve, ref dateToReserveFor);

                //  Once we determine the slot to reserve, we then determine how long this time
                //  slot is from the current date-time, and hence what action the uploader should take
                var st2 = new ScheduleTime(TIME_SLOTS_PER_DAY, dateToReserveFor, slotToReserve, 0);
                var ms = st2.DetermineMillisecondsFromNow();

                // A slot that has already started, or the current slot itself, gives zero or a
                // negative wait, so the client uploads at once.
                if (ms <= 0)
                    reservation = new UploadResponse(Action.UploadFile, 0);
                else
                    reservation = new UploadResponse(Action.AttemptReservation, ms);
            }
            catch (Exception e)
            {
                // Any failure leaves reservation null, and that null is what
                // MakeClientUploadReservation returns.
                ret = false;
            }

            return ret;
        }

        private int DoesClientOwnReservationInCurrentTimeSlot(AuthToken authToken,
            out TimeSlotValue ts)
        {
            ts = null;
            var ret = -1;
            var now = DateTime.UtcNow;
            try
            {
                var csr = uploadSchMgrDA.GetClientReservations(authToken.Value, now.Date);

                // The slot is worked out from UTC, matching the UTC date passed to
                // GetClientReservations.
                var st = ScheduleTime.DateTimeToTimeSlot(TIME_SLOTS_PER_DAY, now);

                if (csr.TimeSlotExistsAndIsNotFull(st.TimeSlot))
                {
                    ret = st.TimeSlot;
                    csr.GetTimeSlotValue(st.TimeSlot, ref ts);
                }
            }
            catch (Exception e)
            {
                ret = -1;
            }
            return ret;
        }

        public UploadResponse MakeClientUploadReservation(AuthToken authToken, string machineID)
        {
            //  initialize to an invalid response
            var reservation = new UploadResponse(Action.None, 0);

            if (!enabled)
            {
                // With throttling off there is no booking and the client uploads straight away.
                reservation = new UploadResponse(Action.UploadFile, 0);
                return reservation;
            }

            var now = DateTime.UtcNow;
            //  Attempt to find a new reservation slot for the client, starting at the current time
            FindNewReservationSlot(authToken, machineID, now, out reservation);
            return reservation;
        }

        public bool DoesClientHaveExistingReservation(AuthToken authToken, out int millisecondsUntilReservationStart)
        {
            millisecondsUntilReservationStart = 0;
            // With throttling off every client counts as holding a reservation that starts now.
            if (!enabled)
                return true;
            try
            {
                //  starting with today, check for a valid slot that's non-full... Go through the
                //  end of today, and then through all possible slots on tomorrow...
                var st = ScheduleTime.DateTimeToTimeSlot(TIME_SLOTS_PER_DAY, DateTime.UtcNow);
                //  2 times because we'll search until the end of today, and then follow through to tomorrow's
                //  possible time slots...
                for (var d = 0; d <= 1; d++)
                {
                    // Reservations are fetched per date, so tomorrow's slots need a second query
                    // after IncrementDate.
                    var csr = uploadSchMgrDA.GetClientReservations(authToken.Value, st.Date);

                    //  if we have a valid non-full reservation, update our reservation info -
                    //  which will send the client on the way...
                    for (var i = st.TimeSlot; i < TIME_SLOTS_PER_DAY; i++)
                        if (csr.TimeSlotExistsAndIsNotFull(i))
                        {
                            // st is reused as the match, so the wait is measured to the start of
                            // the slot found, which may be tomorrow.
                            st.TimeSlot = i;
                            millisecondsUntilReservationStart = st.DetermineMillisecondsFromNow();
                            return true;
                        }

                    //  if nothing found for today... move on to tomorrow
                    st.IncrementDate();
                }
                // No open slot was found in the rest of today or anywhere tomorrow.
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool TryToInsertComplianceImportJob(AuthToken authToken, int sizeInBytes, out UploadResponse uploadResponse)
        {
            //  start w/ a response that says that the client can go ahead and upload the file
            uploadResponse = new UploadResponse(Action.None, 0);

            // With throttling off the response stays Action.None and nothing is recorded.
            if (!enabled)
                return true;

            //  when we start the upload, we insert the compliance import job... Find out if the client
            //  had a reservation in the current time slot and retrieve the value if it exists
            TimeSlotValue tsValue;
            // A negative result means either the lookup threw or the current slot is missing or
            // full; in both cases no usage is recorded and the caller gets false.
            var currentTimeSlot = DoesClientOwnReservationInCurrentTimeSlot(authToken, out tsValue);
            if (currentTimeSlot < 0)
                return false;

            try
            {
                //  currentTimeSlot >= 0, meaning we either have no reservations in the current
                //  time slot, or we do, but only because we converted one...  so upload usage
                //  in both cases...

                //  We always insert the record - used to calculate stats even for branches with
                //  no quotas
                var now = DateTime.UtcNow;
                // Usage is recorded before the allocation is checked, so an upload that uses up
                // the last allocation is still counted.
                uploadSchMgrDA.RecordReservationUsage(authToken.Value, currentTimeSlot,
                    1, ScheduleTime.TimeSlotToDateTime(TIME_SLOTS_PER_DAY, now.Date, currentTimeSlot), now, sizeInBytes);

                //  tsValue could be null if it's an OrgInitialSettings,
                //  or we could have not found a record because we converted one...
                if (tsValue != null)
                    if (tsValue.Allocated > 0)
                    {
                        //  ok, we have a reservation that was not converted by some other thread,
                        //  therefore, we can increment usage by 1 as no other thread has done
                        //  that by stealing the usage from us because of a converted reservation
                        tsValue.Used += 1;

                        //  if we've reached our allocated, claim no reservation, and return a flag
                        //  that says can't reserve...
                        if (tsValue.Used >= tsValue.Allocated)
                        {
                            // Used has just reached the allocation; the increment lives only on
                            // this in-memory value, so the stored count changes only through
                            // RecordReservationUsage.
                            uploadResponse.Response = Action.CannotReserve;
                        }
                        else
                        {
                            //  if we haven't used our allocated... then we know that the next
                            //  reservation should be within duration/allocated amount of time
                            var st = new ScheduleTime(TIME_SLOTS_PER_DAY, now.Date, currentTimeSlot, 0);
                            // 600,000 ms split evenly over the allocation; with Allocated = 4 each
                            // reservation gets 150,000 ms (2.5 minutes). Allocated is above zero
                            // here, so the division cannot fail.
                            var singleReservationInMs = MILLISECONDS_PER_SLOT/tsValue.Allocated;

                            //  if there's time left in this time slot for another reservation, then
                            //  we just return the time until the next reservation should be made...
                            if (st.MillisecondsLeftInTimeSlot() >= singleReservationInMs)
                            {
                                uploadResponse.Response = Action.AttemptReservation;
                                //  tell the client when they can try again, although they have a lowered chance of success...
                                uploadResponse.WhenInMilliseconds = singleReservationInMs;
                            }
                            else
                            {
                                //  if no more time is left, then we know we're at the reservation limit for this time slot
                                uploadResponse.Response = Action.CannotReserve;
                            }
                        }
                    }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// 144 slots of 10 minutes cover the 1440 minutes of a day; these constants must stay
        /// consistent with one another.
        /// </summary>
        private const int TIME_SLOTS_PER_DAY = 144;
        private const int MINUTES_PER_DAY = 1440;
        private const int MINUTES_PER_SLOT = 10;
        /// <summary>
        /// 10 minutes × 60 s × 1000 ms = 600,000 ms per slot.
        /// </summary>
        private const int MILLISECONDS_PER_SLOT = 10*60*1000;

        private IUploadScheduleManagerDataAccess uploadSchMgrDA;
        private int maxNumberOfHighPriorityJobs = 10;
        private readonly bool enabled = true;

        #endregion Private Fields
    }
}
