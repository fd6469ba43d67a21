/*
 * Integration tests for the upload schedule manager against a live PostgreSQL database, with 144
 * ten-minute slots per day. The constructor pins the current slot, and every SQL helper binds that
 * slot, today's date and the test's token. The tests seed org, client, reservation and time_slot
 * rows, call the manager, then check both the returned actions and the rows the manager wrote.
 * Because xUnit builds a new instance for each test, each test gets its own GUID token and its own
 * pinned slot.
 */
#region Using Directives

using System;
using System.Configuration;
using System.Threading;
using Encore.BL.ScheduleMgmt;
using Encore.DataContainers.Security;
using Npgsql;
using RI.Encore.Web.Containers.ScheduleMgmt;
using Xunit;
using Action = RI.Encore.Web.Containers.ScheduleMgmt.Action;

#endregion Using Directives

namespace Encore.Tests
{
    /// <summary>
    /// Runs the manager through Factory() against the database that db.sh makes; each test adds its own client.
    /// </summary>
    public class UploadScheduleManagerTests
    {
        #region Constructors

        /// <summary>
        /// With 144 slots, each slot is 10 minutes long.
        /// </summary>
        public UploadScheduleManagerTests()
        {
            // Keeps the slot from changing under a test.
            var left = ScheduleTime.DateTimeToTimeSlot(144, DateTime.UtcNow).MillisecondsLeftInTimeSlot();
            // If fewer than 5 seconds remain in the slot, the test sleeps past the boundary plus
            // 100 ms. That way `now` names a slot that will not end during the test's first few
            // seconds.
            if (left < 5000)
                Thread.Sleep(left + 100);
            now = ScheduleTime.DateTimeToTimeSlot(144, DateTime.UtcNow);
        }

        #endregion Constructors

        #region Tests

        [Fact]
        public void ThrottlingOffAnswersWithoutTheDatabase()
        {
            // This writes to the executable's config file. The finally block restores "true" so
            // that later tests run with throttling on.
            SetThrottling("false");
            try
            {
                var manager = UploadScheduleManager.Factory();
                // The token has no client row here, so these expected answers cannot come from any
                // stored data.
                Assert.Equal(Action.UploadFile, manager.MakeClientUploadReservation(token, "m").Response);
                Assert.True(manager.DoesClientHaveExistingReservation(token, out _));
                Assert.True(manager.TryToInsertComplianceImportJob(token, 1, out var response));
                Assert.Equal(Action.None, response.Response);
            }
            finally
            {
                SetThrottling("true");
            }
        }

        [Fact]
        public void ReservationInAFreeCurrentSlotUploadsNow()
        {
            // The upload window runs from yesterday to tomorrow, so it includes today.
            AddClient(-1, 1);
            // The current slot gets capacity 10 with none reserved.
            SetSlot(now, 0);
            var reservation = UploadScheduleManager.Factory().MakeClientUploadReservation(token, "m");
            Assert.Equal(Action.UploadFile, reservation.Response);
            // The test expects one unit reserved in the slot and one allocated to the client.
            Assert.Equal(1, Sql("SELECT reserved FROM time_slot WHERE slot_date = @today AND time_slot = @slot"));
            Assert.Equal(1, Sql("SELECT allocated FROM reservation WHERE auth_token = @token"));
        }

        [Fact]
        public void FullCurrentSlotWaitsForTheNextUnlessTheMachineHasHighPriorityJobs()
        {
            AddClient(-1, 1);
            // Reserved 10 equals capacity 10, so the current slot is full. The next slot, which
            // may fall on the next day, is left empty.
            SetSlot(now, 10);
            SetSlot(ScheduleTime.DateTimeToTimeSlot(144, DateTime.UtcNow.AddMinutes(10)), 0);
            var reservation = UploadScheduleManager.Factory().MakeClientUploadReservation(token, "m");
            Assert.Equal(Action.AttemptReservation, reservation.Response);
            // The upper bound of 600000 ms is one 10-minute slot.
            Assert.InRange(reservation.WhenInMilliseconds, 1, 600000);

            // Clearing the queue leaves the token's job as the only and oldest one. The token
            // value is also passed as the machine ID below.
            Sql("DELETE FROM high_priority_job; INSERT INTO high_priority_job (machine_id) VALUES (@token)");
            reservation = UploadScheduleManager.Factory().MakeClientUploadReservation(token, token.Value);
            Assert.Equal(Action.UploadFile, reservation.Response);
        }

        [Fact]
        public void ReservationOutOfTheOrgsUploadDatesIsNull()
        {
            // A window of -3 to -2 days ends before today.
            AddClient(-3, -2);
            Assert.Null(UploadScheduleManager.Factory().MakeClientUploadReservation(token, "m"));
        }

