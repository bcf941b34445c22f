// Stand-in server for the remote services the program calls and that can't be reached here.
// It listens on 127.0.0.1 only (by default http://127.0.0.1:5080; --urls sets other addresses, https ones
// with the stand-in's own certificate).
// Each route group, in its own file, says which service it stands in for.
using System.Text.Json.Serialization;

namespace StandInServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server from its command line (--urls, --CertificateFile, --FeedbackStore, --ShopifyData,
    /// --UpdateInstaller, --UpdateVersion, --UpdateNotes, --EtsyData).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        if (urls.Split(';').Any(url => new Uri(url).Host != "127.0.0.1"))
            throw new ArgumentException("The stand-in server listens on 127.0.0.1 only: " + urls);
        builder.WebHost.UseUrls(urls);
        builder.UseStandInCertificate();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var app = builder.Build();
        app.MapFeedbackRoutes();
        app.MapShopifyRoutes();
        app.MapUpdateRoutes();
        app.MapEtsyRoutes();
        return app;
    }
}
