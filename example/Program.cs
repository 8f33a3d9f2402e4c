// The start: does the host's part for the plug-in, on the stand-in host. Arguments as
// --name value pairs: account, host, user, password, database, warehouse, role, schema, table,
// and for one aggregation sum (a number field) and by (a date field and its bucket, FIELD:Month).
using Infragistics;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using Reveal.Sdk.Data;
using Reveal.Sdk.Data.Engine.Api;
using Reveal.Sdk.Data.Snowflake;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

// Arguments are read in pairs, so an odd trailing argument is dropped and a repeated name keeps
// its last value; for example "--table ORDERS --sum" sets only table.
Dictionary<string, string> options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
	// TrimStart removes every leading dash, so "--user" and "-user" both give the key "user".
	options[args[i].TrimStart('-')] = args[i + 1];
}
// An option that was not given reads as null rather than throwing.
string Option(string name) => options.GetValueOrDefault(name);

DataLayerContext context = new DataLayerContext(new AuthenticationCredentials(Option("user"), Option("password")));
DataLayerRequestContext request = new DataLayerRequestContext();
DataSourceRegistry registry = new DataSourceRegistry().RegisterSnowflake();

RVSnowflakeDataSource dataSource = new RVSnowflakeDataSource
{
	Id = "snowflake", Title = "Snowflake", Account = Option("account"), Host = Option("host"), Database = Option("database"),
	Warehouse = Option("warehouse"), Role = Option("role")
};
RVSnowflakeDataSourceItem item = new RVSnowflakeDataSourceItem(dataSource) { Id = "table", Schema = Option("schema"), Table = Option("table") };
BaseDataSourceItem itemModel = item.CreateModelDataSourceItem();
BaseDataSource dataSourceModel = itemModel.DataSource;
// The provider is looked up under the model's provider key, so the registry must already hold the
// Snowflake registration made above.
SqlBaseProvider provider = registry.GetProvider(dataSourceModel.ProviderKey);

try
{
	ProviderMetadata metadata = provider.GetMetadataProvider().GetProviderMetadata(context);
	Console.WriteLine("Provider " + metadata.Id + ", settings: " + string.Join(", ", metadata.DataSourceProperties.Select(p => p.Name + (p.Required ? " (required)" : ""))));

	// Wait blocks until the success or error block runs; an error becomes an exception that the
	// catch below turns into exit code 1.
	Wait<object>((done, fail) => provider.VerifyConnection(context, request, dataSourceModel, null, () => done(null), fail));
	Console.WriteLine("Connection: ok");

	// Each listing row is cast to SqlDatabaseInfo, so a row of any other type throws
	// InvalidCastException and ends in the catch.
	CPList databases = Wait<CPList>((done, fail) => provider.GetMetadataProvider().ListElements(context, request, dataSourceModel, null, list => done(list), fail));
	Console.WriteLine("Databases: " + string.Join(", ", databases.Cast<SqlDatabaseInfo>().Select(database => database.Name)));

	CPList elements = Wait<CPList>((done, fail) => provider.GetMetadataProvider().ListElements(context, request, dataSourceModel, dataSource.Database, list => done(list), fail));
	Console.WriteLine("Tables and views of " + dataSource.Database + ": " + string.Join(", ", elements.Cast<SqlElementInfo>().Select(e => e.Schema + "." + e.Name + " (" + e.ElementType + ")")));

	// Passing null fields leaves the query builder with no selected columns, so it selects every
	// column.
	DataLoader rows = Wait<DataLoader>((done, fail) => { DataLoader loader = new DataLoader(); provider.LoadTable(context, request, dataSourceModel, itemModel, null, loader, () => done(loader), fail); });
	Print(item.Table, rows);

	// The aggregation runs only when both sum and by are given.
	if (Option("sum") != null && Option("by") != null)
	{
		// Without a colon, by[1] throws IndexOutOfRangeException; Enum.Parse ignores case, so
		// "date:month" works, and an unknown bucket name throws ArgumentException.
		string[] by = Option("by").Split(':');
		// The value field's Aggregation is left at its default, Sum, so the builder emits
		// SUM(field) AS field, grouped by the date field's bucket expression.
		DatasetQuery query = new DatasetQuery
		{
			Summarization = new SummarizationSpec
			{
				Rows = { new Field { FieldName = by[0], DataType = DashboardDataType.DateTime, DateAggregation = Enum.Parse<DashboardDateAggregationType>(by[1], true) } },
				Values = { new Field { FieldName = Option("sum"), DataType = DashboardDataType.Number } }
			}
		};
		// LoadAggregatedData returns nothing; Wait completes only when the loader has finished and
		// the handler runs.
		DataLoader aggregated = Wait<DataLoader>((done, fail) => { DataLoader loader = new DataLoader(); provider.LoadAggregatedData(context, request, dataSourceModel, itemModel, new DatasetMetadata(), query, loader, () => done(loader), fail); });
		Print("Sum of " + Option("sum") + " by " + by[1].ToLowerInvariant() + " of " + by[0], aggregated);
	}
	return 0;
}
catch (Exception e)
{
	Console.Error.WriteLine("Failed: " + e.Message);
	return 1;
}

// Starts one provider call and waits for its handler or its error handler.
static T Wait<T>(Action<Action<T>, DataLayerErrorBlock> start)
{
	TaskCompletionSource<T> result = new TaskCompletionSource<T>();
	// TrySet ignores a second callback, and the error text is its code and message, for example
	// "GENERAL_ERROR: ...".
	start(value => result.TrySetResult(value), error => result.TrySetException(new Exception(error.ToString())));
	// This blocks the calling thread until one of the callbacks has run.
	return result.Task.GetAwaiter().GetResult();
}

static void Print(string title, DataLoader loader)
{
	Console.WriteLine(title + ":");
	Console.WriteLine("  " + string.Join(" | ", loader.Schema.Select(column => column.Name + " (" + column.Type + ")")));
	foreach (object[] row in loader.Rows)
	{
		// Dates use a fixed pattern and other values the invariant culture, so 1234.5 prints as
		// "1234.5" and a missing value as "null".
		Console.WriteLine("  " + string.Join(" | ", row.Select(value => value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value ?? "null", CultureInfo.InvariantCulture))));
	}
}
