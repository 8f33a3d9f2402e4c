/*
 * Supplies the Snowflake-specific parts that SqlBaseProvider needs to query a table: a
 * SnowflakeClient bound to the resolved database, a SnowflakeQueryBuilder, a
 * SnowflakeQueryGenerator and a SnowflakeAggregationDatasetStorage. Table references are built
 * from database, schema and table parts, each wrapped in double quotes, which matches the
 * double-quote delimiter passed to the base constructor. The provider id and the metadata provider
 * both come from SnowflakeMetadataProvider.
 */
using Infragistics.ReportPlus;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Providers.Composite.Cql;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
	public class SnowflakeProvider : SqlBaseProvider, IServerSideProcessingTransformer
	{
		public SnowflakeProvider() : base(SqlIdentifierDelimiterType.Double)
		{
		}

		public override string ProviderKey
		{
			get
			{
				return ProviderKeys.SnowflakeProviderKey;
			}
		}

		public override IMetadataProvider GetMetadataProvider()
		{
			return new SnowflakeMetadataProvider();
		}

		public override string GetProviderId()
		{
			return SnowflakeMetadataProvider.ProviderId;
		}

		protected override ISqlClient CreateClient(BaseDataSource ds, BaseDataSourceItem dsItem)
		{
			var snowflakeClient = new SnowflakeClient();
			// SnowflakeProviderModel.Database takes the database from the item first and falls
			// back to the data source.
			snowflakeClient.Database = SnowflakeProviderModel.Database(ds, dsItem);
			return snowflakeClient;
		}

		protected override SqlBaseQueryBuilder GetQueryBuilder(string tableName, 
			List<Field> selectedFields, List<Field> filters, 
			IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext)
		{
			var ret = new SnowflakeQueryBuilder(tableName, filters, dataLayerContext, requestContext);
			// Selected fields are set after construction, because the four-argument constructor
			// leaves summarization and metadata null.
			ret.SelectedFields = selectedFields;
			return ret;
		}

		protected override string GetTableName(BaseDataSource dataSource, BaseDataSourceItem dsItem)
		{
			return GetElementName(dataSource, dsItem);
		}

		/// <summary>
		/// Joins the parts that are present with dots. For example, SALES, PUBLIC and Orders give
		/// "SALES"."PUBLIC"."Orders"; SALES with no schema gives "SALES".."Orders"; PUBLIC with no
		/// database gives "PUBLIC"."Orders"; neither gives "Orders". The extra dot keeps a
		/// database-qualified name in three-part form when the schema is missing.
		/// </summary>
		private string GetElementName(BaseDataSource dataSource, BaseDataSourceItem dsItem)
		{
			var database = SnowflakeProviderModel.Database(dataSource, dsItem);
			var schema = SnowflakeProviderModel.Schema(dsItem);
			var table = SnowflakeProviderModel.Table(dsItem);

			var ret = new StringBuilder();
			if (!string.IsNullOrEmpty(database))
			{
				AppendName(ret, database, true);
				ret.Append(".");
			}

			if (!string.IsNullOrEmpty(schema))
			{
				AppendName(ret, schema, true);
				ret.Append(".");
			}
			else if (!NativeDataLayerUtility.IsStringBuilderEmpty(ret))
			{
				ret.Append(".");
			}

			AppendName(ret, table, true);

			return NativeDataLayerUtility.GetStringFromBuilder(ret);
		}

		/// <summary>
		/// Every call in this class passes true, so each part is quoted with its embedded quotes
		/// doubled; a null name yields an empty pair of quotes.
		/// </summary>
		private static void AppendName(StringBuilder builder, string name, bool shouldEscape)
		{
			if (shouldEscape)
			{
				builder.Append("\"");
			}

			builder.Append(shouldEscape ? name?.Replace("\"", "\"\"") : name);
			if (shouldEscape)
			{
				builder.Append("\"");
			}
		}

		/// <summary>
		/// Reports aggregation as supported for any data source, item and summarization.
		/// </summary>
		public override bool IsAggregationSupported(BaseDataSource ds, BaseDataSourceItem dsItem, SummarizationSpec summarization)
		{
			return true;
		}

		protected override BaseSqlQueryGenerator CreateQueryGenerator(string tableName, DatasetMetadata metadata)
		{
			return new SnowflakeQueryGenerator(tableName, metadata);
		}

		protected override IDbDatasetStorage CreateAggregationDatasetStorage(IDataLayerContext context, IDataLayerUserContext userContext, 
			string tableName, ISqlClient client, DatasetMetadata metadata, BaseDataSource ds, BaseDataSourceItem dsItem)
		{
			// The cast expects the client that CreateClient returns; a client of any other type
			// makes it throw InvalidCastException.
			return new SnowflakeAggregationDatasetStorage(context, userContext, tableName, (SnowflakeClient)client, metadata, 
				ds, dsItem);
		}
	}
}
