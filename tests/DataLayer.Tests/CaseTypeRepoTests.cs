/*
 * Checks that the case type repository answers with its success status and title and lists exactly
 * the four seeded case types, with the driver type keeping its fixed seeded id.
 */
using DataLayer.Repository.CaseTypes;
using GarsaLia.Models;

namespace DataLayer.Tests
{
    public class CaseTypeRepoTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public CaseTypeRepoTests(TestHost host) => _host = host;

        [Fact]
        public async Task All_four_seeded_case_types_are_listed()
        {
            var resp = await _host.Get<ICaseTypeRepo>().GetAllCaseTypes();
            Assert.Equal((200, "Case types fetched successfully."), (resp.StatusCode, resp.Title));
            // Data is untyped, so this cast fails the test if another collection type comes back.
            var types = (List<CaseType>)resp.Data!;
            Assert.Equal(new[] { "driver", "owner", "passenger", "pedestrian" }, types.Select(t => t.Name).OrderBy(n => n));
            Assert.Contains(types, t => t.Id == Guid.Parse("C59180BC-5721-43AE-B826-F385225696D0") && t.Name == "driver");
        }
    }
}
