/*
 * Defines the action a client is told to take and the delay before taking it.
 */
namespace RI.Encore.Web.Containers.ScheduleMgmt
{
    public enum Action
    {
        None,
        UploadFile,
        AttemptReservation,
        CannotReserve
    }

    /// <summary>
    /// WhenInMilliseconds goes with Response and gives the delay before the client acts.
    /// </summary>
    public class UploadResponse
    {
        #region Constructors

        public UploadResponse(Action response, int whenInMilliseconds)
        {
            Response = response;
            WhenInMilliseconds = whenInMilliseconds;
        }

        #endregion Constructors

        #region Public Properties

        public Action Response { get; set; }
        public int WhenInMilliseconds { get; set; }

        #endregion Public Properties
    }
}
