/*
 * SDK data source for Snowflake that maps to and from the model data source. The model constructor
 * copies database, account, warehouse and role out through SnowflakeProviderModel, and
 * ToModelDataSource writes the same four back after the base class builds the model, so a round
 * trip keeps them.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Providers.Snowflake;
using Infragistics.ReportPlus.DataLayer.Sql;

namespace Reveal.Sdk.Data.Snowflake
{
    public class RVSnowflakeDataSource : RVSqlPDSDataSource
    {
        public string Database { get; set; }

        public string Account { get; set; }

        public string Warehouse { get; set; }

        public string Role { get; set; }

        /// <summary>
        /// Leaves all four properties null for the caller to set.
        /// </summary>
        public RVSnowflakeDataSource() { }

        public RVSnowflakeDataSource(BaseDataSource modelDataSource) : base(modelDataSource)
        {
            Database = SnowflakeProviderModel.Database(modelDataSource, null);
            Account = SnowflakeProviderModel.Account(modelDataSource);
            Warehouse = SnowflakeProviderModel.Warehouse(modelDataSource);
            Role = SnowflakeProviderModel.Role(modelDataSource);
        }
        
        /// <summary>
        /// This key ties the data source to the Snowflake provider.
        /// </summary>
        protected override string ProviderKey => ProviderKeys.SnowflakeProviderKey;

        protected override BaseDataSource ToModelDataSource()
        {
            BaseDataSource modelDataSource = base.ToModelDataSource();
            SnowflakeProviderModel.SetDatabase(modelDataSource, Database);
            SnowflakeProviderModel.SetAccount(modelDataSource, Account);
            SnowflakeProviderModel.SetWarehouse(modelDataSource, Warehouse);
            SnowflakeProviderModel.SetRole(modelDataSource, Role);
            return modelDataSource;
        }

    }
}
