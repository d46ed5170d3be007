// Shared start-up of the stand-in servers: one quiet Kestrel app on one loopback address.
namespace AutoIntake.Stubs;

public static class Server
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        return builder.Build();
    }
}
