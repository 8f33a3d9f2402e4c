// Stands in for the host SDK: the base classes of SQL providers, their clients, metadata
// providers, query builders and query generators.
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Providers.Composite.Cql;
using System.Collections.Generic;
using System.Text;

namespace Infragistics.ReportPlus.DataLayer.Providers.Sql
{
	/// <summary>
	/// How a provider's SQL delimits identifiers.
	/// </summary>
	public enum SqlIdentifierDelimiterType
	{
		Double
	}

	/// <summary>
	/// The kinds of database elements that a listing gives.
	/// </summary>
	public enum SqlElementType
	{
		Table,
		View
	}

	/// <summary>
	/// A database in a listing.
	/// </summary>
	public class SqlDatabaseInfo
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// A table or view in a listing.
	/// </summary>
	public class SqlElementInfo
	{
		public string Name { get; set; }

		public string Schema { get; set; }

		public SqlElementType ElementType { get; set; }
	}

	/// <summary>
	/// A metadata query and the kind of element that its rows describe.
	/// </summary>
	public class QueryInfo
	{
		public QueryInfo(string query, SqlElementType elementType)
		{
			Query = query;
			ElementType = elementType;
		}

		public string Query { get; }

		public SqlElementType ElementType { get; }
	}

	/// <summary>
	/// Runs a SQL provider's queries on its database.
	/// </summary>
	public interface ISqlClient
	{
		TaskHandle VerifyConnection(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, AuthenticationInfo authenticationInfo, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler);

		TaskHandle RunDataQuery(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem, string query, List<Field> fieldList, IDataLoader loader, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler);

		TaskHandle RunMetadataQuery(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, string query, bool isDatabasesQuery, DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler);
	}

	/// <summary>
	/// A SQL provider: the host verifies connections, loads tables and aggregates through these
	/// entries, and the provider gives the client, names, builders, generators and storage.
	/// </summary>
	public abstract class SqlBaseProvider
	{
		protected SqlBaseProvider(SqlIdentifierDelimiterType delimiterType)
		{
		}

		public abstract string ProviderKey { get; }

		public abstract IMetadataProvider GetMetadataProvider();

		public abstract string GetProviderId();

		public abstract bool IsAggregationSupported(BaseDataSource ds, BaseDataSourceItem dsItem, SummarizationSpec summarization);

		protected abstract ISqlClient CreateClient(BaseDataSource ds, BaseDataSourceItem dsItem);

		protected abstract SqlBaseQueryBuilder GetQueryBuilder(string tableName, List<Field> selectedFields, List<Field> filters,
			IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext);

		protected abstract string GetTableName(BaseDataSource dataSource, BaseDataSourceItem dsItem);

		protected abstract BaseSqlQueryGenerator CreateQueryGenerator(string tableName, DatasetMetadata metadata);

		protected abstract IDbDatasetStorage CreateAggregationDatasetStorage(IDataLayerContext context, IDataLayerUserContext userContext,
			string tableName, ISqlClient client, DatasetMetadata metadata, BaseDataSource ds, BaseDataSourceItem dsItem);

		public TaskHandle VerifyConnection(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds,
			AuthenticationInfo authenticationInfo, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			return CreateClient(ds, null).VerifyConnection(context, requestContext, ds, authenticationInfo, handler, errorHandler);
		}

		/// <summary>
		/// Loads the item's table, with the given fields or all of them, into the loader.
		/// </summary>
		public TaskHandle LoadTable(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem,
			List<Field> fields, IDataLoader loader, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			string sql = GetQueryBuilder(GetTableName(ds, dsItem), fields, null, context, requestContext).BuildQuery();
			return CreateClient(ds, dsItem).RunDataQuery(context, requestContext, ds, dsItem, sql, fields, loader, handler, errorHandler);
		}

		/// <summary>
		/// Runs the dataset query on the warehouse and streams its rows into the loader.
		/// </summary>
		public void LoadAggregatedData(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem,
			DatasetMetadata metadata, DatasetQuery query, IDataLoader loader, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			IDbDatasetStorage storage = CreateAggregation(context, requestContext, ds, dsItem, metadata, query, errorHandler, out string sql, out List<DatasetField> fields);
			IDataRow row = storage == null ? null : loader.Prepare(fields.ConvertAll(field => new TableSchemaColumn { Name = field.Name, Label = field.Name, Type = field.DataType }), context, errorHandler);
			if (row != null)
			{
				storage.RunLoaderQuery(requestContext, sql, fields, loader, row, handler, errorHandler);
			}
		}

