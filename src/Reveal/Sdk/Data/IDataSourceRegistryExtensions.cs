/*
 * Adds Snowflake to a data source registry by registering the provider together with its factory,
 * and returns the same registry typed as T so calls can be chained.
 */
using Infragistics.ReportPlus.DataLayer.Providers.Snowflake;
using Reveal.Sdk.Data.Snowflake;
namespace Reveal.Sdk.Data
{
    public static class IDataSourceRegistryExtensions
    {
        public static T RegisterSnowflake<T>(this T registry) where T: Engine.Api.IDataSourceRegistry
        {
            registry.AddDataSource(new SnowflakeProvider(), new SnowflakeDataSourceFactory());
            return registry;
        }
    }
}
