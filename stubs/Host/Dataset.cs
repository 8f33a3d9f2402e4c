// Stands in for the host SDK: dataset queries with their formula nodes, the dataset storage
// contract and the storage base that runs queries on a database connection.
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Engine.JSGeneration.Expressions;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Providers.Composite.Cql;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Infragistics.ReportPlus.DataLayer.Api.Dataset
{
	/// <summary>
	/// A node of a calculated field's formula.
	/// </summary>
	public abstract class DatasetQueryNode
	{
	}

	/// <summary>
	/// A function call with its arguments in formula order.
	/// </summary>
	public class DatasetQueryFunctionNode : DatasetQueryNode
	{
		public string FunctionName { get; set; }

		public List<DatasetQueryNode> Parameters { get; set; } = new List<DatasetQueryNode>();
	}

	/// <summary>
	/// A reference to a field of the dataset.
	/// </summary>
	public class DatasetQueryFieldReferenceNode : DatasetQueryNode
	{
		public string FieldName { get; set; }
	}

	/// <summary>
	/// A constant: text, a number, a boolean or null.
	/// </summary>
	public class DatasetQueryConstantNode : DatasetQueryNode
	{
		public object Value { get; set; }
	}

	/// <summary>
	/// What the host asks of a dataset: fields, calculated fields by name, a summarization and a
	/// row limit (0 for none).
	/// </summary>
	public class DatasetQuery
	{
		public List<Field> Fields { get; set; } = new List<Field>();

		public Dictionary<string, DatasetQueryNode> CalculatedFields { get; set; } = new Dictionary<string, DatasetQueryNode>();

		public SummarizationSpec Summarization { get; set; }

		public int MaxRows { get; set; }
	}
}

namespace Infragistics.ReportPlus.DataLayer.Providers.Composite.Cql
{
	/// <summary>
	/// A parsed CQL statement. The plug-in builds none.
	/// </summary>
	public class CqlSelectStatementNode
	{
	}

	/// <summary>
	/// Marks a provider that processes queries on its server.
	/// </summary>
	public interface IServerSideProcessingTransformer
	{
	}
}

namespace Infragistics.ReportPlus.DataLayer.Engine.JSGeneration.Expressions
{
	/// <summary>
	/// Values read by a columns query, a row an array in the order of the fields.
	/// </summary>
	public class QueryResult
	{
		public List<DatasetField> Fields { get; set; }

		public List<object[]> Rows { get; } = new List<object[]>();
	}
}

namespace Infragistics.ReportPlus.DataLayer.Engine.Expressions.Date
{
	/// <summary>
	/// The DATEDIFF function of the host's expression engine.
	/// </summary>
	public static class ExprFunctionNodeDatediff
	{
		public static ReportPlusError GetInvalidLapseError(string lapse)
		{
			return new ReportPlusError("Invalid lapse for function DateDiff: " + lapse);
		}
	}
}

namespace Infragistics.ReportPlus.DataLayer.Engine
{
	/// <summary>
	/// A field of a dataset with the type of its values.
	/// </summary>
	public class DatasetField
	{
		public string Name { get; set; }

		public DashboardDataType DataType { get; set; }
	}

	/// <summary>
	/// What the host knows of a dataset. The plug-in reads none of it, so it holds nothing.
	/// </summary>
	public class DatasetMetadata
	{
	}

	/// <summary>
	/// A query that a generator gives.
	/// </summary>
	public interface IQuery
	{
	}

	/// <summary>
	/// Turns the host's queries into a storage's queries.
	/// </summary>
	public interface IQueryGenerator
	{
		IQuery GenerateQuery(IDataLayerContext context, CqlSelectStatementNode cqlStatement, DataLayerErrorBlock errorHandler);
	}

	/// <summary>
	/// A dataset held by a storage.
	/// </summary>
	public interface IDbDataset
	{
	}

	/// <summary>
	/// Where a dataset is kept and queried.
	/// </summary>
	public interface IDbDatasetStorage
	{
		void RunColumnsQuery(IDataLayerRequestContext requestContext, string sql, List<DatasetField> fields, int maxRowsToRead, DataLayerObjectSuccessBlock handler, DataLayerErrorBlock errorHandler);

		void RunLoaderQuery(IDataLayerRequestContext requestContext, string sql, List<DatasetField> fields, IDataLoader loader, IDataRow row, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler);
	}

	/// <summary>
	/// Runs a storage's SQL on a database connection, reading each column by its field's type.
	/// </summary>
	public abstract class BaseQueryableStorage
	{
		protected BaseQueryableStorage(IDataLayerContext context, IDataLayerUserContext userContext)
		{
		}

		protected virtual DateTime ReadDateValue(DbDataReader reader, int column)
		{
			return reader.GetDateTime(column);
		}

		/// <summary>
		/// Reads up to maxRows rows. A failure goes to the error handler and gives null.
		/// </summary>
		protected QueryResult RunColumnsQuery(DbConnection connection, string sql, List<DatasetField> fields, int maxRows, DataLayerErrorBlock errorHandler)
		{
			try
			{
				QueryResult result = new QueryResult { Fields = fields };
				using (DbDataReader reader = ExecuteReader(connection, sql))
				{
					while (result.Rows.Count < maxRows && reader.Read())
					{
						object[] values = new object[fields.Count];
						for (int i = 0; i < fields.Count; i++)
						{
							values[i] = reader.IsDBNull(i) ? null : IsDate(fields[i]) ? ReadDateValue(reader, i) : reader.GetValue(i);
						}
						result.Rows.Add(values);
					}
				}
				return result;
			}
			catch (Exception e)
			{
				errorHandler(ReportPlusError.CreateError(e));
				return null;
			}
		}

		/// <summary>
		/// Streams every row into the loader, then finishes it and calls the handler.
		/// </summary>
		protected void RunLoaderQuery(DbConnection connection, string sql, List<DatasetField> fields, IDataLoader loader, IDataRow row, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
		{
			using (DbDataReader reader = ExecuteReader(connection, sql))
			{
				while (reader.Read())
				{
					for (int i = 0; i < fields.Count; i++)
					{
						object value = reader.GetValue(i);
						bool isNumber = fields[i].DataType == DashboardDataType.Number;
						double? number = isNumber && !(value is DBNull) ? TypeHelperObject.ConvertToNullableDouble(value) : null;
						if (value is DBNull || (isNumber && number == null))
						{
							row.SetNullValue(i);
						}
						else if (isNumber)
						{
							row.SetNumericValue(i, number.Value);
						}
						else if (IsDate(fields[i]))
						{
							row.SetDateValue(i, ReadDateValue(reader, i));
						}
						else
						{
							row.SetStringValue(i, value.ToString());
						}
					}
					if (!loader.AppendRow(errorHandler))
					{
						return;
					}
				}
			}
			if (loader.Finished(false, errorHandler))
			{
				handler();
			}
		}

		private static DbDataReader ExecuteReader(DbConnection connection, string sql)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			return command.ExecuteReader();
		}

		private static bool IsDate(DatasetField field)
		{
			return field.DataType == DashboardDataType.Date || field.DataType == DashboardDataType.DateTime || field.DataType == DashboardDataType.Time;
		}
	}
}
