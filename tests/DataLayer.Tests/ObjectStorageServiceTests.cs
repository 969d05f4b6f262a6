/*
 * Exercises the object-storage service against the store the shared TestHost exposes. Each test
 * resolves the service, writes small UTF-8 payloads, and checks both the dictionary the service
 * returns and the bytes held under the (bucket, object name) key. Uploads, renames and removals
 * name an object either as a folder plus file name or as one slash-joined path, and the tests show
 * both forms reaching the same key. Objects go to the private bucket unless isPublic is set.
 * Signed links are checked only by their path and query fields.
 */
using System.Text;
using DataLayer.Utils.CustomIFormFile;
using DataLayer.Utils.ObjectStorage;

namespace DataLayer.Tests
{
    public class ObjectStorageServiceTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public ObjectStorageServiceTests(TestHost host) => _host = host;

        /// <summary>
        /// The form file's own name is always "report.pdf", but the stored object name comes from
        /// the folder and name passed to CreateObject, so this name never appears in a key.
        /// </summary>
        private static CustomFormFile File(string text) => new(new MemoryStream(Encoding.UTF8.GetBytes(text)), "report.pdf", "application/pdf");
        /// <summary>
        /// The service answers with a plain object, and the tests read its StatusCode, Url and
        /// Message entries through this cast.
        /// </summary>
        private static IDictionary<string, object?> Result(object response) => (IDictionary<string, object?>)response;
        /// <summary>
        /// Reads straight from the host's store rather than through the service, so a pass proves
        /// the bytes were written under exactly this bucket and key.
        /// </summary>
        private static string Held(string bucket, string name) => Encoding.UTF8.GetString(TestHost.Storage.Objects[(bucket, name)].Data);

        [Fact]
        public async Task Uploads_reach_the_private_or_the_public_bucket_and_can_be_read_back()
        {
            var storage = _host.Get<IObjectStorageService>();

            // "reports" plus "a.pdf" is stored as "reports/a.pdf". The URL checked below carries
            // that name percent-encoded, with the slash as %2F.
            var toPrivate = Result(await storage.CreateObject("reports", File("private bytes"), "a.pdf"));
            var toPublic = Result(await storage.CreateObject("logos", File("public bytes"), "b.pdf", isPublic: true));
            // With no name argument, the first argument is taken as the whole object path.
            var byPath = Result(await storage.CreateObject("reports/c.pdf", File("path bytes")));

            Assert.Equal(200, toPrivate["StatusCode"]);
            Assert.Equal(200, toPublic["StatusCode"]);
            Assert.Equal(200, byPath["StatusCode"]);
            Assert.Contains("/b/prms-private/o/reports%2Fa.pdf", (string)toPrivate["Url"]!);
            Assert.Equal("private bytes", Held("prms-private", "reports/a.pdf"));
            Assert.Contains("/b/prms-public/o/logos%2Fb.pdf", (string)toPublic["Url"]!);
            Assert.Equal("public bytes", Held("prms-public", "logos/b.pdf"));
            Assert.Contains("/b/prms-private/o/reports%2Fc.pdf", (string)byPath["Url"]!);
        }

        [Fact]
        public async Task Rename_moves_the_object_within_its_folder_and_reports_a_missing_one()
        {
            var storage = _host.Get<IObjectStorageService>();
            await storage.CreateObject("cases", File("case bytes"), "old.pdf");

            var renamed = Result(await storage.RenameObject("cases", "old.pdf", "new.pdf"));
            var again = Result(await storage.RenameObject("cases", "old.pdf", "newer.pdf"));

            Assert.Equal(200, renamed["StatusCode"]);
            Assert.Equal("new.pdf", renamed["NewFileName"]);
            Assert.Contains("/b/prms-private/o/cases%2Fnew.pdf", (string)renamed["Url"]!);
            Assert.Equal("case bytes", Held("prms-private", "cases/new.pdf"));
            Assert.Equal(404, again["StatusCode"]);
            Assert.Equal("File not found: old.pdf", again["Message"]);
        }

        [Fact]
        public async Task Remove_deletes_the_object_and_a_second_remove_fails()
        {
            var storage = _host.Get<IObjectStorageService>();
            await storage.CreateObject("tmp", File("gone soon"), "x.pdf");
            await storage.CreateObject("", File("at the root"), "root.pdf");

            var removed = Result(await storage.RemoveObject("tmp", "x.pdf"));
            // Removing again by path reaches the same "tmp/x.pdf" key. A missing object answers
            // 400 here, unlike the 404 that a rename of a missing object gives.
            var twice = Result(await storage.RemoveObject("tmp/x.pdf"));
            // An empty folder yields the bare name, so the message and key are "root.pdf" with no
            // leading slash. The last assert confirms that key is gone.
            var fromRoot = Result(await storage.RemoveObject("", "root.pdf"));

            Assert.Equal(200, removed["StatusCode"]);
            Assert.Equal("File tmp/x.pdf deleted.", removed["Message"]);
            Assert.Equal(400, twice["StatusCode"]);
            Assert.Equal("File root.pdf deleted.", fromRoot["Message"]);
            Assert.Equal(400, Result(await storage.RemoveObject("root.pdf"))["StatusCode"]);
        }

        [Fact]
        public async Task Signed_link_names_the_private_object_and_lasts_the_given_minutes()
        {
            var storage = _host.Get<IObjectStorageService>();
            await storage.CreateObject("reports", File("signed"), "s.pdf");

            // Unlike the upload URLs, the signed link puts bucket and object in the path, with the
            // slash left unescaped.
            var link = new Uri(await storage.GetObject("reports/s.pdf"));

            Assert.Equal("/prms-private/reports/s.pdf", link.AbsolutePath);
            Assert.Contains("X-Goog-Algorithm=GOOG4-RSA-SHA256", link.Query);
            // X-Goog-Expires is in seconds, so 1800 is 30 minutes.
            Assert.Contains("X-Goog-Expires=1800", link.Query);
            Assert.Contains("stub%40local-test.iam.gserviceaccount.com", link.Query);
            // 512 hex digits are 256 bytes, the length of an RSA signature made with a 2048-bit
            // key.
            Assert.Matches("X-Goog-Signature=[0-9a-f]{512}", link.Query);
        }
    }
}
