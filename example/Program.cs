/*
 * Hosts the integration module in an ABP application on ConnectionStrings:Ris.
 * "schema" creates the tables of IntegrationDbContext's model; "claim <worker>" claims the due
 * incoming messages for that worker and prints them in claim order.
 */
using System;
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.Inbound;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

if (args is not ["schema"] and not ["claim", _])
{
    Console.Error.WriteLine("usage: schema | claim <worker>");
    return 1;
}

using var application = await AbpApplicationFactory.CreateAsync<ExampleModule>();
await application.InitializeAsync();
using var scope = application.ServiceProvider.CreateScope();

if (args[0] == "schema")
{
    var created = await scope.ServiceProvider.GetRequiredService<IntegrationDbContext>().Database.EnsureCreatedAsync();
    Console.WriteLine(created ? "tables created" : "the database already has tables");
    return 0;
}

var claimed = await scope.ServiceProvider.GetRequiredService<IIncomingMessageClaimer>().ClaimAsync(DateTime.Now, args[1]);
if (claimed.Count == 0) Console.WriteLine("no message was due");
foreach (var m in claimed)
{
    Console.WriteLine($"{m.Sequence} tenant={m.TenantId} {m.Partner} {m.OrderingKey} {m.MessageControlId} " +
        $"status={(int)m.Status} attempts={m.Attempts} by={m.LockedBy}");
}
return 0;

[DependsOn(typeof(IntegrationEntityFrameworkCoreModule))]
public class ExampleModule : AbpModule
{
}
