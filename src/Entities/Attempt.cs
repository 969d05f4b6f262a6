/*
 * A test attempt; UserOption rows record the options chosen in it.
 */
namespace DataLayer.Entities
{
    public class Attempt
    {
        public int AttemptId { get; set; }
        public DateTime AttemptDate { get; set; }
    }
}
