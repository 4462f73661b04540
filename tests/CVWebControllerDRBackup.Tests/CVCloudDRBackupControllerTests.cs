using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Services.DRBackup.Models;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    /// <summary>
    /// The program on a temporary database
    /// </summary>
    public class CVCloudDRBackupServer : WebApplicationFactory<Program>
    {
        private readonly string database = Path.Combine(Path.GetTempPath(), $"CVCloudDRBackup-{Guid.NewGuid()}.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:CVCloudDRBackup", $"Data Source={database}");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            File.Delete(database);
        }
    }

    /// <summary>
    /// The Cloud DR Backup jobs through the program; each test keeps to companies of its own
    /// </summary>
    public class CVCloudDRBackupControllerTests : IClassFixture<CVCloudDRBackupServer>
    {
        private readonly HttpClient client;

        public CVCloudDRBackupControllerTests(CVCloudDRBackupServer server)
        {
            client = server.CreateClient();
        }

        [Fact]
        public async Task StatusAllowsUploadOnlyForTheCompanyOfARegisteredCommServe()
        {
            using (CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext())
            {
                db.CommServes.Add(new CVDRBackupCommServe { CommcellId = "2A1F", CsGuid = "G", CompanyId = 1 });
                db.SaveChanges();
            }

            JsonElement allowed = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/status?companyid=1&csguid=G");
            Assert.True(allowed.GetProperty("uploadAllowed").GetBoolean());
            Assert.Equal("2A1F", allowed.GetProperty("commcellId").GetString());
            JsonElement otherCompany = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/status?companyid=2&csguid=G");
            Assert.False(otherCompany.GetProperty("uploadAllowed").GetBoolean());
        }

        [Fact]
        public async Task QueryValueThatDoesNotConvertAnswersBadRequest()
        {
            HttpResponseMessage response = await client.GetAsync("/cvdrbackup/status?companyid=x&csguid=G");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
