/*
 * Checks the Snowflake plug-in without a live connection. It registers the plug-in on a
 * DataSourceRegistry, turns the SDK data-source and item objects into the engine's model and back
 * through the factory, reads the provider's metadata, and decides which database a query targets.
 * Each test builds its own objects, so they share no state and can run in any order.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Providers.Snowflake;
using Reveal.Sdk.Data;
using Reveal.Sdk.Data.Engine.Api;
using Reveal.Sdk.Data.Snowflake;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Registering the plug-in, the data-source settings and the provider's metadata.
	/// </summary>
	public class PluginTests
	{
		[Fact]
		public void RegisterAddsProviderAndFactoryUnderSnowflakeKey()
		{
			DataSourceRegistry registry = new DataSourceRegistry();

			// RegisterSnowflake returns the same registry it was called on, so calls can be
			// chained. The provider and the factory are then both looked up under one key.
			Assert.Same(registry, registry.RegisterSnowflake());
			Assert.IsType<SnowflakeProvider>(registry.GetProvider(ProviderKeys.SnowflakeProviderKey));
			Assert.IsType<SnowflakeDataSourceFactory>(registry.GetFactory(ProviderKeys.SnowflakeProviderKey));
		}

		[Fact]
		public void SettingsRoundTripThroughModelsAndFactory()
		{
			RVSnowflakeDataSource dataSource = new RVSnowflakeDataSource
			{
				Id = "ds1", Title = "Sales", Host = "localhost", Account = "acme", Database = "SALES", Warehouse = "WH", Role = "ANALYST"
			};
			RVSnowflakeDataSourceItem item = new RVSnowflakeDataSourceItem(dataSource) { Id = "i1", Title = "Orders", Schema = "PUBLIC", Table = "ORDERS", Database = "OTHER" };

			BaseDataSourceItem model = item.CreateModelDataSourceItem();
			// The factory gets model.DataSource as the source argument. That lets back.DataSource
			// carry the host, account, warehouse and role set on the original.
			RVSnowflakeDataSourceItem back = (RVSnowflakeDataSourceItem)new SnowflakeDataSourceFactory().DataSourceItemFromModel(model, model.DataSource, null);
			RVSnowflakeDataSource backSource = (RVSnowflakeDataSource)back.DataSource;

			// The item's Database, OTHER, comes back unchanged beside the source's SALES, so the
			// round trip keeps the two values apart.
			Assert.Equal(("i1", "Orders", "PUBLIC", "ORDERS", "OTHER"), (back.Id, back.Title, back.Schema, back.Table, back.Database));
			Assert.Equal(("ds1", "Sales", "localhost", "acme", "SALES", "WH", "ANALYST"),
				(backSource.Id, backSource.Title, backSource.Host, backSource.Account, backSource.Database, backSource.Warehouse, backSource.Role));
			Assert.Equal(ProviderKeys.SnowflakeProviderKey, model.DataSource.ProviderKey);
		}

		[Fact]
		public void MetadataDescribesSnowflakeWithRequiredAccount()
		{
			ProviderMetadata metadata = new SnowflakeProvider().GetMetadataProvider().GetProviderMetadata(new DataLayerContext(null));

			Assert.Equal("SNOWFLAKE", metadata.Id);
			Assert.True(metadata.ServerSideAggregationSupported);
			Assert.False(metadata.ServerSideAggregationOptional);
			Assert.Contains("ENDOFMONTH", metadata.SupportedPreCalculatedFunctions);
			// Assert.Collection also fixes the count and the order: exactly two properties, the
			// required Account first and the optional Host second.
			Assert.Collection(metadata.DataSourceProperties,
				account => Assert.Equal(("Account", true), (account.Name, account.Required)),
				host => Assert.Equal(("Host", false), (host.Name, host.Required)));
		}

		/// <summary>
		/// Null and whitespace-only item values count as unset. With ("  ", DSDB) the result falls
		/// back to DSDB, while ITEMDB wins when it is present.
		/// </summary>
		[Theory]
		[InlineData("ITEMDB", "DSDB", "ITEMDB")]
		[InlineData("  ", "DSDB", "DSDB")]
		[InlineData(null, "DSDB", "DSDB")]
		public void ItemDatabaseTakesPrecedenceOverDataSource(string itemDatabase, string dataSourceDatabase, string expected)
		{
			BaseDataSource ds = new BaseDataSource();
			ds.Properties.SetObjectValue("Database", dataSourceDatabase);
			BaseDataSourceItem dsi = new BaseDataSourceItem();
			dsi.Properties.SetObjectValue("Database", itemDatabase);

			Assert.Equal(expected, SnowflakeProviderModel.Database(ds, dsi));
			// A null item falls back to the source's value, and when both are null the result is
			// null.
			Assert.Equal(dataSourceDatabase, SnowflakeProviderModel.Database(ds, null));
			Assert.Null(SnowflakeProviderModel.Database(null, null));
		}
	}
}