        [Fact]
        public void ExistingReservationIsFoundTodayOrTomorrow()
        {
            AddClient(-1, 1);
            var manager = UploadScheduleManager.Factory();
            Assert.False(manager.DoesClientHaveExistingReservation(token, out _));

            // The reservation is in today's current slot, so its start lies up to 10 minutes in
            // the past.
            AddReservation(0, now.TimeSlot, 1, 0);
            Assert.True(manager.DoesClientHaveExistingReservation(token, out var ms));
            Assert.InRange(ms, -600000, 0);

            // Marking today's reservation as fully used leaves only tomorrow's slot 5, which
            // starts 5 × 10 = 50 minutes after midnight.
            Sql("UPDATE reservation SET used = 1 WHERE auth_token = @token");
            AddReservation(1, 5, 1, 0);
            Assert.True(manager.DoesClientHaveExistingReservation(token, out ms));
            // The 1-second tolerance allows for int truncation and for the time that passes
            // between the two clock reads.
            Assert.InRange(ms - (now.Date.AddDays(1).AddMinutes(50) - DateTime.UtcNow).TotalMilliseconds, -1000, 0);
        }

        [Fact]
        public void UploadThatLeavesAllocationMayReserveAgainSoon()
        {
            AddClient(-1, 1);
            // Allocated 600000 with used 0 leaves plenty of room after one upload.
            AddReservation(0, now.TimeSlot, 600000, 0);
            Assert.True(UploadScheduleManager.Factory().TryToInsertComplianceImportJob(token, 1234, out var response));
            Assert.Equal(Action.AttemptReservation, response.Response);
            Assert.Equal(1, response.WhenInMilliseconds);
            // The test expects used to rise by 1 while the size of 1234 is stored in
            // size_in_bytes.
            Assert.Equal(1, Sql("SELECT used FROM reservation WHERE auth_token = @token"));
            Assert.Equal(1234, Sql("SELECT size_in_bytes FROM compliance_import_job WHERE auth_token = @token"));
        }

        [Fact]
        public void UploadThatUsesTheLastAllocationCannotReserve()
        {
            AddClient(-1, 1);
            // Allocated 1 means a single upload uses up the whole reservation.
            AddReservation(0, now.TimeSlot, 1, 0);
            var manager = UploadScheduleManager.Factory();
            Assert.True(manager.TryToInsertComplianceImportJob(token, 1, out var response));
            Assert.Equal(Action.CannotReserve, response.Response);
            Assert.Equal(1, Sql("SELECT used FROM reservation WHERE auth_token = @token"));

            // A second upload must be refused without adding a job row. count(*) is bigint, so the
            // test compares against 1L.
            Assert.False(manager.TryToInsertComplianceImportJob(token, 1, out response));
            Assert.Equal(1L, Sql("SELECT count(*) FROM compliance_import_job WHERE auth_token = @token"));
        }

        #endregion Tests

        #region Private Methods

        private static void SetThrottling(string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The test throws if the config has no BWThrottleEnable entry. RefreshSection makes
            // the next appSettings read in this process reload from the file.
            config.AppSettings.Settings["BWThrottleEnable"].Value = value;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// A client of an org in UTC that may upload from fromDays to toDays days from today.
        /// </summary>
        private void AddClient(int fromDays, int toDays)
        {
            // currval returns the org id just inserted on this same connection. PostgreSQL's date
            // plus integer adds that many days to today.
            Sql("INSERT INTO org (time_zone, upload_from, upload_to) VALUES ('UTC', @today + @from, @today + @to); " +
                "INSERT INTO client VALUES (@token, currval('org_org_id_seq'))", ("from", fromDays), ("to", toDays));
        }

        private void AddReservation(int days, int timeSlot, int allocated, int used)
        {
            // Values are positional: token, date, slot, allocated and used.
            Sql("INSERT INTO reservation VALUES (@token, @today + @days, @timeSlot, @allocated, @used)",
                ("days", days), ("timeSlot", timeSlot), ("allocated", allocated), ("used", used));
        }

        private void SetSlot(ScheduleTime slot, int reserved)
        {
            // This is an upsert. Capacity is always set to 10, and only the reserved count varies
            // between calls.
            Sql("INSERT INTO time_slot VALUES (@date, @timeSlot, 10, @reserved) ON CONFLICT (slot_date, time_slot) " +
                "DO UPDATE SET capacity = 10, reserved = @reserved",
                ("date", DateOnly.FromDateTime(slot.Date)), ("timeSlot", slot.TimeSlot), ("reserved", reserved));
        }

        private object Sql(string sql, params (string, object)[] values)
        {
            using (var conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["UploadSchedule"].ConnectionString))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("token", token.Value);
                cmd.Parameters.AddWithValue("today", DateOnly.FromDateTime(now.Date));
                cmd.Parameters.AddWithValue("slot", now.TimeSlot);
                foreach (var (name, value) in values)
                    cmd.Parameters.AddWithValue(name, value);
                return cmd.ExecuteScalar();
            }
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// A fresh GUID per test instance keeps one test's rows out of another's queries.
        /// </summary>
        private readonly AuthToken token = new AuthToken { Value = Guid.NewGuid().ToString() };
        private readonly ScheduleTime now;

        #endregion Private Fields
    }
}
