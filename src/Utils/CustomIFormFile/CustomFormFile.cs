/*
 * Presents an existing stream as an IFormFile, so code that takes an uploaded file can take stream
 * content instead. Every member reads from or returns that one stream, and the wrapper neither
 * rewinds nor disposes it.
 */
using Microsoft.AspNetCore.Http;



namespace DataLayer.Utils.CustomIFormFile
{
    public class CustomFormFile : IFormFile
    {
        private readonly Stream _stream;

        public CustomFormFile(Stream stream, string fileName, string contentType)
        {
            // Stream and file name must not be null, but contentType may be.
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
            ContentType = contentType;
        }

        public string ContentType { get; }
        public string ContentDisposition => $"form-data; name=\"file\"; filename=\"{FileName}\"";
        /// <summary>
        /// Each access returns a new empty header dictionary.
        /// </summary>
        public IHeaderDictionary Headers => new HeaderDictionary();
        /// <summary>
        /// This needs a stream that supports Length.
        /// </summary>
        public long Length => _stream.Length;
        public string Name => "file";
        public string FileName { get; }

        public void CopyTo(Stream target) => _stream.CopyTo(target);
        public Task CopyToAsync(Stream target, CancellationToken cancellationToken = default) => _stream.CopyToAsync(target, cancellationToken);
        /// <summary>
        /// Returns the same instance, so reading it moves the position seen by CopyTo.
        /// </summary>
        public Stream OpenReadStream() => _stream;
    }

}
