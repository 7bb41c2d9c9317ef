/*
 * ABP module that registers the integration DbContext and sets the Npgsql timestamp mode before
 * services are configured.
 */
using System;
using Melteria.Shared.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Melteria.Integration.EntityFrameworkCore;

[DependsOn(
    typeof(SharedEntityFrameworkCoreModule),
    typeof(IntegrationDomainModule),
    typeof(AbpEntityFrameworkCoreModule)
    )]
public class IntegrationEntityFrameworkCoreModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        base.PreConfigureServices(context);
        // Process-wide Npgsql switch that restores the older DateTime mapping: it writes timestamp
        // without time zone and does not reject non-UTC Kinds. It is set during pre-configuration,
        // ahead of any database use.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<IntegrationDbContext>(options =>
        {
            // Passing true adds default repositories for every entity, not only for aggregate
            // roots.
            options.AddDefaultRepositories(true);
        });
    }
}
