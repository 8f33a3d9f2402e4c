/*
 * Registered with SnowflakeProvider to rebuild SDK objects from model objects. Data sources become
 * RVSnowflakeDataSource, and items become RVSnowflakeDataSourceItem over a new data source built
 * from the given model data source.
 */
using Infragistics.ReportPlus.DashboardModel;

namespace Reveal.Sdk.Data.Snowflake
{
    public class SnowflakeDataSourceFactory : IRVDataSourceFactory
    {
        public RVDashboardDataSource DataSourceFromModel(BaseDataSource modelDataSource)
        {
            return new RVSnowflakeDataSource(modelDataSource);
        }

        public RVDataSourceItem DataSourceItemFromModel(BaseDataSourceItem modelDataSourceItem, BaseDataSource modelDataSource, IRVResourceItem resourceItem)
        {
            return new RVSnowflakeDataSourceItem(new RVSnowflakeDataSource(modelDataSource), modelDataSourceItem);
        }
    }
}
