/*
 * Implements the product and collection operations of the Shopify gateway client. Each method
 * forwards its call to an api/shopify endpoint on the session's backend through the shared Request
 * helper, sending the session's shop domain, then maps the JSON it gets back into application
 * records. Most write methods check the session's write permission first and throw a
 * ShopifyGatewayException with status 403 before any network call. Product and collection ids pass
 * through ShopifyAddress before they go into paths. Uploading a collection image takes four steps:
 * stage an upload target, PUT the bytes to it, register the file, then poll until a CDN URL
 * appears.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MiroRix.Application.Shopify;
namespace MiroRix.Infrastructure.Shopify;
public sealed partial class ShopifyGatewayClient:
    IShopifyCommercialGateway,
    IShopifyGateway,
    IShopifyProductMediaOrderingGateway,
    IShopifyFilesGateway,
    IShopifyProductVariantsGateway,
    IShopifyVariantMediaGateway,
    IShopifyCustomersGateway,
    IShopifyProductDetailGateway,
    IShopifyProductImageCopyGateway,
    IShopifyProductVideoGateway
{
    private static bool IsShopifyStagedResourceUri(Uri uri,string shop)
    {
        if(uri.Scheme!="https" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))return false;
        if(uri.Host.Equals(shop,StringComparison.OrdinalIgnoreCase) && uri.AbsolutePath.StartsWith("/admin/tmp/files/",StringComparison.Ordinal))return true;
        ReadOnlySpan<string> hosts=["cdn.shopify.com","shopify-staged-uploads.storage.googleapis.com","shopify-video-production-core-originals.storage.googleapis.com","shopify.s3.amazonaws.com"];
        return hosts.Contains(uri.Host);
    }
    public async Task<ShopifyProduct> UpdateAsync(ShopifySession session,ShopifyDraft draft,CancellationToken ct)
    {
        // The permission check runs before the product number is derived, so a read-only session
        // never reaches the backend.
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.ProductNumber(draft.ProductId);
        // Null variant SKU and price lists are replaced with empty lists, so both arrays are
        // always present in the PATCH body. draft.BaseUpdatedAt is sent as expectedUpdatedAt.
        var response=await Request(session.BackendUrl,$"api/shopify/products/{number}",HttpMethod.Patch,new{shop=session.ShopDomain,title=draft.Title,descriptionHtml=draft.DescriptionHtml,seoTitle=draft.SeoTitle,seoDescription=draft.SeoDescription,tags=draft.Tags,status=draft.Status,variantSkus=draft.VariantSkus??new List<ShopifyVariantSkuDraft>(),variantPrices=draft.VariantPrices??new List<ShopifyVariantPriceDraft>(),expectedUpdatedAt=draft.BaseUpdatedAt},session,ct);
        return ParseProduct(response.GetProperty("product"));
    }
    public async Task<ShopifyVariantsPage> ProductVariantsAsync(ShopifySession session,string productId,string cursor,CancellationToken ct)
    {
        if(!session.CanRead)throw new ShopifyGatewayException("La boutique n’autorise pas la lecture des produits.",403);
        // A cursor longer than 512 characters is rejected with an ArgumentException before any
        // request is made.
        var number=ShopifyAddress.ProductNumber(productId);if(cursor is not null && cursor.Length>512)throw new ArgumentException("Curseur Shopify trop long.",nameof(cursor));
        // A null or empty cursor adds no after parameter, so the first page is requested.
        var url=$"api/shopify/products/{number}/variants?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}";if(!string.IsNullOrEmpty(cursor))url+="&after="+Uri.EscapeDataString(cursor);
        var root=await Request(session.BackendUrl,url,HttpMethod.Get,null,session,ct);
        // taxable becomes a bool only when the JSON value is true or false, and null otherwise. A
        // missing id, title or price becomes an empty string. The last two record arguments are
        // always null and false here.
        return new(root.GetProperty("variants").EnumerateArray().Select(v=>{var hasTaxable=v.TryGetProperty("taxable",out var taxable) && taxable.ValueKind is JsonValueKind.True or JsonValueKind.False;return new ShopifyVariant(Text(v,"id")??"",Text(v,"title")??"",Text(v,"price")??"",Text(v,"sku"),hasTaxable?taxable.GetBoolean():null,null,false);}).ToList(),root.GetProperty("hasNextPage").GetBoolean(),Text(root,"endCursor"));
    }
    public async Task<ShopifyProduct> CreateProductAsync(ShopifySession session,ShopifyProductCreateDraft draft,CancellationToken ct)
    {
        if(!session.CanWrite)throw new ShopifyGatewayException("Reconnectez la boutique Shopify avec l’autorisation d’écriture des produits.",403);
        // Unlike UpdateAsync, this sends no variant data and no expectedUpdatedAt, and it passes
        // the shop through ShopifyAddress.Shop.
        var response=await Request(session.BackendUrl,"api/shopify/products",HttpMethod.Post,new{shop=ShopifyAddress.Shop(session.ShopDomain),title=draft.Title,descriptionHtml=draft.DescriptionHtml,seoTitle=draft.SeoTitle,seoDescription=draft.SeoDescription,tags=draft.Tags,status=draft.Status},session,ct);
        return ParseProduct(response.GetProperty("product"));
    }
    public async Task<ShopifyProduct> DuplicateProductAsync(ShopifySession session,string productId,string? newTitle,CancellationToken ct)
    {
        if(!session.CanWrite)throw new ShopifyGatewayException("Reconnectez la boutique Shopify avec l’autorisation d’écriture des produits.",403);
        var number=ShopifyAddress.ProductNumber(productId);
        // newTitle is sent as given, including when it is null.
        var response=await Request(session.BackendUrl,$"api/shopify/products/{number}/duplicate",HttpMethod.Post,new{shop=ShopifyAddress.Shop(session.ShopDomain),newTitle},session,ct);
        return ParseProduct(response.GetProperty("product"));
    }
    public async Task DeleteProductAsync(ShopifySession session,string productId,CancellationToken ct)
    {
        if(!session.CanWrite)throw new ShopifyGatewayException("Reconnectez la boutique Shopify avec l’autorisation d’écriture des produits.",403);
        var number=ShopifyAddress.ProductNumber(productId);
        // The shop goes in the body of the DELETE request, and the JSON response is discarded.
        await Request(session.BackendUrl,$"api/shopify/products/{number}",HttpMethod.Delete,new{shop=ShopifyAddress.Shop(session.ShopDomain)},session,ct);
    }
    public async Task<ShopifyCollectionsPage> CollectionsAsync(ShopifySession session,string? cursor,CancellationToken ct){
        // Only a null cursor leaves out the after parameter; an empty string still appends an
        // empty after= value.
        var root=await Request(session.BackendUrl,$"api/shopify/collections?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}{(cursor is null?"":"&after="+Uri.EscapeDataString(cursor))}",HttpMethod.Get,null,session,ct);
        // The response is read as a connection: collections come from edges[].node, and paging
        // comes from pageInfo.hasNextPage and endCursor.
        var connection=root.GetProperty("collections");var page=connection.GetProperty("pageInfo");
        return new(connection.GetProperty("edges").EnumerateArray().Select(e=>ParseCollectionSummary(e.GetProperty("node"))).ToList(),page.GetProperty("hasNextPage").GetBoolean(),Text(page,"endCursor"));
    }
    public async Task<ShopifyCollectionDetail> CollectionAsync(ShopifySession session,string collectionId,string? productsCursor,CancellationToken ct){
        var number=ShopifyAddress.CollectionNumber(collectionId);
        // productsCursor pages through the products inside this one collection, not through the
        // list of collections.
        var root=await Request(session.BackendUrl,$"api/shopify/collections/{number}?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}{(productsCursor is null?"":"&after="+Uri.EscapeDataString(productsCursor))}",HttpMethod.Get,null,session,ct);
        return ParseCollectionDetail(root.GetProperty("collection"));
    }
    public async Task<ShopifyCollectionDetail> UpdateCollectionAsync(ShopifySession session,ShopifyCollectionDraft draft,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(draft.CollectionId);
        // A dictionary is used so the image key can be left out entirely.
        var payload=new Dictionary<string,object?>{["shop"]=session.ShopDomain,["title"]=draft.Title,["descriptionHtml"]=draft.DescriptionHtml,["seoTitle"]=draft.SeoTitle,["seoDescription"]=draft.SeoDescription,["expectedUpdatedAt"]=draft.BaseUpdatedAt};
        if(draft.ImageChanged)payload["image"]=draft.Image is null?null:new Dictionary<string,object?>{[draft.Image.Src is null?"id":"src"]=draft.Image.Src??draft.Image.Id,["altText"]=draft.Image.AltText};
        var root=await Request(session.BackendUrl,$"api/shopify/collections/{number}",HttpMethod.Patch,payload,session,ct);
        return ParseCollectionDetail(root.GetProperty("collection"));
    }
    public async Task<string> UploadCollectionImageAsync(ShopifySession session,string filename,string mimeType,byte[] data,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        // Collection image upload needs both the general write permission and the separate
        // write-files permission.
        if(!session.CanWriteFiles)throw new ShopifyGatewayException("Reconnectez la boutique Shopify et accordez l’autorisation write_files pour importer une image de collection.",403);
        // Accepts 1 to 20,971,520 bytes inclusive, so an empty array is rejected. The MIME type
        // must match one of the four strings exactly, so "image/JPEG" fails.
        if(data.Length is < 1 or > 20*1024*1024 || !new[]{"image/jpeg","image/png","image/webp","image/gif"}.Contains(mimeType))throw new ArgumentException("Image invalide (JPEG, PNG, WebP ou GIF, 20 Mo maximum).");
        // Path.GetFileName strips any directory part; for example, "a/b/c.png" is sent as "c.png".
        var stage=await Request(session.BackendUrl,"api/shopify/collections/image-upload",HttpMethod.Post,new{shop=session.ShopDomain,filename=Path.GetFileName(filename),mimeType,byteLength=data.Length},session,ct);
        var target=stage.GetProperty("target");var url=new Uri(target.GetProperty("url").GetString()!);var resource=new Uri(target.GetProperty("resourceUrl").GetString()!);
        // Both the PUT target and the resource URL must pass IsShopifyUploadUri before any image
        // bytes leave the process. Failures use status code 0.
        if(!IsShopifyUploadUri(url)||!IsShopifyUploadUri(resource))throw new ShopifyGatewayException("Cible d’envoi Shopify invalide.",0);
        using var content=new ByteArrayContent(data);content.Headers.ContentType=new MediaTypeHeaderValue(mimeType);
        using var request=new HttpRequestMessage(HttpMethod.Put,url){Content=content};
        // Each staged parameter becomes a header. It is tried as a request header first, then as a
        // content header, and the upload stops if neither accepts it or if its name or value is
        // null.
        foreach(var p in target.GetProperty("parameters").EnumerateArray()){var name=p.GetProperty("name").GetString()??throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.",0);var value=p.GetProperty("value").GetString()??throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.",0);if(!request.Headers.TryAddWithoutValidation(name,value)&&!content.Headers.TryAddWithoutValidation(name,value))throw new ShopifyGatewayException("Paramètre d’envoi Shopify invalide.",0);}
        // The PUT goes straight through the http client rather than Request. Its HTTP status is
        // copied into the exception on failure.
        using var response=await http.SendAsync(request,ct);if(!response.IsSuccessStatusCode)throw new ShopifyGatewayException($"L’envoi de l’image vers Shopify a échoué (HTTP {(int)response.StatusCode}).",(int)response.StatusCode);
        var registered=await Request(session.BackendUrl,"api/shopify/collections/image-register",HttpMethod.Post,new{shop=session.ShopDomain,resourceUrl=resource.AbsoluteUri,filename=Path.GetFileName(filename),alt=""},session,ct);
        // Each round waits 750 ms before polling again. With 20 rounds that adds up to 15,000 ms
        // of delay before the final 503.
        for(var attempt=0;attempt<20;attempt++){
            // A result is returned only when url is a string that parses as an absolute URI on
            // cdn.shopify.com.
            if(registered.TryGetProperty("url",out var readyUrl) && readyUrl.ValueKind==JsonValueKind.String && Uri.TryCreate(readyUrl.GetString(),UriKind.Absolute,out var cdn) && IsShopifyCdnUri(cdn))return cdn.AbsoluteUri;
            // A FAILED status ends the flow with 422; any other status keeps polling.
            if(registered.TryGetProperty("fileStatus",out var st)&&st.GetString()=="FAILED")throw new ShopifyGatewayException("Shopify n’a pas pu traiter cette image. Essayez un autre fichier.",422);
            // fileId must be present in every response. GetProperty throws if the key is missing,
            // and a blank value throws below.
            var fileId=registered.GetProperty("fileId").GetString();
            if(string.IsNullOrWhiteSpace(fileId))throw new ShopifyGatewayException("Shopify n’a pas confirmé l’enregistrement de l’image.",0);
            await Task.Delay(750,ct);
            // Later rounds poll with a GET that identifies the file by fileId in the query string.
            registered=await Request(session.BackendUrl,$"api/shopify/collections/image-register?shop={Uri.EscapeDataString(ShopifyAddress.Shop(session.ShopDomain))}&fileId={Uri.EscapeDataString(fileId)}",HttpMethod.Get,null,session,ct);
        }
        throw new ShopifyGatewayException("Shopify traite encore l’image. Réessayez son enregistrement dans quelques instants.",503);
    }
    /// <summary>
    /// Narrower than the staged-resource check: only cdn.shopify.com is accepted.
    /// </summary>
    private static bool IsShopifyCdnUri(Uri uri)=>
        uri.Scheme=="https" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && uri.Host=="cdn.shopify.com";
    public async Task AddProductToCollectionAsync(ShopifySession session,string collectionId,string productId,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(collectionId);
        await Request(session.BackendUrl,$"api/shopify/collections/{number}/products",HttpMethod.Post,new{shop=session.ShopDomain,productId=ShopifyAddress.ProductNumber(productId)},session,ct);
    }
    /// <summary>
    /// Same request as AddProductToCollectionAsync, plus manualOrder set to true.
    /// </summary>
    public async Task AddProductToManualCollectionAsync(ShopifySession session,string collectionId,string productId,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(collectionId);
        await Request(session.BackendUrl,$"api/shopify/collections/{number}/products",HttpMethod.Post,new{shop=session.ShopDomain,productId=ShopifyAddress.ProductNumber(productId),manualOrder=true},session,ct);
    }
    public async Task ChangeProductManualCollectionMembershipAsync(ShopifySession session,string collectionId,string productId,bool add,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(collectionId);
        // The add flag chooses POST (add) or DELETE (remove) on the same endpoint, and manualOrder
        // is always sent.
        await Request(session.BackendUrl,$"api/shopify/collections/{number}/products",add?HttpMethod.Post:HttpMethod.Delete,new{shop=session.ShopDomain,productId=ShopifyAddress.ProductNumber(productId),manualOrder=true},session,ct);
    }
    public async Task RemoveProductFromCollectionAsync(ShopifySession session,string collectionId,string productId,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(collectionId);
        // Unlike ChangeProductManualCollectionMembershipAsync, removal here sends no manualOrder
        // flag.
        await Request(session.BackendUrl,$"api/shopify/collections/{number}/products",HttpMethod.Delete,new{shop=session.ShopDomain,productId=ShopifyAddress.ProductNumber(productId)},session,ct);
    }
    public async Task<ShopifyCollectionSummary> CreateCollectionAsync(ShopifySession session,string title,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var root=await Request(session.BackendUrl,"api/shopify/collections",HttpMethod.Post,new{shop=session.ShopDomain,title=title},session,ct);
        return ParseCollectionSummary(root.GetProperty("collection"));
    }
    public async Task DeleteCollectionAsync(ShopifySession session,string collectionId,CancellationToken ct){
        if(!session.CanWrite)throw new ShopifyGatewayException("Cette boutique est connectée en lecture seule.",403);
        var number=ShopifyAddress.CollectionNumber(collectionId);
        await Request(session.BackendUrl,$"api/shopify/collections/{number}",HttpMethod.Delete,new{shop=session.ShopDomain},session,ct);
    }
    private static ShopifyCollectionSummary ParseCollectionSummary(JsonElement node){
        // ShopifyAddress.CollectionNumber is called on the id, but its result is not kept.
        var id=node.GetProperty("id").GetString()??"";ShopifyAddress.CollectionNumber(id);
        // The image URL is read only when image is a JSON object.
        var image=node.TryGetProperty("image",out var img)&&img.ValueKind==JsonValueKind.Object?Text(img,"url"):null;
        // A missing seo falls back to a default JsonElement, which is what gets passed to Text.
        var seo=node.TryGetProperty("seo",out var s)
            ? s
            : default;
        return new(id,Text(node,"title")??"",Text(node,"handle")??"",CollectionCount(node),IsSmart(node),image,Text(node,"descriptionHtml")??"",Text(seo,"title"),Text(seo,"description"));
    }
    private static ShopifyCollectionDetail ParseCollectionDetail(JsonElement node){
        // Unlike the summary parser, seo is required here; GetProperty throws KeyNotFoundException
        // if it is absent.
        var id=node.GetProperty("id").GetString()??"";ShopifyAddress.CollectionNumber(id);var seo=node.GetProperty("seo");
        var products=new List<ShopifyCollectionProduct>();JsonElement productsConnection=default;
        // Each product's thumbnail comes from featuredMedia.preview.image.url. If any step along
        // that path is missing or not an object, the thumbnail is null.
        if(node.TryGetProperty("products",out var connection)){productsConnection=connection;foreach(var e in productsConnection.GetProperty("edges").EnumerateArray()){var p=e.GetProperty("node");var img=p.TryGetProperty("featuredMedia",out var fm)&&fm.ValueKind==JsonValueKind.Object&&fm.TryGetProperty("preview",out var pr)&&pr.ValueKind==JsonValueKind.Object&&pr.TryGetProperty("image",out var ii)?Text(ii,"url"):null;products.Add(new(p.GetProperty("id").GetString()??"",Text(p,"title")??"",Text(p,"status")??"",img));}}
        // A next cursor is read only when the products connection was present and has pageInfo.
        var next=productsConnection.ValueKind==JsonValueKind.Object&&productsConnection.TryGetProperty("pageInfo",out var pi)?Text(pi,"endCursor"):null;
        // An image record is built only when its url text is non-null. Width and height are kept
        // only when they are JSON numbers that fit in an Int32.
        var image=node.TryGetProperty("image",out var oi)&&oi.ValueKind==JsonValueKind.Object&&Text(oi,"url") is {} iu?new ShopifyCollectionImage(Text(oi,"id"),iu,Text(oi,"altText"),oi.TryGetProperty("width",out var w)&&w.ValueKind==JsonValueKind.Number&&w.TryGetInt32(out var iw)?iw:null,oi.TryGetProperty("height",out var h)&&h.ValueKind==JsonValueKind.Number&&h.TryGetInt32(out var ih)?ih:null):null;
        // When there was no products connection, More receives a default JsonElement.
        return new(id,Text(node,"title")??"",Text(node,"handle")??"",Text(node,"descriptionHtml")??"",Text(seo,"title"),Text(seo,"description"),Text(node,"updatedAt"),CollectionCount(node),IsSmart(node),products,More(productsConnection),next,image);
    }
    /// <summary>
    /// The count is read from productsCount.count; if it is missing, not an object or not an Int32,
    /// the result is 0.
    /// </summary>
    private static int CollectionCount(JsonElement node)=>node.TryGetProperty("productsCount",out var c)&&c.ValueKind==JsonValueKind.Object&&c.TryGetProperty("count",out var n)&&n.TryGetInt32(out var v)?v:0;
    /// <summary>
    /// A collection counts as smart when any source has __typename CollectionConditionsSource with
    /// a non-empty conditions array. A conditions source with an empty array does not count.
    /// </summary>
    private static bool IsSmart(JsonElement node)=>node.TryGetProperty("sources",out var sources)&&sources.ValueKind==JsonValueKind.Array&&sources.EnumerateArray().Any(source=>Text(source,"__typename")=="CollectionConditionsSource"&&source.TryGetProperty("inclusion",out var inc)&&inc.ValueKind==JsonValueKind.Object&&inc.TryGetProperty("conditions",out var conditions)&&conditions.ValueKind==JsonValueKind.Array&&conditions.GetArrayLength()>0);
}
