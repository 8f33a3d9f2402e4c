/*
 * Reads and writes the Snowflake connection settings and object names kept in the Properties
 * dictionaries of data sources and data source items. Account, host, warehouse, role and database
 * are stored on the data source, while schema and table are read from the item. An item can also
 * carry its own database, which overrides the data source's. The other Snowflake classes call
 * these static helpers, so each setting is read and written under one key.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
	public class SnowflakeProviderModel
	{
		/// <summary>
		/// Host, database, schema and table use key names from EngineConstants, while account,
		/// warehouse and role use local literals.
		/// </summary>
		private static readonly string DATASOURCE_ACCOUNT = "Account";
		private static readonly string DATASOURCE_HOST = EngineConstants.HostPropertyName;
		private static readonly string DATASOURCE_WAREHOUSE = "Warehouse";
		private static readonly string DATASOURCE_DATABASE = EngineConstants.DatabasePropertyName;
		private static readonly string DATASOURCE_ROLE = "Role";

		/// <summary>
		/// The cast throws if the stored value is not a string; the same holds for every getter
		/// here that reads Properties.
		/// </summary>
		public static string Account(BaseDataSource ds)
		{
			return (string)ds.Properties.GetObjectValue(DATASOURCE_ACCOUNT);
		}

		public static string AccountFromProperties(NativeTypedDictionary properties)
		{
			return (string)properties.GetObjectValue(DATASOURCE_ACCOUNT);
		}

		/// <summary>
		/// Checks for the key first and returns null when the connection JSON has no Account entry.
		/// </summary>
		public static string AccountFromConnection(CPJSONObject properties)
		{
			if (properties.ContainsKey(DATASOURCE_ACCOUNT))
			{
				return properties.ResolveStringForKey(DATASOURCE_ACCOUNT);
			}

			return null;
		}

		public static void SetAccount(BaseDataSource dataSource, string account)
		{
			dataSource.Properties.SetObjectValue(DATASOURCE_ACCOUNT, account);
		}

		public static void RemoveAccount(BaseDataSource dataSource)
		{
			dataSource.Properties.RemoveKey(DATASOURCE_ACCOUNT);
		}

		public static string Host(BaseDataSource ds)
		{
			return (string)ds.Properties.GetObjectValue(DATASOURCE_HOST);
		}

		/// <summary>
		/// Uses the same key check as AccountFromConnection and returns null when there is no Host
		/// entry.
		/// </summary>
		public static string HostFromConnection(CPJSONObject properties)
		{
			if (properties.ContainsKey(DATASOURCE_HOST))
			{
				return properties.ResolveStringForKey(DATASOURCE_HOST);
			}

			return null;
		}

		public static void SetHost(BaseDataSource dataSource, string host)
		{
			dataSource.Properties.SetObjectValue(DATASOURCE_HOST, host);
		}

		public static void RemoveHost(BaseDataSource dataSource)
		{
			dataSource.Properties.RemoveKey(DATASOURCE_HOST);
		}

		public static string Warehouse(BaseDataSource dataSource)
		{
			return (string)dataSource.Properties.GetObjectValue(DATASOURCE_WAREHOUSE);
		}

		public static void SetWarehouse(BaseDataSource dataSource, string warehouse)
		{
			dataSource.Properties.SetObjectValue(DATASOURCE_WAREHOUSE, warehouse);
		}

		public static string Role(BaseDataSource dataSource)
		{
			return (string)dataSource.Properties.GetObjectValue(DATASOURCE_ROLE);
		}

		public static void SetRole(BaseDataSource dataSource, string role)
		{
			dataSource.Properties.SetObjectValue(DATASOURCE_ROLE, role);
		}

		/// <summary>
		/// Gets database name of given data model (either <paramref name="ds"/> or <paramref name="dsi"/>)
		/// </summary>
		public static string Database(BaseDataSource ds, BaseDataSourceItem dsi)
		{
			// The item's database wins. Null, empty or whitespace-only item values fall back to
			// the data source; for example, an item value of "  " with a source value of SALES
			// gives SALES. If both values are null, or both arguments are null, the result is
			// null.
			string database = dsi == null ? null : (string)dsi.Properties.GetObjectValue(DATASOURCE_DATABASE);
			if (string.IsNullOrWhiteSpace(database))
			{
				database = ds == null ? null : (string)ds.Properties.GetObjectValue(DATASOURCE_DATABASE);
			}
			
			return database;
		}

		/// <summary>
		/// Sets database name of given data source
		/// </summary>
		public static void SetDatabase(BaseDataSource dataSource, string database)
		{
			dataSource.Properties.SetObjectValue(DATASOURCE_DATABASE, database);
		}

		/// <summary>
		/// Removes database name of given data source
		/// </summary>
		public static void RemoveDatabase(BaseDataSource dataSource)
		{
			dataSource.Properties.RemoveKey(DATASOURCE_DATABASE);
		}

		/// <summary>
		/// Gets schema of given data model item
		/// </summary>
		public static string Schema(BaseDataSourceItem dsi)
		{
			// Unlike Database, this needs a non-null item and has no fallback to the data source;
			// Table below behaves the same way.
			return (string)dsi.Properties.GetObjectValue(EngineConstants.SchemaPropertyName);
		}

		/// <summary>
		/// Gets table name of given data model item
		/// </summary>
		public static string Table(BaseDataSourceItem dsi)
		{
			return (string)dsi.Properties.GetObjectValue(EngineConstants.TablePropertyName);
		}
		
		/// <summary>
		/// SnowflakeMetadataProvider reads this to fill IsBlendingSupported, and it is always true.
		/// </summary>
		public static bool BlendingSupported => true;
	}
}
