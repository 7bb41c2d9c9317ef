/*
 * Stand-in for the larger application's shared EF Core module, which this repository does not
 * hold. The integration module only depends on it; nothing here calls on it.
 */
using Volo.Abp.Modularity;

namespace Melteria.Shared.EntityFrameworkCore;

public class SharedEntityFrameworkCoreModule : AbpModule
{
}
