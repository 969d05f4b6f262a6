namespace DataLayer.Entities
{
    /// <summary>
    /// A registered test taker; Id is only the row key.
    /// </summary>
    public class UserDetail
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