		/// <summary>
		/// Runs the dataset query on the warehouse and hands up to maxRows rows of values to the
		/// handler as a QueryResult.
		/// </summary>
		public void GetAggregatedValues(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem,
			DatasetMetadata metadata, DatasetQuery query, int maxRows, DataLayerObjectSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			IDbDatasetStorage storage = CreateAggregation(context, requestContext, ds, dsItem, metadata, query, errorHandler, out string sql, out List<DatasetField> fields);
			storage?.RunColumnsQuery(requestContext, sql, fields, maxRows, handler, errorHandler);
		}

		private IDbDatasetStorage CreateAggregation(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem,
			DatasetMetadata metadata, DatasetQuery query, DataLayerErrorBlock errorHandler, out string sql, out List<DatasetField> fields)
		{
			sql = null;
			fields = null;
			if (!IsAggregationSupported(ds, dsItem, query.Summarization))
			{
				errorHandler(new ReportPlusError("Aggregation is not supported for this data source"));
				return null;
			}

			string tableName = GetTableName(ds, dsItem);
			sql = CreateQueryGenerator(tableName, metadata).GenerateSql(context, requestContext, query, errorHandler);
			if (sql == null)
			{
				return null;
			}

			// The result's columns: the rows then the values of a summarization, else the fields.
			List<Field> columns = query.Summarization == null ? query.Fields : new List<Field>(query.Summarization.Rows);
			if (query.Summarization != null)
			{
				columns.AddRange(query.Summarization.Values.ConvertAll(value => new Field { FieldName = value.FieldName,
					DataType = value.Aggregation == DashboardAggregationType.Count ? DashboardDataType.Number : value.DataType }));
			}
			fields = columns.ConvertAll(column => new DatasetField { Name = column.FieldName, DataType = column.DataType });
			return CreateAggregationDatasetStorage(context, requestContext.UserContext, tableName, CreateClient(ds, dsItem), metadata, ds, dsItem);
		}
	}

	/// <summary>
	/// Describes a SQL provider and lists its databases, tables and views.
	/// </summary>
	public abstract class SqlBaseMetadataProvider : IMetadataProvider
	{
		public abstract ProviderMetadata GetProviderMetadata(IDataLayerContext context);

		protected abstract void AddDbElements(string database, CPList result, CPList dbRecords, SqlElementType elementType);

		protected abstract TaskHandle GetDatabases(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler);

		protected abstract TaskHandle GetTablesAndViews(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, string database,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler);

		protected abstract string GetMainProviderIcon();

		protected abstract string GetProviderId();

		/// <summary>
		/// The stand-in has no localisation, so the display name is the provider's id.
		/// </summary>
		protected string GetProviderLocalizedName()
		{
			return GetProviderId();
		}

		/// <summary>
		/// With no database, lists the databases; with one, its tables and views.
		/// </summary>
		public TaskHandle ListElements(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, string database,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			return database == null
				? GetDatabases(context, requestContext, ds, handler, errorHandler)
				: GetTablesAndViews(context, requestContext, ds, database, handler, errorHandler);
		}

		/// <summary>
		/// Runs the query at index, adds the elements of its rows to result, and goes on with the
		/// next; after the last one the handler gets every element.
		/// </summary>
		protected TaskHandle GetDbElements(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, ISqlClient client,
			string database, CPList queryInfos, int index, CPList result, DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			if (index >= queryInfos.Count)
			{
				handler(result);
				return new TaskHandle();
			}

			QueryInfo queryInfo = (QueryInfo)queryInfos[index];
			return client.RunMetadataQuery(context, requestContext, ds, queryInfo.Query, false, (CPList records) =>
			{
				AddDbElements(database, result, records, queryInfo.ElementType);
				GetDbElements(context, requestContext, ds, client, database, queryInfos, index + 1, result, handler, errorHandler);
			}, errorHandler);
		}
	}

	/// <summary>
	/// Builds a provider's SELECT: the selected fields, or with a summarization its rows (dates
	/// through the provider's buckets) and aggregated values grouped by the rows, and a row limit.
	/// </summary>
	public abstract class SqlBaseQueryBuilder
	{
		private readonly string _tableName;
		private readonly SummarizationSpec _summarization;
		protected bool useAnsiSqlLimit;

		protected SqlBaseQueryBuilder(string tableName, List<Field> filtersList, IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext,
			SummarizationSpec summarization, DatasetMetadata metadata)
		{
			_tableName = tableName;
			_summarization = summarization;
		}

