/*
 * Starts the web server. Controllers get a raw XML string formatter ahead of the others, and the
 * static connection string and storage settings are set from configuration. The database is then
 * created before any request is served.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc.Formatters;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers(options => options.InputFormatters.Insert(0, new CVXmlStringInputFormatter()));
builder.Services.AddDbContext<ICVCloudDRbackupDbContext, CVCloudDRBackupDbContext>();

WebApplication app = builder.Build();
// This has to be set before the context below is built, because OnConfiguring reads this static
// when the context opens the database.
CVCloudDRBackupDbContext.ConnectionString = app.Configuration.GetConnectionString("CVCloudDRBackup");
CVCloudDRBackupHandler.Storage = app.Configuration.GetSection("DRBackupStorage");
using (CVCloudDRBackupDbContext db = new CVCloudDRBackupDbContext())
{
    db.Database.EnsureCreated();
}

app.MapControllers();
app.Run();

/// <summary>
/// Hands a raw XML request body to a string parameter
/// </summary>
class CVXmlStringInputFormatter : TextInputFormatter
{
    public CVXmlStringInputFormatter()
    {
        SupportedMediaTypes.Add("application/xml");
        SupportedMediaTypes.Add("text/xml");
        SupportedEncodings.Add(Encoding.UTF8);
    }

    /// <summary>
    /// Only string parameters are read here; any other parameter type is left to the other
    /// formatters.
    /// </summary>
    protected override bool CanReadType(Type type) => type == typeof(string);

    public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
    {
        using StreamReader reader = new StreamReader(context.HttpContext.Request.Body, encoding);
        return InputFormatterResult.Success(await reader.ReadToEndAsync());
    }
}
