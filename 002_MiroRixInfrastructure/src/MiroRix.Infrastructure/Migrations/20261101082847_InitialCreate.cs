#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace MiroRix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
