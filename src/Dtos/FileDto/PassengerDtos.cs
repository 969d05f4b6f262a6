namespace DataLayer.Dtos.FileDto
{
    /// <summary>
    /// Passengers: field name to value; each entry becomes a property of the new passenger.
    /// </summary>
    public class AddNewPassengerDto
    {
        public Guid CaseId { get; set; }
        public Dictionary<string, string> Passengers { get; set; }
    }

    /// <summary>
    /// Passengers: field name to value; the passenger is found by its "Id" value.
    /// </summary>
    public class UpdatePassengerDto
    {
        public Dictionary<string, string> Passengers { get; set; }
    }

    /// <summary>
    /// Passengers: only the "Name" entry is used, to find the passenger to remove.
    /// </summary>
    public class RemovePassengerDto
    {
        public Dictionary<string, string> Passengers { get; set; }
    }
}
