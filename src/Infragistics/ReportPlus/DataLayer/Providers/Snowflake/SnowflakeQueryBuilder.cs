/*
 * Produces Snowflake SQL fragments for the shared SQL query builder: identifiers in double quotes,
 * no COLLATE clauses, and date grouping expressions built from Snowflake date functions. Both
 * constructors end in the six-argument one, which switches on the base builder's ANSI limit flag.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using System;
using System.Collections.Generic;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
	public class SnowflakeQueryBuilder : SqlBaseQueryBuilder
	{
		public SnowflakeQueryBuilder(string tableName, List<Field> filtersList, IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext)
			: this(tableName, filtersList, dataLayerContext, requestContext, null, null)
		{
		}

		public SnowflakeQueryBuilder(string tableName, List<Field> filtersList, IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext, 
			SummarizationSpec summarization, DatasetMetadata metadata) : base(tableName, filtersList, dataLayerContext, requestContext, summarization, metadata)
		{
			// The four-argument constructor also reaches this line, so every instance has the flag
			// on.
			useAnsiSqlLimit = true;
		}

		/// <summary>
		/// Doubles embedded quotes and wraps the name in quotes; a null name gives an empty quoted
		/// identifier.
		/// </summary>
		protected override string GetSafeIdentifier(string fieldName)
		{
			return "\"" + fieldName?.Replace("\"", "\"\"") + "\"";
		}

		protected override bool SupportsCollate()
		{
			return false;
		}

		/// <summary>
		/// Year, month, day, hour and minute truncate the value. Semester and quarter rebuild the
		/// first day of the period from the year and month: for quarter, month 5 gives trunc(4 / 3)
		/// * 3 + 1 = 4, so April 1; for semester, month 8 gives trunc(7 / 6) * 6 + 1 = 7, so July
		/// 1. Any other aggregation type returns the column unchanged.
		/// </summary>
		protected override string BuildDateAggregationExpression(string columnIdentifier, int fiscalYearStartMonth, DashboardDateAggregationType aggregationType, 
			bool localTimeZone, DashboardDataType dashboardDataType)
		{
			switch(aggregationType)
			{
			case DashboardDateAggregationType.Year:
				return "date_trunc('year', " + columnIdentifier + ")";
			case DashboardDateAggregationType.Semester:
				return "date_from_parts(date_part('year', " + columnIdentifier + "), trunc((date_part('month', " + columnIdentifier + ") - 1) / 6) * 6 + 1, 1)";
			case DashboardDateAggregationType.Quarter:
				return "date_from_parts(date_part('year', " + columnIdentifier + "), trunc((date_part('month', " + columnIdentifier + ") - 1) / 3) * 3 + 1, 1)";
			case DashboardDateAggregationType.Month:
				return "date_trunc('month', " + columnIdentifier + ")";
			case DashboardDateAggregationType.Day:
				if (dashboardDataType == DashboardDataType.TimeOfDay)
				{
					// A time of day has no date part, so grouping by day leaves it as it is.
					return columnIdentifier;
				}

				return "date_trunc('day', " + columnIdentifier + ")";
			case DashboardDateAggregationType.Hour:
				if (dashboardDataType == DashboardDataType.TimeOfDay)
				{
					// The time is attached to a fixed date to form a timestamp that date_trunc can
					// cut to the hour. The minute case uses the same date, so all values share one
					// day.
					return "date_trunc('hour', timestamp_ntz_from_parts(date_from_parts(2000, 1, 1), " + columnIdentifier + "))";
				}

				return "date_trunc('hour', " + columnIdentifier + ")";
			case DashboardDateAggregationType.Minute:
				if (dashboardDataType == DashboardDataType.TimeOfDay)
				{
					return "date_trunc('minute', timestamp_ntz_from_parts(date_from_parts(2000, 1, 1), " + columnIdentifier + "))";
				}

				return "date_trunc('minute', " + columnIdentifier + ")";
			default:
				return columnIdentifier;
			}
		}
	}
}
