/*
 * Stand-in for Volo.Abp.Data's ConnectionStringNameAttribute, which is not served here: it names
 * the connection string that AddAbpDbContext opens a context on.
 */
using System;

namespace Volo.Abp.Data;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class ConnectionStringNameAttribute : Attribute
{
    public string Name { get; }

    public ConnectionStringNameAttribute(string name)
    {
        Name = name;
    }
}
