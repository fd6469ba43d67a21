/*
 * Implements the schedule storage on PostgreSQL through Npgsql. Each method opens its own
 * connection from the "UploadSchedule" connection string and disposes it before returning. It
 * reads the high-priority job queue and a client's reservation rows, delegates slot selection to
 * the find_reservation_slot routine, and records an upload by inserting a job and raising the
 * reservation's used count. Dates go to the database as DateOnly, so any time of day is dropped
 * before it reaches a date column.
 */
#region Using Directives

using System;
using System.Configuration;
using System.Data;
using Encore.DAL.Interface;
using Encore.DataContainers.SqlContainers;
using Npgsql;

#endregion Using Directives

namespace Encore.DAL
{
    /// <summary>
    /// The schedule's data access over PostgreSQL (src/schema.sql), a connection per call.
    /// </summary>
    public class UploadScheduleManagerDataAccess : IUploadScheduleManagerDataAccess
    {
        #region Public Methods

        /// <summary>
        /// The result is true only when machineID is among the maxNumberOfHighPriorityJobs oldest
        /// queued jobs, ordered by queued_at and then id. With max 1, a machine whose only job is
        /// second in the queue gets false. With max 0 the subquery is empty, so the result is
        /// false.
        /// </summary>
        public bool HasHighPriorityJobsToDo(int maxNumberOfHighPriorityJobs, string machineID)
        {
            using (var conn = Open())
            using (var cmd = new NpgsqlCommand(
                "SELECT EXISTS (SELECT 1 FROM (SELECT machine_id FROM high_priority_job ORDER BY queued_at, id " +
                "LIMIT @max) oldest WHERE machine_id = @machine)", conn))
            {
                cmd.Parameters.AddWithValue("max", maxNumberOfHighPriorityJobs);
                cmd.Parameters.AddWithValue("machine", machineID);
                // EXISTS always yields exactly one boolean row, so ExecuteScalar returns a bool
                // here rather than null.
                return (bool)cmd.ExecuteScalar();
            }
        }

        public void FindReservationSlot(string authToken, bool hasHighPriorityJobs, int timeSlot, DateTime date,
            ref int timeSlotToReserve, ref DateTime dateToReserveFor)
        {
            using (var conn = Open())
            using (var cmd = new NpgsqlCommand("find_reservation_slot", conn))
            {
                // The routine is called as a stored procedure, and its two results come back
                // through the output parameters added below.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("p_auth_token", authToken);
                cmd.Parameters.AddWithValue("p_has_high_priority_jobs", hasHighPriorityJobs);
                cmd.Parameters.AddWithValue("p_time_slot", timeSlot);
                cmd.Parameters.AddWithValue("p_slot_date", DateOnly.FromDateTime(date));
                var slot = cmd.Parameters.Add(
                    new NpgsqlParameter { ParameterName = "time_slot_to_reserve", Direction = ParameterDirection.Output });
                var day = cmd.Parameters.Add(
                    new NpgsqlParameter { ParameterName = "date_to_reserve_for", Direction = ParameterDirection.Output });
                cmd.ExecuteNonQuery();
                timeSlotToReserve = (int)slot.Value;
                // The returned date becomes a DateTime at midnight. If either output comes back
                // null, these casts throw.
                dateToReserveFor = ((DateOnly)day.Value).ToDateTime(TimeOnly.MinValue);
            }
        }

        /// <summary>
        /// When the client has no rows for that date, the result is an empty collection rather than
        /// null. If a time_slot appeared twice, the later row would replace the earlier one through
        /// the indexer.
        /// </summary>
        public ClientScheduleReservations GetClientReservations(string authToken, DateTime date)
        {
            var reservations = new ClientScheduleReservations();
            using (var conn = Open())
            using (var cmd = new NpgsqlCommand(
                "SELECT time_slot, allocated, used FROM reservation WHERE auth_token = @token AND slot_date = @date",
                conn))
            {
                cmd.Parameters.AddWithValue("token", authToken);
                cmd.Parameters.AddWithValue("date", DateOnly.FromDateTime(date));
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        reservations[reader.GetInt32(0)] =
                            new TimeSlotValue { Allocated = reader.GetInt32(1), Used = reader.GetInt32(2) };
            }
            return reservations;
        }

        /// <summary>
        /// Both statements run in one command. The reservation row is matched on the date part of
        /// timeSlotStart. If no reservation row matches, the UPDATE changes nothing but the job row
        /// is still inserted.
        /// </summary>
        public void RecordReservationUsage(string authToken, int timeSlot, int usage, DateTime timeSlotStart,
            DateTime uploadTime, int sizeInBytes)
        {
            using (var conn = Open())
            using (var cmd = new NpgsqlCommand(
                "INSERT INTO compliance_import_job (auth_token, time_slot, usage, time_slot_start, upload_time, " +
                "size_in_bytes) VALUES (@token, @slot, @usage, @start, @upload, @size); " +
                "UPDATE reservation SET used = used + @usage " +
                "WHERE auth_token = @token AND slot_date = @date AND time_slot = @slot", conn))
            {
                cmd.Parameters.AddWithValue("token", authToken);
                cmd.Parameters.AddWithValue("slot", timeSlot);
                cmd.Parameters.AddWithValue("usage", usage);
                cmd.Parameters.AddWithValue("start", timeSlotStart);
                cmd.Parameters.AddWithValue("upload", uploadTime);
                cmd.Parameters.AddWithValue("size", sizeInBytes);
                cmd.Parameters.AddWithValue("date", DateOnly.FromDateTime(timeSlotStart));
                cmd.ExecuteNonQuery();
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The connection is returned already open, and the caller's using block is responsible for
        /// disposing it.
        /// </summary>
        private static NpgsqlConnection Open()
        {
            var conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["UploadSchedule"].ConnectionString);
            conn.Open();
            return conn;
        }

        #endregion Private Methods
    }
}