		public List<Field> SelectedFields { get; set; }

		public int MaxRows { get; set; }

		protected abstract string GetSafeIdentifier(string fieldName);

		protected abstract bool SupportsCollate();

		protected abstract string BuildDateAggregationExpression(string columnIdentifier, int fiscalYearStartMonth, DashboardDateAggregationType aggregationType,
			bool localTimeZone, DashboardDataType dashboardDataType);

		public string BuildQuery()
		{
			List<string> columns = new List<string>();
			List<string> groups = new List<string>();
			if (_summarization == null)
			{
				columns = (SelectedFields ?? new List<Field>()).ConvertAll(field => GetSafeIdentifier(field.FieldName));
			}
			else
			{
				foreach (Field row in _summarization.Rows)
				{
					string expression = GetSafeIdentifier(row.FieldName);
					if (row.DataType != DashboardDataType.Text && row.DataType != DashboardDataType.Number)
					{
						expression = BuildDateAggregationExpression(expression, 1, row.DateAggregation, false, row.DataType);
					}
					groups.Add(expression);
					columns.Add(expression + " AS " + GetSafeIdentifier(row.FieldName));
				}
				foreach (Field value in _summarization.Values)
				{
					columns.Add(value.Aggregation.ToString().ToUpperInvariant() + "(" + GetSafeIdentifier(value.FieldName) + ") AS " + GetSafeIdentifier(value.FieldName));
				}
			}

			StringBuilder sql = new StringBuilder("SELECT ");
			if (MaxRows > 0 && !useAnsiSqlLimit)
			{
				sql.Append("TOP ").Append(MaxRows).Append(' ');
			}
			sql.Append(columns.Count == 0 ? "*" : string.Join(", ", columns)).Append(" FROM ").Append(_tableName);
			if (groups.Count > 0)
			{
				sql.Append(" GROUP BY ").Append(string.Join(", ", groups));
			}
			if (MaxRows > 0 && useAnsiSqlLimit)
			{
				sql.Append(" LIMIT ").Append(MaxRows);
			}
			return sql.ToString();
		}
	}

	/// <summary>
	/// Builds a provider's SQL for a dataset query: calculated fields through the provider's
	/// visitor, over the table, and the rest through the provider's query builder.
	/// </summary>
	public abstract class BaseSqlQueryGenerator : IQueryGenerator
	{
		private readonly string _table;
		private readonly DatasetMetadata _metadata;

		protected BaseSqlQueryGenerator(string table, DatasetMetadata dsMetadata)
		{
			_table = table;
			_metadata = dsMetadata;
		}

		protected abstract SqlBaseQueryBuilder GetNewQueryBuilder(string tableName, List<Field> filters, IDataLayerContext dataLayerContext,
			IDataLayerRequestContext requestContext, SummarizationSpec summarizationSpec, DatasetMetadata metadata);

		protected abstract string GetSafeIdentifier(string name);

		protected abstract BaseSqlDatasetQueryVisitor CreateDatasetQueryVisitor(IDataLayerContext context, DatasetQuery query);

		public abstract IQuery GenerateQuery(IDataLayerContext context, CqlSelectStatementNode cqlStatement, DataLayerErrorBlock errorHandler);

		/// <summary>
		/// Gives null when a calculated field can't be translated; the visitor has reported why.
		/// </summary>
		public string GenerateSql(IDataLayerContext context, IDataLayerRequestContext requestContext, DatasetQuery query, DataLayerErrorBlock errorHandler)
		{
			string table = _table;
			if (query.CalculatedFields.Count > 0)
			{
				BaseSqlDatasetQueryVisitor visitor = CreateDatasetQueryVisitor(context, query);
				List<string> expressions = new List<string>();
				foreach (KeyValuePair<string, DatasetQueryNode> calculatedField in query.CalculatedFields)
				{
					string expression = visitor.Visit(calculatedField.Value, errorHandler);
					if (expression == null)
					{
						return null;
					}
					expressions.Add(expression + " AS " + GetSafeIdentifier(calculatedField.Key));
				}
				// The calculated fields become columns of a derived table, so the builder treats
				// them as fields.
				table = "(SELECT *, " + string.Join(", ", expressions) + " FROM " + _table + ") AS " + GetSafeIdentifier("CALCULATED");
			}

			SqlBaseQueryBuilder builder = GetNewQueryBuilder(table, null, context, requestContext, query.Summarization, _metadata);
			builder.SelectedFields = query.Fields;
			builder.MaxRows = query.MaxRows;
			return builder.BuildQuery();
		}
	}
}
