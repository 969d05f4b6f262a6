namespace DataLayer.Utils
{
    /// <summary>
    /// The envelope every repository call returns: an HTTP status code, a short title and the data.
    /// </summary>
    public class ResponseType
    {
        public int StatusCode { get; set; }
        public string? Title { get; set; }
        public object? Data { get; set; }
    }
}
