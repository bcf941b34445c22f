/*
 * Covers Etsy sign-in, listing view counts and per-listing sales totals. EtsyAuthorizationRequest
 * makes a random state and a verifier, builds the Etsy connect address with a SHA-256 challenge,
 * and checks the returned callback or pasted grant to get the code that IEtsyGateway.ExchangeAsync
 * takes. EtsySalesStatistics.FetchAsync reads receipt pages through the gateway, stops if the
 * pages disagree with each other, and hands the gathered receipts to Aggregate. Aggregate totals
 * units and orders per listing. Interface members with default bodies throw NotSupportedException
 * unless an implementation overrides them.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiroRix.Application.SEO;

namespace MiroRix.Application.Etsy;
public interface IEtsyGateway
{
	Task<EtsyGatewayConfiguration> ConfigurationAsync(Uri backend, CancellationToken ct);
	Task<EtsySession> ExchangeAsync(Uri backend, string code, string verifier, CancellationToken ct);
	Task<EtsySession> RefreshAsync(EtsySession session, CancellationToken ct);
	Task<EtsyShopData> ShopAsync(EtsySession session, CancellationToken ct);
	Task<List<EtsyShopSection>> ShopSectionsAsync(EtsySession session, CancellationToken ct) => throw new NotSupportedException();
	Task<EtsyListingPage> ListingsAsync(EtsySession session, string state, int offset, CancellationToken ct);
	Task UpdateListingAsync(EtsySession session, long remoteId, EtsyListingUpdate update, CancellationToken ct);
	Task UploadListingImageAsync(EtsySession session, long remoteId, string filePath, int rank, string altText, CancellationToken ct, bool overwrite = false);
	Task<ListingMediaAudit> ListingImagesAsync(EtsySession session, long remoteId, CancellationToken ct) => throw new NotSupportedException();
	Task DeleteListingImageAsync(EtsySession session, long remoteId, string imageUrl, CancellationToken ct) => throw new NotSupportedException();
	Task DeleteListingImageAsync(EtsySession session, long remoteId, long imageId, CancellationToken ct) => throw new NotSupportedException();
	Task UploadListingVideoAsync(EtsySession session, long remoteId, string filePath, CancellationToken ct);
	Task<ListingMediaAudit> ListingVideosAsync(EtsySession session, long remoteId, CancellationToken ct) => throw new NotSupportedException();
	Task DeleteListingVideoAsync(EtsySession session, long remoteId, long videoId, CancellationToken ct) => throw new NotSupportedException();
	Task<EtsyCompetitorSearchPage> SearchActiveListingsAsync(Uri backend, string keywords, int offset, CancellationToken ct);
	Task<EtsyOrderPage> ReceiptsAsync(EtsySession session, int offset, CancellationToken ct);
	/// <summary>
	/// The default ignores minCreated and maxCreated and pages through all receipts, so a caller
	/// can get receipts outside the window unless an implementation overrides this.
	/// </summary>
	Task<EtsyOrderPage> ReceiptsAsync(EtsySession session, int offset, long minCreated, long maxCreated, CancellationToken ct) => ReceiptsAsync(session, offset, ct);
	Task<EtsyOrderPage> ModifiedReceiptsAsync(EtsySession session, int offset, long minModified, long maxModified, CancellationToken ct) => throw new NotSupportedException();
	Task<EtsyOrderData> CreateReceiptShipmentAsync(EtsySession session, long receiptId, string carrierName, string trackingCode, CancellationToken ct) => throw new NotSupportedException();
}
public sealed class EtsyGatewayException(string message, int statusCode, int? retryAfter = null) : Exception(message)
{
	public int StatusCode { get; } = statusCode; public int? RetryAfter { get; } = retryAfter;
}
public sealed class EtsyAuthorizationRequest
{
	public const string DefaultHost = "backend.example";
	/// <summary>
	/// 32 random bytes give 43 base64url characters once the single '=' is trimmed.
	/// </summary>
	public string State { get; } = Base64Url(RandomNumberGenerator.GetBytes(32));
	/// <summary>
	/// 64 bytes give 86 characters, which fits the 43 to 128 character range that PKCE allows for a
	/// verifier.
	/// </summary>
	public string Verifier { get; } = Base64Url(RandomNumberGenerator.GetBytes(64));
	/// <summary>
	/// Fixed when the object is built; ValidateCallback rejects any call made at or after this
	/// moment.
	/// </summary>
	public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
	public Uri AuthorizationUri(EtsyGatewayConfiguration config, Uri backend)
	{
		ValidateBackend(backend);
		// GetLeftPart(Authority) compares scheme, host and any non-default port, so the redirect
		// must point to the same server as backend and use exactly the callback path.
		if (!Uri.TryCreate(config.RedirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "https" || redirect.GetLeftPart(UriPartial.Authority) != backend.GetLeftPart(UriPartial.Authority) || redirect.AbsolutePath != "/api/etsy/oauth/callback" || redirect.Query.Length > 0 || redirect.Fragment.Length > 0) throw new ArgumentException("L’URL de retour ne correspond pas au serveur configuré.");
		// Every scope must be one of the four listed, and listings_r must be present. Duplicate
		// entries pass this check and are joined twice.
		if (config.Version != 1 || string.IsNullOrWhiteSpace(config.ClientId) || config.Scopes is null || config.Scopes.Count == 0 || !config.Scopes.Contains("listings_r") || config.Scopes.Any(s => s is not ("listings_r" or "listings_w" or "transactions_r" or "transactions_w"))) throw new ArgumentException("Configuration de connexion Etsy incompatible.");
		// The challenge is the unpadded base64url SHA-256 of the verifier's ASCII bytes. Etsy sees
		// only the challenge until the verifier is sent with the code exchange.
		var values = new Dictionary<string, string>
		{
			["response_type"] = "code", ["client_id"] = config.ClientId, ["redirect_uri"] = config.RedirectUri, ["scope"] = string.Join(' ', config.Scopes),
			["state"] = State,
			["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier))), ["code_challenge_method"] = "S256"
		};
		// Each key and value is percent-escaped, so the spaces that join the scopes become %20.
		return new Uri("https://www.etsy.com/oauth/connect?" + string.Join('&', values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))));
	}
	public string ValidateCallback(string? state, string? code, string? error)
	{
		// Expiry is checked first, then an error reported by Etsy, then the state, then the shape
		// of the code.
		if (DateTimeOffset.UtcNow >= ExpiresAt) throw new ArgumentException("Cette demande a expiré. Relancez la connexion Etsy.");
		if (!string.IsNullOrEmpty(error)) throw new ArgumentException("Vous avez refusé l’accès à votre boutique Etsy.");
		// FixedTimeEquals returns false when the lengths differ. Otherwise it takes the same time
		// however many bytes match.
		if (state is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(State), Encoding.UTF8.GetBytes(state))) throw new ArgumentException("Ce code ne correspond pas à la demande lancée sur cet ordinateur.");
		// The code must be 10 to 4096 characters, all letters, digits or the URL-unreserved marks
		// -._~.
		if (code is null || code.Length is < 10 or > 4096 || code.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or '~'))) throw new ArgumentException("Code de retour invalide.");
		return code;
	}
	/// <summary>Reads the return code pasted from the callback page (its mirorix:// address or its "state=…&code=…" part) and checks it as a callback.</summary>
	public string ValidateGrant(string pasted)
	{
		// When there is no '?', IndexOf gives -1, so the whole text is parsed; "state=a&code=b"
		// works as well as a full address. Splitting at the first '=' only keeps any '=' inside a
		// value.
		var parts = pasted[(pasted.IndexOf('?') + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=', 2)).ToList();
		// The first pair with a given name wins. A name with no '=' yields an empty string, and a
		// missing name yields null.
		string? Value(string name) => parts.Where(part => part[0] == name).Select(part => part.Length > 1 ? Uri.UnescapeDataString(part[1]) : "").FirstOrDefault();
		return ValidateCallback(Value("state"), Value("code"), Value("error"));
	}
	public static bool IsDefaultHost(Uri backend) => string.Equals(backend.Host, DefaultHost, StringComparison.OrdinalIgnoreCase);
	public static Uri ValidateBackend(Uri backend)
	{
		if (!backend.IsAbsoluteUri || backend.Scheme != "https" || backend.UserInfo.Length > 0 || backend.Query.Length > 0 || backend.Fragment.Length > 0 || backend.AbsolutePath != "/") throw new ArgumentException("Indiquez l’origine HTTPS du serveur, par exemple https://backend.example.");
		return backend;
	}
	private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	/// <summary>
	/// The state and verifier are kept out of the text so logs cannot show them.
	/// </summary>
	public override string ToString() => nameof(EtsyAuthorizationRequest) + " [proof hidden]";
}
public static class EtsyListingViewCount
{
	/// <summary>
	/// Gives null unless the property is a whole non-negative number that fits in a long; 3.5 or -1
	/// give null.
	/// </summary>
	public static long? Read(JsonElement listing, string property = "views") => listing.ValueKind == JsonValueKind.Object && listing.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var count) && count >= 0 ? count : null;
	public static long? FromSnapshot(string json, long? expectedListingId)
	{
		if (json is null || expectedListingId is null) return null;
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// Snapshots use the PascalCase names RemoteId and Views. The view count is returned
			// only when the stored id matches expectedListingId. A RemoteId that is not a number
			// makes TryGetInt64 throw InvalidOperationException, which is caught as null.
			return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("RemoteId", out var remote) && remote.TryGetInt64(out var id) && id == expectedListingId ? Read(root, "Views") : null;
		}
		catch (JsonException) { return null; }
		catch (InvalidOperationException) { return null; }
	}
}
public record EtsyListingSales(long Units, int Orders);
public record EtsySalesSnapshot(long ShopId, DateTimeOffset SyncedAt, int ReceiptsRead, Dictionary<long, EtsyListingSales> Listings);
public static class EtsySalesStatistics
{
	/// <summary>
	/// For example, shop 42 maps to "etsy:sales:42".
	/// </summary>
	public static string SettingKey(long shopId) => $"etsy:sales:{shopId}";
	public static async Task<EtsySalesSnapshot> FetchAsync(IEtsyGateway gateway, EtsySession session, Action<int, int>? progress = null, CancellationToken ct = default)
	{
		var shopId = session.Shop?.RemoteId ?? throw new InvalidDataException("Connectez une boutique Etsy avant de lire les ventes.");
		var receipts = new Dictionary<long, EtsyOrderData>();
		var offset = 0; int? expected = null;
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			var page = await gateway.ReceiptsAsync(session, offset, ct);
			// The first page's Count fixes the expected total. A later page with a different
			// Count, or any page with more than 100 results, aborts the whole read.
			if (page.Count < 0 || page.Results.Count > 100 || expected is not null && page.Count != expected) throw new InvalidDataException("L’historique Etsy a changé pendant sa lecture. Relancez l’actualisation des ventes.");
			expected ??= page.Count;
			foreach (var receipt in page.Results)
			{
				// A receipt id seen twice makes TryAdd fail, which catches pages that shifted
				// while the offset advanced.
				if (receipt.RemoteId <= 0 || receipt.ShopId != shopId || !receipts.TryAdd(receipt.RemoteId, receipt)) throw new InvalidDataException("L’historique reçu est incohérent ; le précédent relevé de ventes est conservé.");
			}
			offset += page.Results.Count;
			progress?.Invoke(offset, expected.Value);
			// With Count 230 and pages of 100, 100 and 30, the offset goes 100, 200, 230 and
			// stops. A shop with no receipts stops here at offset 0, before the empty-page check.
			if (offset == expected) break;
			// Passing the total, getting an empty page before reaching it, or passing 100000
			// receipts ends the read without a snapshot.
			if (offset > expected || page.Results.Count == 0 || offset > 100000) throw new InvalidDataException("L’historique reçu est incomplet ; aucun total de ventes n’a été remplacé.");
		}
		return Aggregate(shopId, receipts.Values.ToList());
	}
	public static EtsySalesSnapshot Aggregate(long shopId, IReadOnlyList<EtsyOrderData> receipts)
	{
		var listings = new Dictionary<long, EtsyListingSales>();
		foreach (var receipt in receipts)
		{
			if (receipt.ShopId != shopId) throw new InvalidDataException("Les commandes ne correspondent pas à la boutique connectée.");
			var status = receipt.Status.Trim().ToLowerInvariant();
			// Cancelled receipts are skipped in either spelling, and so are receipts explicitly
			// marked unpaid.
			if (receipt.IsCanceled is true || status is "canceled" or "cancelled") continue;
			if (receipt.IsPaid is false) continue;
			// When IsPaid is null, the status decides: paid or completed is counted, open or
			// payment processing is skipped, and any other status throws so no partial totals are
			// made.
			if (receipt.IsPaid is not true && status is not ("paid" or "completed"))
			{
				if (status is "open" or "payment processing") continue;
				throw new InvalidDataException("Le paiement de certaines commandes ne peut pas être déterminé ; relevé conservé.");
			}
			// A counted receipt must have complete transactions and at least one item.
			if (!receipt.TransactionsComplete || receipt.Items.Count == 0) throw new InvalidDataException("Des lignes de commandes Etsy sont absentes ; relevé conservé.");
			if (receipt.Items.Any(item => item.ListingId is null or <= 0 || item.Quantity <= 0)) throw new InvalidDataException("Certaines ventes ne peuvent pas être rattachées à une annonce ; relevé conservé.");
			// One receipt with two lines for listing 7, quantities 2 and 3, adds 5 units but only
			// 1 order to listing 7.
			foreach (var group in receipt.Items.Where(item => item.ListingId.HasValue).GroupBy(item => item.ListingId!.Value))
			{
				if (group.Key <= 0 || group.Any(item => item.Quantity <= 0)) throw new InvalidDataException("Quantité ou annonce invalide dans l’historique Etsy.");
				var current = listings.GetValueOrDefault(group.Key) ?? new EtsyListingSales(0, 0);
				// checked turns an overflow of the long units or int orders into an
				// OverflowException instead of a wrapped total.
				listings[group.Key] = checked(new EtsyListingSales(current.Units + group.Sum(item => item.Quantity), current.Orders + 1));
			}
		}
		// ReceiptsRead counts every receipt passed in, skipped ones included. SyncedAt is when the
		// totals were built, not when the receipts were fetched.
		return new EtsySalesSnapshot(shopId, DateTimeOffset.UtcNow, receipts.Count, listings);
	}
}
