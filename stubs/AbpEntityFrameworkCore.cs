/*
 * Stand-in for the members of Volo.Abp.EntityFrameworkCore that this module calls, which is not
 * served here. A context is registered per DI scope and opened with Npgsql on the connection
 * string that its [ConnectionStringName] names, read from the application's configuration.
 * No repository is registered: Volo.Abp.Ddd.Domain is not served and nothing resolves one.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.Modularity;

namespace Volo.Abp.EntityFrameworkCore;

public interface IEfCoreDbContext
{
}

public abstract class AbpDbContext<TDbContext> : DbContext, IEfCoreDbContext
    where TDbContext : DbContext
{
    protected AbpDbContext(DbContextOptions<TDbContext> options)
        : base(options)
    {
    }
}

public interface IDbContextProvider<TDbContext>
    where TDbContext : IEfCoreDbContext
{
    Task<TDbContext> GetDbContextAsync();
}

/// <summary>Hands back the context of the current DI scope.</summary>
public class ScopedDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
    where TDbContext : IEfCoreDbContext
{
    private readonly TDbContext _dbContext;

    public ScopedDbContextProvider(TDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<TDbContext> GetDbContextAsync() => Task.FromResult(_dbContext);
}

public class AbpEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient(typeof(IDbContextProvider<>), typeof(ScopedDbContextProvider<>));
    }
}

public class AbpDbContextRegistrationOptions
{
    /// <summary>Registers no repository: see the top of this file.</summary>
    public AbpDbContextRegistrationOptions AddDefaultRepositories(bool includeAllEntities = false) => this;
}

public static class AbpEfCoreServiceCollectionExtensions
{
    public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services,
        Action<AbpDbContextRegistrationOptions>? optionsBuilder = null)
        where TDbContext : DbContext
    {
        optionsBuilder?.Invoke(new AbpDbContextRegistrationOptions());
        var name = typeof(TDbContext).GetCustomAttribute<ConnectionStringNameAttribute>()!.Name;
        return services.AddDbContext<TDbContext>((provider, options) => options.UseNpgsql(
            provider.GetRequiredService<IConfiguration>().GetConnectionString(name)));
    }
}
