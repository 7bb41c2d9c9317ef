/*
 * Applies the integration entity mappings to a model builder.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp;

namespace Melteria.Integration.EntityFrameworkCore;

public static class IntegrationDbContextModelCreatingExtensions
{
    public static void ConfigureIntegration(this ModelBuilder builder)
    {
        Check.NotNull(builder, nameof(builder));
        // Every IEntityTypeConfiguration in this assembly is applied, so new ones need no
        // registration here.
        builder.ApplyConfigurationsFromAssembly(typeof(IntegrationDbContext).Assembly);
    }
}
