/*
 * Table prefix and schema of the integration tables; the claim SQL names them as
 * "IntegrationIncomingMessages", in the default schema.
 */
namespace Melteria.Integration.EntityFrameworkCore;

public static class IntegrationDbProperties
{
    public const string DbTablePrefix = "Integration";

    public const string? DbSchema = null;
}
