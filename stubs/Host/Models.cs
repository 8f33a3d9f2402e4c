// Stands in for the host SDK: the model objects that a dashboard stores for its data sources,
// items and fields.
using System.Collections.Generic;

namespace Infragistics.ReportPlus.DashboardModel
{
	/// <summary>
	/// Typed property bag of a model object. A missing key reads as null.
	/// </summary>
	public class NativeTypedDictionary : Dictionary<string, object>
	{
		public object GetObjectValue(string key)
		{
			return TryGetValue(key, out object value) ? value : null;
		}

		public void SetObjectValue(string key, object value)
		{
			this[key] = value;
		}

		public void RemoveKey(string key)
		{
			Remove(key);
		}
	}

	/// <summary>
	/// A stored data source: its id, title, provider key and settings.
	/// </summary>
	public class BaseDataSource
	{
		public string Id { get; set; }

		public string Title { get; set; }

		public string ProviderKey { get; set; }

		public NativeTypedDictionary Properties { get; } = new NativeTypedDictionary();
	}

	/// <summary>
	/// A stored data source item with the model of the data source it belongs to.
	/// </summary>
	public class BaseDataSourceItem
	{
		public string Id { get; set; }

		public string Title { get; set; }

		public string ProviderKey { get; set; }

		public BaseDataSource DataSource { get; set; }

		public NativeTypedDictionary Properties { get; } = new NativeTypedDictionary();
	}

	/// <summary>
	/// The type of a field's values.
	/// </summary>
	public enum DashboardDataType
	{
		Text,
		Number,
		Date,
		DateTime,
		Time,
		TimeOfDay
	}

	/// <summary>
	/// The bucket that a date row of a summarization groups by.
	/// </summary>
	public enum DashboardDateAggregationType
	{
		None,
		Year,
		Semester,
		Quarter,
		Month,
		Day,
		Hour,
		Minute
	}

	/// <summary>
	/// The aggregate that a value of a summarization is computed with.
	/// </summary>
	public enum DashboardAggregationType
	{
		Sum,
		Count,
		Avg,
		Min,
		Max
	}

	/// <summary>
	/// A field of a query: a row, a value or a selected column.
	/// </summary>
	public class Field
	{
		public string FieldName { get; set; }

		public DashboardDataType DataType { get; set; }

		public DashboardDateAggregationType DateAggregation { get; set; }

		public DashboardAggregationType Aggregation { get; set; }
	}

	/// <summary>
	/// Rows to group by and values to aggregate.
	/// </summary>
	public class SummarizationSpec
	{
		public List<Field> Rows { get; set; } = new List<Field>();

		public List<Field> Values { get; set; } = new List<Field>();
	}
}
