// Shared start-up of the stand-in servers: one quiet Kestrel app on one loopback address.
namespace AutoIntake.Stubs;

public static class Server
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        // S3 parts are 32 MiB and more.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        return builder.Build();
    }
}
