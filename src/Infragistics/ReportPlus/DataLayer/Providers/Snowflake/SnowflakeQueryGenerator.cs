/*
 * Adapts the shared SQL query generator to Snowflake by supplying SnowflakeQueryBuilder instances,
 * double-quoted identifiers and a SnowflakeDatasetQueryVisitor. Unlike the builder that
 * SnowflakeProvider.GetQueryBuilder creates, the builder here receives the summarization spec and
 * the dataset metadata.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Providers.Composite.Cql;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using System;
using System.Collections.Generic;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
	public class SnowflakeQueryGenerator : BaseSqlQueryGenerator
	{
		public SnowflakeQueryGenerator(string table, DatasetMetadata dsMetadata) : base(table, dsMetadata)
		{
		}

		protected override SqlBaseQueryBuilder GetNewQueryBuilder(string tableName, List<Field> filters,
			IDataLayerContext dataLayerContext, IDataLayerRequestContext requestContext, 
			SummarizationSpec summarizationSpec, DatasetMetadata metadata)
		{
			// Uses the six-argument constructor, so the builder also gets the ANSI limit flag.
			return new SnowflakeQueryBuilder(tableName, filters, dataLayerContext, requestContext, 
				summarizationSpec, metadata);
		}

		/// <summary>
		/// Uses the same quoting rule as SnowflakeQueryBuilder.GetSafeIdentifier, so a name quoted
		/// by either class comes out the same.
		/// </summary>
		protected override string GetSafeIdentifier(string name)
		{
			return "\"" + name?.Replace("\"", "\"\"") + "\"";
		}

		protected override BaseSqlDatasetQueryVisitor CreateDatasetQueryVisitor(IDataLayerContext context, DatasetQuery query)
{
return new SnowflakeDatasetQueryVisitor(context);
}

public override IQuery GenerateQuery(IDataLayerContext context, CqlSelectStatementNode cqlStatement, DataLayerErrorBlock errorHandler)
{
errorHandler(new ReportPlusError("Not implemented"));
return null;
}
	}
}
