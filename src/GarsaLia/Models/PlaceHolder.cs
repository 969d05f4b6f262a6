namespace GarsaLia.Models
{
    /// <summary>
    /// A named field of an organisation (UserId) that template coordinates point at.
    /// </summary>
    public class PlaceHolder
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public Guid UserId { get; set; }
        public Guid? CreatedById { get; set; }
        public User? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<Coordinate> Coordinates { get; set; } = new List<Coordinate>();
    }
}
