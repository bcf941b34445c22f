/*
 * Reverses InitialCreate by dropping its tables, one DropTable operation per table. Entity
 * Framework Core runs Down when the database is migrated back to a point before this migration.
 * The drops run in the order written, which is alphabetical by table name, and all rows in each
 * table are lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MiroRix.Infrastructure.Migrations;

public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DropTable finds the table by its exact name, so each name here must match the name the
        // table was created under.
        migrationBuilder.DropTable(
            name: "AiUsages");

        migrationBuilder.DropTable(
            name: "AppSettings");

        migrationBuilder.DropTable(
            name: "BulkJobs");

        migrationBuilder.DropTable(
            name: "CompetitorListings");

        migrationBuilder.DropTable(
            name: "Competitors");

        migrationBuilder.DropTable(
            name: "Customers");

        migrationBuilder.DropTable(
            name: "Fees");

        migrationBuilder.DropTable(
            name: "KeywordResearches");

        migrationBuilder.DropTable(
            name: "Licenses");

        migrationBuilder.DropTable(
            name: "ListingImages");

        migrationBuilder.DropTable(
            name: "ListingInventories");

        migrationBuilder.DropTable(
            name: "Listings");

        migrationBuilder.DropTable(
            name: "ListingTags");

        migrationBuilder.DropTable(
            name: "ListingVariations");

        migrationBuilder.DropTable(
            name: "ListingVersions");

        migrationBuilder.DropTable(
            name: "OrderItems");

        migrationBuilder.DropTable(
            name: "Orders");

        migrationBuilder.DropTable(
            name: "Payments");

        migrationBuilder.DropTable(
            name: "SeoAudits");

        migrationBuilder.DropTable(
            name: "SeoSuggestions");

        migrationBuilder.DropTable(
            name: "ShopConnections");

        migrationBuilder.DropTable(
            name: "Shops");

        migrationBuilder.DropTable(
            name: "SyncEvents");

        migrationBuilder.DropTable(
            name: "SyncStates");

        // Templates is the last of the 25 drops; after it runs, none of the tables this method
        // names remain.
        migrationBuilder.DropTable(
            name: "Templates");
    }
}
