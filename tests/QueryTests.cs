/*
 * Checks the SQL the Snowflake provider writes, without connecting: table names, summarized
 * queries with calculated fields and date buckets, and the visitor that turns formula trees into
 * Snowflake expressions. ProviderProbe reaches the provider's protected members. Item builds a
 * model item through the SDK classes, and F, R and C build function, field-reference and constant
 * nodes. Each translation case pairs one tree with its expected text. The failing cases expect no
 * SQL and exactly one reported error.
 */
using Infragistics.ReportPlus;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Providers.Snowflake;
using Reveal.Sdk.Data.Snowflake;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Calculated fields and the SQL rules that loading and aggregating rest on: table names, date
	/// buckets and the visitor's translations.
	/// </summary>
	public class QueryTests
	{
		/// <summary>
		/// Reaches the provider's table name and query generator as the host's SqlBaseProvider does.
		/// </summary>
		private class ProviderProbe : SnowflakeProvider
		{
			/// <summary>
			/// GetTableName takes the source and the item separately, so the probe passes the
			/// item's own DataSource.
			/// </summary>
			public string TableName(BaseDataSourceItem dsi) => GetTableName(dsi.DataSource, dsi);

			/// <summary>
			/// An empty DatasetMetadata and a context with null credentials are enough here,
			/// because only text is generated. Any translation failure goes to the error block.
			/// </summary>
			public string Sql(BaseDataSourceItem dsi, DatasetQuery query, DataLayerErrorBlock errorHandler) =>
				CreateQueryGenerator(TableName(dsi), new DatasetMetadata()).GenerateSql(new DataLayerContext(null), new DataLayerRequestContext(), query, errorHandler);
		}

		/// <summary>
		/// Only Account and Database are set on the source, and the schema and table go on the
		/// item. CreateModelDataSourceItem gives the engine-side form that the provider reads.
		/// </summary>
		private static BaseDataSourceItem Item(string database, string schema, string table) =>
			new RVSnowflakeDataSourceItem(new RVSnowflakeDataSource { Account = "acme", Database = database }) { Schema = schema, Table = table }.CreateModelDataSourceItem();

		private static DatasetQueryFunctionNode F(string name, params DatasetQueryNode[] parameters) => new DatasetQueryFunctionNode { FunctionName = name, Parameters = parameters.ToList() };

		private static DatasetQueryFieldReferenceNode R(string name) => new DatasetQueryFieldReferenceNode { FieldName = name };

		private static DatasetQueryConstantNode C(object value) => new DatasetQueryConstantNode { Value = value };

		private static Field Value(string name) => new Field { FieldName = name, DataType = DashboardDataType.Number };

		[Fact]
		public void CalculatedFieldIsAggregatedOnTheWarehouse()
		{
			// The calculated field is computed in a subquery aliased CALCULATED over the table.
			// The outer query groups by the month bucket and sums MARGIN, so the whole aggregation
			// is one statement, and MaxRows 10 becomes LIMIT 10.
			DatasetQuery query = new DatasetQuery
			{
				CalculatedFields = { ["MARGIN"] = F("mod", R("PRICE"), C(7)) },
				Summarization = new SummarizationSpec
				{
					Rows = { new Field { FieldName = "ORDER_DATE", DataType = DashboardDataType.Date, DateAggregation = DashboardDateAggregationType.Month } },
					Values = { Value("MARGIN") }
				},
				MaxRows = 10
			};

			string sql = new ProviderProbe().Sql(Item("DB", "S", "T"), query, error => Assert.Fail(error.Message));

			// The lower-case mod becomes MOD with both arguments cast to numeric. GROUP BY repeats
			// the full date_trunc expression rather than the alias.
			Assert.Equal("SELECT date_trunc('month', \"ORDER_DATE\") AS \"ORDER_DATE\", SUM(\"MARGIN\") AS \"MARGIN\" " +
				"FROM (SELECT *, MOD(CAST(\"PRICE\" AS numeric), CAST(7 AS numeric)) AS \"MARGIN\" FROM \"DB\".\"S\".\"T\") AS \"CALCULATED\" " +
				"GROUP BY date_trunc('month', \"ORDER_DATE\") LIMIT 10", sql);
		}

		[Fact]
		public void UntranslatableCalculatedFieldGivesNoQuery()
		{
			List<ReportPlusError> errors = new List<ReportPlusError>();
			// MONTHNAME with a locale has no translation, so the calculated field fails and the
			// whole query comes back null.
			DatasetQuery query = new DatasetQuery { CalculatedFields = { ["M"] = F("MONTHNAME", R("D"), C("fr")) }, Fields = { Value("M") } };

			Assert.Null(new ProviderProbe().Sql(Item("DB", "S", "T"), query, errors.Add));
			Assert.Single(errors);
		}

		/// <summary>
		/// Identifiers are double-quoted with inner quotes doubled, so D"B becomes "D""B". A null
		/// schema leaves an empty middle part, "DB".."T", while a null database drops the first
		/// part, giving "S"."T".
		/// </summary>
		[Theory]
		[InlineData("DB", "S", "T", "\"DB\".\"S\".\"T\"")]
		[InlineData("D\"B", "S", "T\"1", "\"D\"\"B\".\"S\".\"T\"\"1\"")]
		[InlineData("DB", null, "T", "\"DB\"..\"T\"")]
		[InlineData(null, "S", "T", "\"S\".\"T\"")]
		public void TableNameIsQualifiedAndQuoted(string database, string schema, string table, string expected)
		{
			Assert.Equal(expected, new ProviderProbe().TableName(Item(database, schema, table)));
		}

		/// <summary>
		/// Year, month, day, hour and minute buckets use date_trunc. Semester and quarter rebuild
		/// the first day from parts: for August, (8 - 1) / 6 truncates to 1, and 1 * 6 + 1 gives
		/// month 7. Time-of-day values are first placed on 2000-01-01 so that date_trunc has a
		/// timestamp. A day bucket on a time, or no bucket at all, leaves the column as it is.
		/// </summary>
		[Theory]
		[InlineData(DashboardDateAggregationType.Year, DashboardDataType.Date, "date_trunc('year', \"D\")")]
		[InlineData(DashboardDateAggregationType.Semester, DashboardDataType.Date, "date_from_parts(date_part('year', \"D\"), trunc((date_part('month', \"D\") - 1) / 6) * 6 + 1, 1)")]
		[InlineData(DashboardDateAggregationType.Quarter, DashboardDataType.Date, "date_from_parts(date_part('year', \"D\"), trunc((date_part('month', \"D\") - 1) / 3) * 3 + 1, 1)")]
		[InlineData(DashboardDateAggregationType.Month, DashboardDataType.DateTime, "date_trunc('month', \"D\")")]
		[InlineData(DashboardDateAggregationType.Day, DashboardDataType.DateTime, "date_trunc('day', \"D\")")]
		[InlineData(DashboardDateAggregationType.Day, DashboardDataType.TimeOfDay, "\"D\"")]
		[InlineData(DashboardDateAggregationType.Hour, DashboardDataType.DateTime, "date_trunc('hour', \"D\")")]
		[InlineData(DashboardDateAggregationType.Hour, DashboardDataType.TimeOfDay, "date_trunc('hour', timestamp_ntz_from_parts(date_from_parts(2000, 1, 1), \"D\"))")]
		[InlineData(DashboardDateAggregationType.Minute, DashboardDataType.DateTime, "date_trunc('minute', \"D\")")]
		[InlineData(DashboardDateAggregationType.Minute, DashboardDataType.TimeOfDay, "date_trunc('minute', timestamp_ntz_from_parts(date_from_parts(2000, 1, 1), \"D\"))")]
		[InlineData(DashboardDateAggregationType.None, DashboardDataType.Date, "\"D\"")]
		public void DateRowsGroupByTheirBucket(DashboardDateAggregationType bucket, DashboardDataType type, string expression)
		{
			DatasetQuery query = new DatasetQuery
			{
				Summarization = new SummarizationSpec { Rows = { new Field { FieldName = "D", DataType = type, DateAggregation = bucket } }, Values = { Value("N") } }
			};

			Assert.Equal("SELECT " + expression + " AS \"D\", SUM(\"N\") AS \"N\" FROM \"DB\".\"S\".\"T\" GROUP BY " + expression,
				new ProviderProbe().Sql(Item("DB", "S", "T"), query, error => Assert.Fail(error.Message)));
		}

		/// <summary>
		/// A string constant doubles its quote, so it's becomes 'it''s'. LOG defaults to base 10
		/// and puts the base first. NOW and TODAY are taken in UTC without a time zone. WEEKDAY
		/// adds 1 to dow. DATEDIFF with D floors hours over 24, and dh gives the hours left over.
		/// For RANDBETWEEN 1 to 10, the draw spans 10 values, and LEAST caps the result at 10 when
		/// a draw of 1 would give 11. Calls nest, as UPPER around YEAR shows.
		/// </summary>
		public static TheoryData<DatasetQueryNode, string> Translations => new TheoryData<DatasetQueryNode, string>
		{
			{ F("FIND", C("it's"), R("A\"B"), C(1)), "CHARINDEX('it''s', \"A\"\"B\")" },
			{ F("FIND", C("a"), R("S")), "CHARINDEX('a', \"S\")" },
			{ F("LOG", R("X")), "LOG(10, CAST(\"X\" AS numeric))" },
			{ F("LOG", R("X"), C(2)), "LOG(CAST(2 AS numeric), CAST(\"X\" AS numeric))" },
			{ F("LOG10", R("X")), "LOG(10, CAST(\"X\" AS numeric))" },
			{ F("NOW"), "CONVERT_TIMEZONE('UTC', CURRENT_TIMESTAMP())::timestamp_ntz" },
			{ F("TODAY"), "CONVERT_TIMEZONE('UTC', CURRENT_TIMESTAMP())::date::timestamp_ntz" },
			{ F("MONTHNAME", R("D")), "trim(to_char(\"D\",'MMMM'))" },
			{ F("DATE", C(2020)), "CAST(CAST(2020 AS TEXT) || '-01-01' AS TIMESTAMP)" },
			{ F("DATE", C(2020), C(5), C(7), C(13)), "CAST(CAST(2020 AS TEXT) || '-' || CAST(5 AS TEXT) || '-' || CAST(7 AS TEXT) || ' ' || CAST(13 AS TEXT) || ':00:00' AS TIMESTAMP)" },
			{ F("TIME", C(9), C(30)), "CAST(CAST(9 AS TEXT) || ':' || CAST(30 AS TEXT) || ':00' AS TIME)" },
			{ F("YEAR", R("D")), "date_part('year',\"D\")" },
			{ F("SECOND", R("D")), "date_part('second',\"D\")" },
			{ F("WEEKDAY", R("D")), "date_part('dow', \"D\")+1" },
			{ F("WEEKNUM", R("D")), "date_part('week',\"D\")" },
			{ F("MOD", R("A"), R("B")), "MOD(CAST(\"A\" AS numeric), CAST(\"B\" AS numeric))" },
			{ F("EXP", C(1.5)), "EXP(1.5)" },
			{ F("RAND"), "UNIFORM(0::float, 1::float, RANDOM())" },
			{ F("RANDBETWEEN", C(1), C(10)), "LEAST((10), FLOOR((1) + UNIFORM(0::float, 1::float, RANDOM()) * ((10)-(1)+1)))" },
			{ F("MID", R("S"), C(2), C(3)), "SUBSTRING(\"S\", 2, 3)" },
			{ F("TRUNC", R("X")), "TRUNC(\"X\")" },
			{ F("REPLACE", R("S"), C("a"), C("b")), "REPLACE(\"S\", 'a', 'b')" },
			{ F("ENDOFMONTH", R("D")), "last_day(\"D\")" },
			{ F("DATEDIFF", R("A"), R("B"), C("h")), "DATEDIFF(hour,\"A\",\"B\")" },
			{ F("DATEDIFF", R("A"), R("B"), C("D")), "FLOOR(DATEDIFF(hour,\"A\",\"B\") / 24)" },
			{ F("DATEDIFF", R("A"), R("B"), C("dh")), "DATEDIFF(hour,\"A\",\"B\") % 24" },
			{ F("TRUE"), "true" },
			{ F("FALSE"), "false" },
			{ F("EMPTY"), "NULL" },
			{ F("UPPER", F("YEAR", R("D"))), "UPPER(date_part('year',\"D\"))" },
		};

		/// <summary>
		/// The visitor is used on its own with a null-credential context, and any reported error
		/// fails the case.
		/// </summary>
		[Theory]
		[MemberData(nameof(Translations))]
		public void FormulasTranslateToSnowflakeSql(DatasetQueryNode formula, string expected)
		{
			Assert.Equal(expected, new SnowflakeDatasetQueryVisitor(new DataLayerContext(null)).Visit(formula, error => Assert.Fail(error.Message)));
		}

		/// <summary>
		/// Each case names the exact message reported. FIND rejects a start other than 1, MONTHNAME
		/// rejects a locale, DATEDIFF rejects the lapse w and a missing lapse, and ENDOFMONTH takes
		/// only one argument.
		/// </summary>
		public static TheoryData<DatasetQueryNode, string> Untranslatable => new TheoryData<DatasetQueryNode, string>
		{
			{ F("FIND", C("a"), R("S"), C(2)), "Invalid parameter for FIND, only 1 is supported for the start position" },
			{ F("MONTHNAME", R("D"), C("fr-FR")), "Monthname with locale parameter is not supported" },
			{ F("DATEDIFF", R("A"), R("B"), C("w")), "Invalid lapse for function DateDiff: w" },
			{ F("DATEDIFF", R("A"), R("B")), "Wrong number of parameters for function DateDiff" },
			{ F("ENDOFMONTH", R("A"), R("B")), "Wrong number of parameters for function EndOfMonth" },
		};

		[Theory]
		[MemberData(nameof(Untranslatable))]
		public void UntranslatableFormulasReportAndGiveNull(DatasetQueryNode formula, string message)
		{
			List<ReportPlusError> errors = new List<ReportPlusError>();

			// A failed translation both reports an error and gives null, so either one can be
			// checked.
			Assert.Null(new SnowflakeDatasetQueryVisitor(new DataLayerContext(null)).Visit(formula, errors.Add));
			Assert.Equal(message, Assert.Single(errors).Message);
		}
	}
}
