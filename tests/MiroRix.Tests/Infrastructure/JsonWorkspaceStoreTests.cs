using MiroRix.Application.Workspace;
using MiroRix.Infrastructure.Workspace;

namespace MiroRix.Tests.Infrastructure;

public sealed class JsonWorkspaceStoreTests
{
    [Fact]
    public async Task Saved_collection_is_loaded_back_from_its_own_file()
    {
        var directory = Path.Combine(Path.GetTempPath(), "mirorix-workspace-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new JsonWorkspaceStore(directory);
            var scenarios = new[] { new CostScenario { Name = "Bougie", Price = 24.5m }, new CostScenario { Name = "Savon", ListingId = 7 } };

            Assert.Empty(await store.LoadAsync<CostScenario>("cost-scenarios"));
            await store.SaveAsync("cost-scenarios", scenarios);

            Assert.Equal(scenarios, await store.LoadAsync<CostScenario>("cost-scenarios"));
            Assert.Equal(["cost-scenarios.json"], Directory.GetFiles(directory).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
