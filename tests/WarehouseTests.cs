/*
 * Drives the registered Snowflake provider against an endpoint on localhost that holds sample
 * SALES data. It checks connections, lists databases and tables, streams a table into a
 * DataLoader, and runs a quarterly aggregation both as loaded rows and as a returned QueryResult.
 * Every provider call reports through callbacks, so Run wraps each call in a TaskCompletionSource
 * and waits for either handler. Orders describes the PUBLIC.ORDERS item, and Context supplies the
 * ANALYST credentials, with overrides for the failing cases.
 */
using Infragistics;
using Infragistics.ReportPlus;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Engine.JSGeneration.Expressions;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using Reveal.Sdk.Data;
using Reveal.Sdk.Data.Engine.Api;
using Reveal.Sdk.Data.Snowflake;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Connecting, browsing, loading and aggregating through the real connector and the stand-in for
	/// the Snowflake service, which stubs/start-warehouse.sh starts with the sample data.
	/// </summary>
	public class WarehouseTests
	{
		/// <summary>
		/// The provider is taken from a registry, so registration is exercised as well. xUnit makes
		/// a new instance for each test, so each test gets its own provider.
		/// </summary>
		private readonly SqlBaseProvider _provider = new DataSourceRegistry().RegisterSnowflake().GetProvider(ProviderKeys.SnowflakeProviderKey);
		private readonly DataLayerRequestContext _request = new DataLayerRequestContext();

		private static BaseDataSourceItem Orders(string account = "SAMPLE") =>
			new RVSnowflakeDataSourceItem(new RVSnowflakeDataSource { Id = "sales", Account = account, Host = "localhost", Database = "SALES" }) { Schema = "PUBLIC", Table = "ORDERS" }
				.CreateModelDataSourceItem();

		/// <summary>
		/// The password parameter lets a test send wrong credentials while keeping the same user
		/// name.
		/// </summary>
		private static DataLayerContext Context(string password = "sample-password") => new DataLayerContext(new AuthenticationCredentials("ANALYST", password));

		/// <summary>
		/// Starts one provider call; gives what its handler got, or the error that it reported.
		/// </summary>
		private static (T, ReportPlusError) Run<T>(Action<Action<T>, DataLayerErrorBlock> start)
		{
			TaskCompletionSource<(T, ReportPlusError)> result = new TaskCompletionSource<(T, ReportPlusError)>();
			// TrySetResult ignores a second callback instead of throwing, so whichever handler
			// fires first decides the result.
			start(value => result.TrySetResult((value, null)), error => result.TrySetResult((default, error)));
			// The wait is asserted, so a call that never reports fails after two minutes instead
			// of hanging the run.
			Assert.True(result.Task.Wait(TimeSpan.FromMinutes(2)));
			return result.Task.Result;
		}

		private (bool, ReportPlusError) Verify(DataLayerContext context, BaseDataSource ds) =>
			Run<bool>((done, fail) => _provider.VerifyConnection(context, _request, ds, null, () => done(true), fail));

		[Fact]
		public void ConnectionCheckTellsGoodFromBadCredentialsAndMissingAccount()
		{
			Assert.Equal((true, null), Verify(Context(), Orders().DataSource));

			// Wrong credentials map to CREDENTIALS_INVALID and carry the data source's id, sales,
			// in the additional info.
			ReportPlusError wrongPassword = Verify(Context("wrong"), Orders().DataSource).Item2;
			Assert.Equal(ReportPlusErrorCode.CREDENTIALS_INVALID, wrongPassword.ErrorCode);
			Assert.Equal("sales", wrongPassword.AdditionalInfo[ReportPlusError.ADDITIONAL_INFO_DS_ID]);

			// A null account fails with a message naming the Account parameter.
			Assert.Equal("Account parameter is required", Verify(Context(), Orders(account: null).DataSource).Item2.Message);
		}

		[Fact]
		public void DatabasesAreListed()
		{
			CPList databases = Run<CPList>((done, fail) => _provider.GetMetadataProvider().ListElements(Context(), _request, Orders().DataSource, null, list => done(list), fail)).Item1;

			// With a null database, ListElements gives SqlDatabaseInfo entries. Given a database
			// name, as in the next test, it gives that database's tables and views.
			Assert.Contains("SALES", databases.Cast<SqlDatabaseInfo>().Select(database => database.Name));
		}

		[Fact]
		public void TablesAndViewsAreListedWithoutInformationSchema()
		{
			CPList elements = Run<CPList>((done, fail) => _provider.GetMetadataProvider().ListElements(Context(), _request, Orders().DataSource, "SALES", list => done(list), fail)).Item1;

			// The exact sequence pins both content and order: one table and one view, both in
			// PUBLIC.
			Assert.Equal(new[] { ("ORDERS", "PUBLIC", SqlElementType.Table), ("PAID_ORDERS", "PUBLIC", SqlElementType.View) },
				elements.Cast<SqlElementInfo>().Select(e => (e.Name, e.Schema, e.ElementType)));
		}

		[Fact]
		public void TableRowsStreamTypedWithNulls()
		{
			BaseDataSourceItem orders = Orders();
			DataLoader loader = new DataLoader();

			Assert.Null(Run<bool>((done, fail) => _provider.LoadTable(Context(), _request, orders.DataSource, orders, null, loader, () => done(true), fail)).Item2);

			// Integer and decimal columns alike arrive as Number and are read as doubles. The
			// time-only column arrives as DateTime on 1970-01-01, as 14:05:30 in row 1 shows.
			Assert.Equal(new[] { DashboardDataType.Number, DashboardDataType.Number, DashboardDataType.Text, DashboardDataType.Number, DashboardDataType.Date, DashboardDataType.DateTime, DashboardDataType.DateTime },
				loader.Schema.Select(column => column.Type));
			Assert.Equal(new object[] { 2.0, 80.25, "Globex", 0.0, new DateTime(2024, 2, 20), new DateTime(1970, 1, 1, 14, 5, 30), new DateTime(2024, 2, 20, 14, 5, 30, 250) }, loader.Rows[1]);
			// Nulls stay null in numeric, text and date-time columns rather than becoming zero or
			// empty text.
			Assert.Equal(new object[] { 4.0, null, null, null, new DateTime(2024, 11, 30), null, null }, loader.Rows[3]);
			// IsFinished shows that the loader was told the stream ended, not just fed rows.
			Assert.True(loader.IsFinished);
		}

		[Fact]
		public void FailingStatementIsAQueryError()
		{
			BaseDataSourceItem missing = Orders();
			// Pointing the item at a table that doesn't exist makes the statement itself fail.
			// That failure is reported as QUERY_ERROR, with the table name in its message.
			missing.Properties.SetObjectValue("Table", "MISSING");

			ReportPlusError error = Run<bool>((done, fail) => _provider.LoadTable(Context(), _request, missing.DataSource, missing, null, new DataLoader(), () => done(true), fail)).Item2;

			Assert.Equal(ReportPlusErrorCode.QUERY_ERROR, error.ErrorCode);
			Assert.Contains("MISSING", error.Message);
		}

		[Fact]
		public void AggregationByQuarterRunsOnTheWarehouse()
		{
			BaseDataSourceItem orders = Orders();
			// Quarter buckets come back as each quarter's first day. A quarter whose amounts are
			// all null sums to null, not zero. Rows are sorted before comparing, so their order
			// doesn't matter.
			DatasetQuery query = new DatasetQuery
			{
				Summarization = new SummarizationSpec
				{
					Rows = { new Field { FieldName = "ORDER_DATE", DataType = DashboardDataType.Date, DateAggregation = DashboardDateAggregationType.Quarter } },
					Values = { new Field { FieldName = "AMOUNT", DataType = DashboardDataType.Number } }
				}
			};
			(DateTime, double?)[] expected = { (new DateTime(2024, 1, 1), 200.75), (new DateTime(2024, 7, 1), 42), (new DateTime(2024, 10, 1), null), (new DateTime(2025, 1, 1), 15.75) };

			DataLoader loader = new DataLoader();
			Assert.Null(Run<bool>((done, fail) => _provider.LoadAggregatedData(Context(), _request, orders.DataSource, orders, new DatasetMetadata(), query, loader, () => done(true), fail)).Item2);
			Assert.Equal(expected, loader.Rows.Select(row => ((DateTime)row[0], (double?)row[1])).OrderBy(row => row.Item1));

			QueryResult values = (QueryResult)Run<object>((done, fail) => _provider.GetAggregatedValues(Context(), _request, orders.DataSource, orders, new DatasetMetadata(), query, 100, result => done(result), fail)).Item1;
			Assert.Equal(expected, values.Rows.Select(row => ((DateTime)row[0], row[1] == null ? (double?)null : Convert.ToDouble(row[1]))).OrderBy(row => row.Item1));
		}
	}
}
