/*
 * ABP module of the integration domain, on which the EF Core module depends.
 */
using Volo.Abp.Modularity;

namespace Melteria.Integration;

public class IntegrationDomainModule : AbpModule
{
}
