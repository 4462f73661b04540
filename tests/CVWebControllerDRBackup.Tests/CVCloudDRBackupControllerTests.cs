/*
 * Runs the program in memory against its own SQLite file and drives the Cloud DR Backup endpoints
 * over HTTP. The tests cover status checks, workflow XML upload setup and finalize, file listing
 * and download, and filing, listing and approving access requests. All tests of the class share
 * one fixture and so one database, so each test keeps to company ids of its own so that counts and
 * pages don't mix. Rows are seeded either through the endpoints or through a bare context.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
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
        /// <summary>
        /// The Guid gives each fixture a database file of its own, and Dispose removes it.
        /// </summary>
        private readonly string database = Path.Combine(Path.GetTempPath(), $"CVCloudDRBackup-{Guid.NewGuid()}.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // This overrides the configured connection string, so the program's start reads this
            // file into the static connection string and creates the database there.
            builder.UseSetting("ConnectionStrings:CVCloudDRBackup", $"Data Source={database}");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The file is removed only after the base call has shut the host down.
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
            // CreateClient starts the host, which runs the program's start. That sets the static
            // connection string the bare context in the status test depends on.
            client = server.CreateClient();
        }

        [Fact]
        public async Task StatusAllowsUploadOnlyForTheCompanyOfARegisteredCommServe()
        {
            using (CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext())
            {
                // Seeds a CommServe directly, because no endpoint here registers one.
                db.CommServes.Add(new CVDRBackupCommServe { CommcellId = "2A1F", CsGuid = "G", CompanyId = 1 });
                db.SaveChanges();
            }

            JsonElement allowed = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/status?companyid=1&csguid=G");
            Assert.True(allowed.GetProperty("uploadAllowed").GetBoolean());
            Assert.Equal("2A1F", allowed.GetProperty("commcellId").GetString());
            // The same guid under company 2 is refused, because the lookup must match both the
            // company id and the guid.
            JsonElement otherCompany = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/status?companyid=2&csguid=G");
            Assert.False(otherCompany.GetProperty("uploadAllowed").GetBoolean());
        }

        [Fact]
        public async Task QueryValueThatDoesNotConvertAnswersBadRequest()
        {
            // "x" is not an integer, so the companyid query value can't be converted, and a 400 is
            // expected.
            HttpResponseMessage response = await client.GetAsync("/cvdrbackup/status?companyid=x&csguid=G");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        private Task<HttpResponseMessage> PostWorkflow(string job, string workflowXml)
        {
            // The application/xml content type lets the XML string formatter hand the raw body to
            // the endpoint.
            return client.PostAsync($"/cvdrbackup/{job}", new StringContent(workflowXml, Encoding.UTF8, "application/xml"));
        }

        private async Task<XElement> PostFile(string job, int companyId, string commcellId, int setId, string fileName, long sizeInBytes)
        {
            // The item sits under Workflow, options and inputs, and its element names match the
            // XmlElement names of DRBackupFile.
            HttpResponseMessage response = await PostWorkflow(job, $"<Workflow><options><inputs><item><companyId>{companyId}</companyId><commcellId>{commcellId}</commcellId>"
                + $"<setId>{setId}</setId><fileName>{fileName}</fileName><sizeInBytes>{sizeInBytes}</sizeInBytes></item></inputs></options></Workflow>");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The answer's root is the outputs element, and the item element directly under it
            // holds the results.
            return XElement.Parse(await response.Content.ReadAsStringAsync()).Element("item");
        }

        [Fact]
        public async Task SetupAnswersContainerDetailsAndACreateWriteSignatureForTheBlob()
        {
            XElement item = await PostFile("setup", 10, "2A1F", 7, "dr.dmp", 1024);
            // The container url is the storage url and the container name joined by a slash.
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/drbackup", (string)item.Element("containerUrl"));
            Assert.Equal("devstoreaccount1", (string)item.Element("containerUsername"));
            Assert.Equal(string.Empty, (string)item.Element("containerPassword"));
            Assert.Equal("Azure", (string)item.Element("containerType"));
            // GetBlobPath builds the company id, "SET_" plus the set id, and the file name: 10, 7
            // and dr.dmp give 10/SET_7/dr.dmp.
            Assert.Equal("10/SET_7/dr.dmp", (string)item.Element("blobPath"));
            // sp is the SAS permissions field; "cw" means create and write.
            Assert.Contains("sp=cw", (string)item.Element("signature"));
        }

        [Fact]
        public async Task WorkflowWithoutInputsAnswersBadRequest()
        {
            // Here inputs is not under options, and a 400 is expected.
            HttpResponseMessage response = await PostWorkflow("setup", "<Workflow><inputs/></Workflow>");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task FinalizeRecordsTheFileAndAgainUpdatesItsSize()
        {
            XElement item = await PostFile("finalize", 11, "2A1F", 7, "dr.dmp", 5);
            Assert.Equal("11/SET_7/dr.dmp", (string)item.Element("blobPath"));
            // The same company, set and file name find the recorded row, so only its size and time
            // change and no second row is added.
            await PostFile("finalize", 11, "2A1F", 7, "dr.dmp", 9);

            JsonElement info = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/info?companyid=11");
            Assert.Equal(1, info.GetProperty("totalCount").GetInt32());
            // The count stays 1, and the size is that of the second upload.
            Assert.Equal(9, info.GetProperty("files")[0].GetProperty("sizeInBytes").GetInt64());
        }

        [Fact]
        public async Task InfoFiltersByCommCellAndPages()
        {
            await PostFile("finalize", 12, "2A1F", 7, "a.dmp", 1);
            await PostFile("finalize", 12, "2A1F", 7, "b.dmp", 1);
            await PostFile("finalize", 12, "3B2E", 8, "c.dmp", 1);

            JsonElement commcell = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/info?companyid=12&commcellid=3B2E");
            Assert.Equal("c.dmp", Assert.Single(commcell.GetProperty("files").EnumerateArray()).GetProperty("fileName").GetString());
            // Files are ordered by company, set and file name, giving a, b, c. Page 1 of size 1
            // skips one file and takes one, which is b.dmp. The total counts all three files
            // before paging.
            JsonElement page = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/info?companyid=12&pageno=1&pagesize=1");
            Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
            Assert.Equal("b.dmp", Assert.Single(page.GetProperty("files").EnumerateArray()).GetProperty("fileName").GetString());
        }

        [Fact]
        public async Task DownloadGivesAReadSignatureForARecordedFileOnly()
        {
            await PostFile("finalize", 13, "2A1F", 7, "dr.dmp", 1);

            JsonElement download = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/download?companyId=13&setId=7&fileName=dr.dmp");
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/drbackup/13/SET_7/dr.dmp", download.GetProperty("fileUrl").GetString());
            // "sp=r&" checks that read is the only permission, since the next field follows right
            // after it.
            Assert.Contains("sp=r&", download.GetProperty("signature").GetString());
            HttpResponseMessage unknown = await client.GetAsync("/cvdrbackup/download?companyId=13&setId=7&fileName=other.dmp");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            // HandlerException writes its status code into the errorCode attribute of its XML
            // message.
            Assert.Equal("404", (string)XElement.Parse(await unknown.Content.ReadAsStringAsync()).Attribute("errorCode"));
        }

        private async Task<int> FileRequest(int companyId, int setId)
        {
            // This endpoint takes JSON, not workflow XML.
            HttpResponseMessage response = await client.PostAsJsonAsync("/cvdrbackup/requests", new { companyId, commcellId = "2A1F", setId, comments = "restore" });
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requestId").GetInt32();
        }

        [Fact]
        public async Task FiledRequestsGetIdsOfTheirOwn()
        {
            // SubmitDRBackupRequest sets RequestId to 0 so the database assigns it, so two
            // requests with the same content still get different ids.
            Assert.NotEqual(await FileRequest(20, 1), await FileRequest(20, 1));
        }

        [Fact]
        public async Task RequestsListFiltersAndPages()
        {
            int first = await FileRequest(21, 1);
            int second = await FileRequest(21, 2);

            // The filters combine. Status 1 is the pending status SubmitDRBackupRequest gives
            // every new request.
            JsonElement set = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/requests?companyId=21&setId=2&status=1");
            Assert.Equal(second, Assert.Single(set.GetProperty("requests").EnumerateArray()).GetProperty("requestId").GetInt32());
            // Requests are ordered by id. Page 1 of size 1 skips the first of the two requests and
            // returns the second, while the total still counts both.
            JsonElement page = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/requests?companyId=21&pageNo=1&pageSize=1");
            Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
            Assert.Equal(second, Assert.Single(page.GetProperty("requests").EnumerateArray()).GetProperty("requestId").GetInt32());
        }

        [Fact]
        public async Task ApprovalSetsStatusOnlyForARequestOfTheCompany()
        {
            int approved = await FileRequest(22, 1);
            int declined = await FileRequest(22, 1);

            HttpResponseMessage approval = await client.PutAsJsonAsync("/cvdrbackup/requests", new { requestId = approved, companyId = 22, approve = true });
            // Approve true sets status 2.
            Assert.Equal(2, (await approval.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetInt32());
            HttpResponseMessage decline = await client.PutAsJsonAsync("/cvdrbackup/requests", new { requestId = declined, companyId = 22, approve = false });
            // Approve false sets status 3.
            Assert.Equal(3, (await decline.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetInt32());
            // Only the approved request has status 2, so the declined one is left out.
            JsonElement list = await client.GetFromJsonAsync<JsonElement>("/cvdrbackup/requests?companyId=22&status=2");
            Assert.Equal(approved, Assert.Single(list.GetProperty("requests").EnumerateArray()).GetProperty("requestId").GetInt32());
            // The lookup needs both the request id and the company id, so the same request under
            // company 23 isn't found and the answer is 404.
            HttpResponseMessage otherCompany = await client.PutAsJsonAsync("/cvdrbackup/requests", new { requestId = approved, companyId = 23, approve = false });
            Assert.Equal(HttpStatusCode.NotFound, otherCompany.StatusCode);
        }
    }
}
