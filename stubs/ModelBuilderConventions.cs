/*
 * Stand-in for Volo.Abp.EntityFrameworkCore.Modeling, which is not served here. ABP's conventions
 * map the properties of its entity base classes and interfaces; the entities of this module use
 * none of them, so there is nothing for it to add.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Volo.Abp.EntityFrameworkCore.Modeling;

public static class AbpEntityTypeBuilderExtensions
{
    public static EntityTypeBuilder ConfigureByConvention(this EntityTypeBuilder builder) => builder;
}
