/*
 * Builds the first SQLite schema for the application as an Entity Framework Core migration. The
 * migrations runner calls Up with a MigrationBuilder, which records each operation and turns them
 * into SQL. Up creates twenty-five tables, each with an auto-incrementing integer Id key and
 * non-null CreatedAt and UpdatedAt columns. It adds the indexes only after all tables exist,
 * because an index can only be built on a table that is already there. Only one foreign key is
 * declared, from SeoSuggestions to SeoAudits; every other id column that points at another table
 * is a plain integer the database never checks.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace MiroRix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every AiUsages column is required. Provider and Feature are free text with no list
            // of allowed values at the database level. IsByok is a bool stored as INTEGER, because
            // SQLite has no boolean type, so it holds 0 or 1. The DateTimeOffset columns are
            // stored as TEXT, because SQLite has no date type either.
            migrationBuilder.CreateTable(
                name: "AiUsages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    Feature = table.Column<string>(type: "TEXT", nullable: false),
                    TokensUsed = table.Column<int>(type: "INTEGER", nullable: false),
                    IsByok = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // A primary key on Id combined with the Sqlite:Autoincrement annotation gives
                    // INTEGER PRIMARY KEY AUTOINCREMENT. SQLite then hands out ever-growing ids
                    // and does not reuse one after a row is deleted: if rows 1 to 5 exist and 5 is
                    // deleted, the next insert still gets 6. Inserts should leave Id at its
                    // default so the database assigns it. Every table below uses the same pattern.
                    table.PrimaryKey("PK_AiUsages", x => x.Id);
                });

            // AppSettings is a key/value table. Value is nullable, so a key can exist with no
            // value at all. This definition does not make Key unique; that rule comes from the
            // IX_AppSettings_Key index created after all the tables.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // BulkJobs holds nothing but its key and the two timestamps. Fees and Payments have
            // exactly the same three-column shape.
            migrationBuilder.CreateTable(
                name: "BulkJobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BulkJobs", x => x.Id);
                });

            // CompetitorId refers to a Competitors row by value only, because no foreign key is
            // declared. Deleting a competitor therefore leaves its listing rows behind, and an id
            // with no matching competitor is accepted. Price is a nullable decimal stored as TEXT.
            // Comparisons done in SQL on such a column follow text order, so '10.00' sorts before
            // '9.50'.
            migrationBuilder.CreateTable(
                name: "CompetitorListings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompetitorId = table.Column<int>(type: "INTEGER", nullable: false),
                    EtsyListingId = table.Column<long>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: true),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompetitorListings", x => x.Id);
                });

            // A Competitors row needs only ShopId and CompetitorShopName. EtsyCompetitorShopId and
            // PublicListingsCount may be null. ShopId is not checked against Shops, and nothing
            // makes a shop name unique per shop, so the same competitor can be inserted twice.
            migrationBuilder.CreateTable(
                name: "Competitors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    CompetitorShopName = table.Column<string>(type: "TEXT", nullable: false),
                    EtsyCompetitorShopId = table.Column<long>(type: "INTEGER", nullable: true),
                    PublicListingsCount = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Competitors", x => x.Id);
                });

            // Customers is the first of five tables that end with the same five columns in the
            // same order: RemoteId, ShopId, SyncStatus, RemoteUpdatedAt and LastSyncedAt. The
            // other four are ListingImages, ListingInventories, Listings and Orders. RemoteId and
            // both sync timestamps are nullable, ShopId and SyncStatus are not, and SyncStatus is
            // stored as an integer. TotalOrders is an ordinary required column that the database
            // does not derive from the Orders table.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    TotalOrders = table.Column<int>(type: "INTEGER", nullable: false),
                    PrivateNotes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RemoteId = table.Column<long>(type: "INTEGER", nullable: true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Fees has the same key-and-timestamps-only shape as BulkJobs.
            migrationBuilder.CreateTable(
                name: "Fees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Fees", x => x.Id);
                });

            // Only Keyword and DataSource are required. Every metric column is nullable, so a row
            // can hold just a keyword and its source. TrendPercent and MedianPrice are decimals
            // stored as TEXT. No range is enforced on OpportunityScore or TrendPercent. Keyword
            // has no index and no uniqueness rule, so a lookup by keyword scans the table, and the
            // same keyword may appear in several rows.
            migrationBuilder.CreateTable(
                name: "KeywordResearches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Keyword = table.Column<string>(type: "TEXT", nullable: false),
                    DataSource = table.Column<string>(type: "TEXT", nullable: false),
                    InterestLevel = table.Column<string>(type: "TEXT", nullable: true),
                    TrendPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    CompetitionLevel = table.Column<string>(type: "TEXT", nullable: true),
                    EtsyListingsCount = table.Column<int>(type: "INTEGER", nullable: true),
                    MedianPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    OpportunityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KeywordResearches", x => x.Id);
                });

            // LicenseKey, Plan, MaxShops and the four feature flags are required; ExpiresAt may be
            // null. The flags are stored as INTEGER 0 or 1. Nothing here makes LicenseKey unique
            // or limits how many license rows exist. The database does not compare MaxShops
            // against the number of rows in Shops.
            migrationBuilder.CreateTable(
                name: "Licenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LicenseKey = table.Column<string>(type: "TEXT", nullable: false),
                    Plan = table.Column<string>(type: "TEXT", nullable: false),
                    MaxShops = table.Column<int>(type: "INTEGER", nullable: false),
                    AiEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    BulkEditingEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompetitorTrackingEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AdvancedFinanceEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licenses", x => x.Id);
                });

            // ListingId is not a foreign key, so images survive deletion of their listing. Rank
            // has no uniqueness rule, so two images of the same listing may share a rank. Url is
            // required text.
            migrationBuilder.CreateTable(
                name: "ListingImages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: false),
                    Rank = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RemoteId = table.Column<long>(type: "INTEGER", nullable: true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ListingImages", x => x.Id);
                });

            // Sku is an integer column, not text. Quantity is required, with no range check, so a
            // negative value is stored as given. Price is a required decimal stored as TEXT.
            // ListingId is unchecked, as in the other child tables.
            migrationBuilder.CreateTable(
                name: "ListingInventories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Sku = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RemoteId = table.Column<long>(type: "INTEGER", nullable: true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ListingInventories", x => x.Id);
                });

            // Title, Price, Currency, Quantity and State are required. State is stored as TEXT,
            // whereas SyncStatus in the sync block is stored as INTEGER, so queries filter the two
            // in different ways. SeoScore and QualityScore are nullable integers with no range
            // enforced. SectionId is text, even though the Etsy-side ids elsewhere in this schema
            // are stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "Listings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    Materials = table.Column<string>(type: "TEXT", nullable: true),
                    ExternalReference = table.Column<string>(type: "TEXT", nullable: true),
                    SectionId = table.Column<string>(type: "TEXT", nullable: true),
                    SeoScore = table.Column<int>(type: "INTEGER", nullable: true),
                    QualityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RemoteId = table.Column<long>(type: "INTEGER", nullable: true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Listings", x => x.Id);
                });

            // Each row holds one tag string for one listing. ListingId has no foreign key, so tags
            // are not removed when their listing is deleted. Duplicate detection is not handled
            // here: the later index on (ListingId, Value) is not unique.
            migrationBuilder.CreateTable(
                name: "ListingTags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ListingTags", x => x.Id);
                });

            // Each row pairs a PropertyName with a ValueName for one listing. Both are required,
            // but there is no index or uniqueness rule, so the same pair can be stored twice for a
            // listing. Queries by ListingId scan the table.
            migrationBuilder.CreateTable(
                name: "ListingVariations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    PropertyName = table.Column<string>(type: "TEXT", nullable: false),
                    ValueName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ListingVariations", x => x.Id);
                });

            // Each row records one changed field of one listing. OldValue and NewValue are
            // nullable TEXT, so whatever the field's type, both values must be written as strings;
            // a null stands for an absent value. ChangeSource is required. CreatedAt is the only
            // time column that can order the history.
            migrationBuilder.CreateTable(
                name: "ListingVersions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: false),
                    OldValue = table.Column<string>(type: "TEXT", nullable: true),
                    NewValue = table.Column<string>(type: "TEXT", nullable: true),
                    ChangeSource = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ListingVersions", x => x.Id);
                });

            // OrderId is required, but ListingId is nullable, so an order line can exist without
            // any listing. VariationOptions and Personalization are non-null, so every insert must
            // supply a string for them. No line total is stored; a reader computes Quantity ×
            // UnitPrice itself, for example 3 × 4.50 = 13.50. UnitPrice is a decimal stored as
            // TEXT.
            migrationBuilder.CreateTable(
                name: "OrderItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OrderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    VariationOptions = table.Column<string>(type: "TEXT", nullable: false),
                    Personalization = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrderItems", x => x.Id);
                });

            // CustomerId is nullable, so an order can exist without a customer row. TotalAmount is
            // stored on its own, and the database does not check that it matches the sum of the
            // order's OrderItems. EtsyReceiptJson holds JSON as plain TEXT that SQLite does not
            // validate. ShippingAddress is a single text column rather than separate fields.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    EtsyReceiptJson = table.Column<string>(type: "TEXT", nullable: true),
                    ShippingAddress = table.Column<string>(type: "TEXT", nullable: true),
                    BuyerMessage = table.Column<string>(type: "TEXT", nullable: true),
                    GiftMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RemoteId = table.Column<long>(type: "INTEGER", nullable: true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Orders", x => x.Id);
                });

            // Payments has the same key-and-timestamps-only shape as BulkJobs and Fees.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // Score and ScoreLabel are required. QualityScore, SeoCoverage and QualityCoverage may
            // be null. ListingId is not a foreign key, but this table is the target of the
            // schema's only foreign key, from SeoSuggestions, so deleting an audit deletes its
            // suggestions.
            migrationBuilder.CreateTable(
                name: "SeoAudits",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ListingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Score = table.Column<int>(type: "INTEGER", nullable: false),
                    ScoreLabel = table.Column<string>(type: "TEXT", nullable: false),
                    QualityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    SeoCoverage = table.Column<int>(type: "INTEGER", nullable: true),
                    QualityCoverage = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeoAudits", x => x.Id);
                });

            // Both token reference columns and Scopes are required strings, while
            // AccessTokenExpiresAt may be null. Scopes is a single text value rather than a child
            // table. ShopId has neither an index nor a uniqueness rule, so more than one
            // connection row per shop is accepted, and a lookup by shop scans the table.
            migrationBuilder.CreateTable(
                name: "ShopConnections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    EncryptedAccessTokenRef = table.Column<string>(type: "TEXT", nullable: false),
                    EncryptedRefreshTokenRef = table.Column<string>(type: "TEXT", nullable: false),
                    AccessTokenExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Scopes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShopConnections", x => x.Id);
                });

            // EtsyShopId is a required 64-bit INTEGER, but it has no unique index, so the same
            // remote shop id can be inserted twice. Currency is nullable here, unlike the required
            // Currency on Listings and Orders. IsActive is stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Shops",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EtsyShopId = table.Column<long>(type: "INTEGER", nullable: false),
                    ShopName = table.Column<string>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Shops", x => x.Id);
                });

            // Each event names a resource by ResourceType text and a 64-bit ResourceId, and it
            // carries a Processed flag stored as 0 or 1. There is no index on Processed or ShopId,
            // so finding unprocessed events for a shop scans the whole table.
            migrationBuilder.CreateTable(
                name: "SyncEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceType = table.Column<string>(type: "TEXT", nullable: false),
                    ResourceId = table.Column<long>(type: "INTEGER", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false),
                    Processed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncEvents", x => x.Id);
                });

            // LastFullSyncAt, LastIncrementalSyncAt and CursorOrPageToken are all nullable, so a
            // row can exist before any sync has run. A unique index added at the end allows only
            // one row per shop and resource type.
            migrationBuilder.CreateTable(
                name: "SyncStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ShopId = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceType = table.Column<string>(type: "TEXT", nullable: false),
                    LastFullSyncAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastIncrementalSyncAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CursorOrPageToken = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncStates", x => x.Id);
                });

            // Name and TitlePattern are required, while DescriptionPattern and TagsPattern may be
            // null. Name has no uniqueness rule, so two templates can share a name.
            migrationBuilder.CreateTable(
                name: "Templates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    TitlePattern = table.Column<string>(type: "TEXT", nullable: false),
                    DescriptionPattern = table.Column<string>(type: "TEXT", nullable: true),
                    TagsPattern = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Templates", x => x.Id);
                });

            // SeoSuggestions is created last, after SeoAudits, so the table its foreign key
            // references already exists when the constraint is declared. Category, Message and
            // Severity are required text with no fixed set of values enforced.
            migrationBuilder.CreateTable(
                name: "SeoSuggestions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SeoAuditId = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SeoSuggestions", x => x.Id);
                    // The cascade rule means deleting an SeoAudits row also deletes every
                    // suggestion pointing at it: removing an audit with four suggestions removes
                    // five rows. Inserting a suggestion whose SeoAuditId matches no audit is
                    // rejected. SQLite enforces both rules only on connections where foreign key
                    // checks are enabled.
                    table.ForeignKey(
                        name: "FK_SeoSuggestions_SeoAudits_SeoAuditId",
                        column: x => x.SeoAuditId,
                        principalTable: "SeoAudits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Because this index is unique, inserting or updating a row so that a Key repeats
            // fails with a constraint error; code that changes a setting must update the existing
            // row instead of adding a new one. Matching uses SQLite's default binary collation, so
            // "Theme" and "theme" count as different keys.
            migrationBuilder.CreateIndex(
                name: "IX_AppSettings_Key",
                table: "AppSettings",
                column: "Key",
                unique: true);

            // This is the first of five non-unique ShopId indexes, one for each table that carries
            // the sync column block. They let queries filtered by shop avoid a full table scan.
            // Many rows per shop are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_ShopId",
                table: "Customers",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_ListingImages_ShopId",
                table: "ListingImages",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_ListingInventories_ShopId",
                table: "ListingInventories",
                column: "ShopId");

            migrationBuilder.CreateIndex(
                name: "IX_Listings_ShopId",
                table: "Listings",
                column: "ShopId");

            // The composite index is not unique, so the same tag may be stored twice for one
            // listing. Queries on ListingId alone, or on ListingId and Value together, can use it.
            // A query on Value alone cannot, because Value is the second column.
            migrationBuilder.CreateIndex(
                name: "IX_ListingTags_ListingId_Value",
                table: "ListingTags",
                columns: new[] { "ListingId", "Value" });

            migrationBuilder.CreateIndex(
                name: "IX_Orders_ShopId",
                table: "Orders",
                column: "ShopId");

            // This index covers the foreign key column, so loading an audit's suggestions, and
            // finding the rows to remove in a cascade delete, does not scan SeoSuggestions.
            migrationBuilder.CreateIndex(
                name: "IX_SeoSuggestions_SeoAuditId",
                table: "SeoSuggestions",
                column: "SeoAuditId");

            // This unique pair allows one row per shop and resource type. Shop 3 can have rows (3,
            // X) and (3, Y), but a second (3, X) insert fails. Code that records sync progress
            // must therefore update the existing row rather than insert another.
            migrationBuilder.CreateIndex(
                name: "IX_SyncStates_ShopId_ResourceType",
                table: "SyncStates",
                columns: new[] { "ShopId", "ResourceType" },
                unique: true);
        }
    }
}
