using System.Net;
using MiroRix.Application.Etsy;
using MiroRix.Infrastructure.Etsy;

namespace MiroRix.Tests.Infrastructure;

public sealed class EtsyGatewayClientTests
{
    private sealed class Gateway(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    private static readonly EtsySession Session = new()
    {
        BackendUrl = "https://gateway.example/", AccessToken = "access-1", RefreshToken = "refresh-1",
        ExpiresAt = DateTimeOffset.UtcNow, Shop = new EtsyShopData(3, "Atelier", "EUR")
    };

    private static HttpResponseMessage Reply(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Listings_page_and_token_refresh_are_read_from_the_gateway()
    {
        var handler = new Gateway(request => request.RequestUri!.AbsolutePath == "/api/etsy/token"
            ? Reply(HttpStatusCode.OK, """{"accessToken":"access-2","refreshToken":"refresh-2","expiresAt":"2030-01-01T00:00:00Z","scopes":"listings_r transactions_r"}""")
            : Reply(HttpStatusCode.OK, """{"count":101,"results":[{"remoteId":7,"shopId":3,"title":"Mug","description":"Fait main","price":12.5,"currency":"EUR","quantity":2,"state":"sold_out","tags":["mug"],"materials":"grès","reference":"R1","updatedAt":"2026-01-02T03:04:05Z","media":{"photos":[{"url":"https://i.etsystatic.com/1.jpg","etsyImageId":9}],"videos":[]},"shopSectionId":5,"views":40}]}"""));
        var client = new EtsyGatewayClient(new HttpClient(handler));

        var page = await client.ListingsAsync(Session, "sold_out", 100, CancellationToken.None);
        var refreshed = await client.RefreshAsync(Session, CancellationToken.None);

        Assert.Equal("https://gateway.example/api/etsy/listings?state=sold_out&offset=100&limit=100", handler.Requests[0].RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer access-1", handler.Requests[0].Headers.Authorization!.ToString());
        Assert.Equal(101, page.Count);
        var listing = Assert.Single(page.Results);
        Assert.Equal((7L, 3L, 12.5m, "sold_out", "R1", 5L, 40L), (listing.RemoteId, listing.ShopId, listing.Price, listing.State, listing.Reference, listing.ShopSectionId, listing.Views));
        Assert.Equal(9, Assert.Single(listing.Media.Photos).EtsyImageId);
        Assert.Equal(("access-2", "refresh-2", "listings_r transactions_r", "https://gateway.example/"), (refreshed.AccessToken, refreshed.RefreshToken, refreshed.Scopes, refreshed.BackendUrl));
        Assert.Same(Session.Shop, refreshed.Shop);
    }

    [Fact]
    public async Task Gateway_errors_keep_their_status_and_delay_and_plain_http_origins_are_refused()
    {
        var handler = new Gateway(request => request.RequestUri!.AbsolutePath == "/api/etsy/shop"
            ? Reply(HttpStatusCode.Unauthorized, "{}")
            : new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(30)) } });
        var client = new EtsyGatewayClient(new HttpClient(handler));

        var expired = await Assert.ThrowsAsync<EtsyGatewayException>(() => client.ShopAsync(Session, CancellationToken.None));
        var limited = await Assert.ThrowsAsync<EtsyGatewayException>(() => client.ReceiptsAsync(Session, 0, 1, 2, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConfigurationAsync(new Uri("http://gateway.example/"), CancellationToken.None));

        Assert.Equal((401, (int?)null), (expired.StatusCode, expired.RetryAfter));
        Assert.Equal((429, (int?)30), (limited.StatusCode, limited.RetryAfter));
        Assert.Equal(2, handler.Requests.Count);
    }
}
