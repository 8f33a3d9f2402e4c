/*
 * SDK data source item that carries a Snowflake schema name. The model constructor reads it
 * through SnowflakeProviderModel.Schema, and CreateModelDataSourceItem writes it under
 * EngineConstants.SchemaPropertyName on top of the base item's properties.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Providers.Snowflake;
using Infragistics.ReportPlus.DataLayer.Sql;

namespace Reveal.Sdk.Data.Snowflake
{
    public class RVSnowflakeDataSourceItem : RVSqlPDSDataSourceItem
    {
        public string Schema { get; set; }

        public RVSnowflakeDataSourceItem(RVSnowflakeDataSource dataSource) : base(dataSource) {}

        public RVSnowflakeDataSourceItem(RVSnowflakeDataSource dataSource, BaseDataSourceItem modelDataSourceItem) : base(dataSource, modelDataSourceItem)
        {
            Schema = SnowflakeProviderModel.Schema(modelDataSourceItem);
        }
        
        public override BaseDataSourceItem CreateModelDataSourceItem()
        {
            BaseDataSourceItem modelDataSourceItem = base.CreateModelDataSourceItem();

            // SnowflakeClient reads the item's schema back through SnowflakeProviderModel.Schema
            // when it builds connection strings.
            modelDataSourceItem.Properties.SetObjectValue(EngineConstants.SchemaPropertyName, Schema);

            return modelDataSourceItem;
        }

        
    }
}
