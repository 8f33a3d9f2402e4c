/*
 * Describes the Snowflake data source to the data layer and lists its databases, tables and views
 * by running SHOW statements through a SnowflakeClient. GetProviderMetadata advertises the
 * provider's capabilities, its connection properties and the functions it can compute on the
 * server. GetDatabases runs SHOW DATABASES and turns each returned row into a SqlDatabaseInfo
 * named from column 1. GetTablesAndViews builds one SHOW TABLES and one SHOW VIEWS query for the
 * chosen database and hands both to the inherited GetDbElements. AddDbElements maps result rows
 * into SqlElementInfo entries and drops those whose schema is INFORMATION_SCHEMA.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
	public class SnowflakeMetadataProvider : SqlBaseMetadataProvider
	{
		/// <summary>
		/// SnowflakeProvider.GetProviderId also returns this identifier, so both classes report the
		/// same provider.
		/// </summary>
		public const string ProviderId = "SNOWFLAKE";

		/// <summary>
		/// Builds new metadata on each call; blending support is read from SnowflakeProviderModel
		/// rather than set here.
		/// </summary>
		public override ProviderMetadata GetProviderMetadata(IDataLayerContext context)
		{
			ProviderMetadata metadata = new ProviderMetadata
			{
				DisplayName = GetProviderLocalizedName(),
				GroupId = "GROUP-DATASTORES",
				Id = this.GetProviderId(),
				IsContainer = true,
				IsResourceBased = false,
				ItemType = "METADATA-ITEM-TYPE-PROVIDER",
				IconId = "METADATA-ITEM-TYPE-PROVIDER",
				IsBlendingSupported = SnowflakeProviderModel.BlendingSupported,
				ServerSideAggregationSupported = true,
				ServerSideAggregationOptional = false,
				SameDatasourceServerSideCompositeSupported = true
			};

			//supported pre calculated functions for Server side
			metadata.SupportedPreCalculatedFunctions = SupportedPreCalculatedFunctions();

			// Two connection properties are declared, Account first and Host second; the third
			// argument is true for Account and false for Host.
			List<PropertyDescriptor> descriptions = new List<PropertyDescriptor>();
			descriptions.Add(ProvidersHelper.CreatePropertyDescriptor("Account",
				PropertyDescriptorType.Text, true));
			descriptions.Add(ProvidersHelper.CreatePropertyDescriptor("Host",
				PropertyDescriptorType.Text, false));
			metadata.DataSourceProperties = descriptions;
			return metadata;
		}

		/// <summary>
		/// Reads columns by fixed position from each row. Tables take the name from column 1 and
		/// the schema from column 3, and views take the name from column 1 and the schema from
		/// column 4. A row too short for its element type is skipped without error, and so is every
		/// row when the type is neither Table nor View.
		/// </summary>
		protected override void AddDbElements(string database, CPList result, CPList dbRecords, SqlElementType elementType)
		{
			for (int i = 0, count = dbRecords.Count; i < count; i++)
			{
				CPList record = (CPList)dbRecords[i];
				SqlElementInfo info = new SqlElementInfo();
				info.ElementType = elementType;
				if (SqlElementType.Table == elementType)
				{
					if (record.Count < 4)
					{
						continue;
					}

					info.Name = (string)record[1];
					info.Schema = (string)record[3];
				}
				else if (SqlElementType.View == elementType)
				{
					if (record.Count < 5)
					{
						continue;
					}

					info.Name = (string)record[1];
					info.Schema = (string)record[4];
				}
				else
				{
					continue;
				}

				// The schema comparison is exact and case-sensitive, so only a schema named
				// exactly INFORMATION_SCHEMA is left out; a null schema is kept.
				if (!ExcludeSystemObject(database, info.Schema))
				{
					result.Add(info);
				}
			}
		}

		protected override TaskHandle GetDatabases(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			string query = "SHOW DATABASES";

			// Unlike GetTablesAndViews, no Database is set on this client.
			SnowflakeClient snowflakeClient = new SnowflakeClient();
			return snowflakeClient.RunMetadataQuery(context, requestContext, ds, query, true,
				(CPList databases) =>
				{
					// The raw rows are converted before the caller's handler sees them, and errors
					// go straight to errorHandler.
					handler(SnowflakeMetadataProvider.CreateDatabases(databases));
				},
				errorHandler);
		}

		/// <summary>
		/// Takes column 1 of every row as the database name, with no length check, and keeps the
		/// rows in their original order.
		/// </summary>
		private static CPList CreateDatabases(CPList dbRecords)
		{
			CPList databases = new CPList();
			for (int i = 0, count = dbRecords.Count; i < count; i++)
			{
				CPList record = (CPList)dbRecords[i];
				SqlDatabaseInfo info = new SqlDatabaseInfo();
				info.Name = (string)record[1];
				databases.Add(info);
			}

			return databases;
		}

		protected override string GetMainProviderIcon()
		{
			return "";
		}

		protected override string GetProviderId()
		{
			return ProviderId;
		}

		protected override TaskHandle GetTablesAndViews(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, string database,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			StringBuilder tablesQuery = new StringBuilder();
			tablesQuery.Append("SHOW TABLES IN DATABASE ");
			// The name is quoted, so a database with mixed case, spaces or quotes is referenced
			// exactly; for example, my"db becomes "my""db".
			tablesQuery.Append(QuoteIdentifier(database));
			string tableRetrieveQuery = NativeDataLayerUtility.GetStringFromBuilder(tablesQuery);

			StringBuilder viewsQuery = new StringBuilder();
			viewsQuery.Append("SHOW VIEWS IN DATABASE ");
			viewsQuery.Append(QuoteIdentifier(database));
			string viewRetrieveQuery = NativeDataLayerUtility.GetStringFromBuilder(viewsQuery);

			// Tables are listed before views, and GetDbElements is given start index 0 and an
			// empty record list to fill.
			CPList queryInfos = new CPList();
			queryInfos.Add(new QueryInfo(tableRetrieveQuery, SqlElementType.Table));
			queryInfos.Add(new QueryInfo(viewRetrieveQuery, SqlElementType.View));

			SnowflakeClient snowflakeClient = new SnowflakeClient();
			// The database is set on the client as well as written into the query text.
			snowflakeClient.Database = database;
			CPList databaseRecords = new CPList();
			return this.GetDbElements(context, requestContext, ds, snowflakeClient, database, queryInfos, 0, databaseRecords, handler, errorHandler);
		}

		/// <summary>
		/// Doubles each embedded double quote and wraps the result in double quotes; a null name
		/// stays null.
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			return name == null ? null : "\"" + name.Replace("\"", "\"\"") + "\"";
		}

		private static bool ExcludeSystemObject(string database, string schema)
		{
			return schema != null && schema.Equals("INFORMATION_SCHEMA");
		}
		/// <summary>
		/// Lists the calculated-field functions that GetProviderMetadata marks as supported for
		/// server-side evaluation; a new list is built on each call.
		/// </summary>
		private static List<string> SupportedPreCalculatedFunctions()
		{
			return new List<string>
			{
"DATE",
"TIME",
"HOUR",
"MINUTE",
"SECOND",
"DAY",
"MONTH",
"YEAR",
"QUARTER",
"WEEKDAY",
"WEEKNUM",
"NOW",
"TODAY",
"MONTHNAME",
"EMPTY",
"ISEMPTY",
"FALSE",
"TRUE",
"IF",
"NOT",
"AND",
"OR",
"ABS",
"EXP",
"LOG10",
"SIGN",
"SQRT",
"TRUNC",
"LOG",
"MOD",
"RAND",
"RANDBETWEEN",
"TRIM",
"UPPER",
"LOWER",
"LEN",
"FIND",
"MID",
"REPLACE",
"CONCATENATE",
"ENDOFMONTH"
			};
		}
	}
}
