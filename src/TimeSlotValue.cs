/*
 * Holds a slot's allocated capacity and how much of it is used.
 */
namespace Encore.DataContainers.SqlContainers
{
    public class TimeSlotValue
    {
        public int Allocated { get; set; }
        public int Used { get; set; }
    }
}
