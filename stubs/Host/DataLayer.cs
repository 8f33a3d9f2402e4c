// Stands in for the host SDK: the data layer's delegates, task handle, contexts and the loader
// that the host hands to providers.
using Infragistics.ReportPlus.DataLayer.Api;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Infragistics.ReportPlus.DataLayer
{
	public delegate void DataLayerErrorBlock(ReportPlusError error);

	public delegate void DataLayerSuccessBlock();

	public delegate void DataLayerListSuccessBlock(CPList list);

	public delegate void DataLayerObjectSuccessBlock(object result);

	public delegate void DataLayerAsyncBlock();

	public delegate void ExecutionBlock();

	/// <summary>
	/// A running task: cancelling it marks it cancelled and runs its cancel block.
	/// </summary>
	public class TaskHandle
	{
		private readonly DataLayerAsyncBlock _cancelBlock;

		public TaskHandle()
		{
		}

		public TaskHandle(DataLayerAsyncBlock cancelBlock)
		{
			_cancelBlock = cancelBlock;
		}

		public bool IsCancelled { get; private set; }

		public void Cancel()
		{
			IsCancelled = true;
			_cancelBlock?.Invoke();
		}
	}

	/// <summary>
	/// Runs work on the thread pool and hands any exception to the error handler.
	/// </summary>
	public class TaskExecutor
	{
		public Task ExecuteAsync(ExecutionBlock block, DataLayerErrorBlock errorHandler)
		{
			return Task.Run(() =>
			{
				try
				{
					block();
				}
				catch (Exception e)
				{
					errorHandler(ReportPlusError.CreateError(e));
				}
			});
		}
	}

	/// <summary>
	/// The stand-in impersonates no one: the block runs as the current process.
	/// </summary>
	public class Impersonation
	{
		public void RunImpersonated(IDataLayerUserContext userContext, AuthenticationCredentials credentials, ExecutionBlock block)
		{
			block();
		}
	}

	/// <summary>
	/// What the host gives every provider call: where work runs and the credentials that the
	/// application handed in.
	/// </summary>
	public interface IDataLayerContext
	{
		TaskExecutor TaskExecutor { get; }

		Impersonation Impersonation { get; }

		AuthenticationInfo Credentials { get; }
	}

	/// <summary>
	/// The host's context, with the credentials that the application hands in.
	/// </summary>
	public class DataLayerContext : IDataLayerContext
	{
		public DataLayerContext(AuthenticationInfo credentials)
		{
			Credentials = credentials;
		}

		public TaskExecutor TaskExecutor { get; } = new TaskExecutor();

		public Impersonation Impersonation { get; } = new Impersonation();

		public AuthenticationInfo Credentials { get; }
	}

	/// <summary>
	/// The user that a request runs for.
	/// </summary>
	public interface IDataLayerUserContext
	{
	}

	/// <summary>
	/// One request to the data layer.
	/// </summary>
	public interface IDataLayerRequestContext
	{
		IDataLayerUserContext UserContext { get; }
	}

	/// <summary>
	/// A request with no signed-in user.
	/// </summary>
	public class DataLayerRequestContext : IDataLayerRequestContext
	{
		public IDataLayerUserContext UserContext { get; set; }
	}

	/// <summary>
	/// A column of a loaded table.
	/// </summary>
	public class TableSchemaColumn
	{
		public string Name { get; set; }

		public string Label { get; set; }

		public DashboardModel.DashboardDataType Type { get; set; }
	}

	/// <summary>
	/// The row that a provider fills, one cell at a time, before it appends it to the loader.
	/// </summary>
	public interface IDataRow
	{
		void SetNullValue(int index);

		void SetNumericValue(int index, double value);

		void SetDateValue(int index, DateTime value);

		void SetStringValue(int index, string value);
	}

	/// <summary>
	/// Receives a provider's schema and rows.
	/// </summary>
	public interface IDataLoader
	{
		IDataRow Prepare(List<TableSchemaColumn> schema, IDataLayerContext context, DataLayerErrorBlock errorHandler);

		bool AppendRow(DataLayerErrorBlock errorHandler);

		bool Finished(bool cancelled, DataLayerErrorBlock errorHandler);
	}

	/// <summary>
	/// The plain loader that the host hands to providers: it keeps the schema and the rows it is
	/// given.
	/// </summary>
	public class DataLoader : IDataLoader, IDataRow
	{
		private object[] _row;

		public List<TableSchemaColumn> Schema { get; private set; }

		public List<object[]> Rows { get; } = new List<object[]>();

		public bool IsFinished { get; private set; }

		public IDataRow Prepare(List<TableSchemaColumn> schema, IDataLayerContext context, DataLayerErrorBlock errorHandler)
		{
			Schema = schema;
			_row = new object[schema.Count];
			return this;
		}

		public void SetNullValue(int index)
		{
			_row[index] = null;
		}

		public void SetNumericValue(int index, double value)
		{
			_row[index] = value;
		}

		public void SetDateValue(int index, DateTime value)
		{
			_row[index] = value;
		}

		public void SetStringValue(int index, string value)
		{
			_row[index] = value;
		}

		public bool AppendRow(DataLayerErrorBlock errorHandler)
		{
			Rows.Add((object[])_row.Clone());
			return true;
		}

		public bool Finished(bool cancelled, DataLayerErrorBlock errorHandler)
		{
			IsFinished = !cancelled;
			return true;
		}
	}

	/// <summary>
	/// String builder helpers of the host.
	/// </summary>
	public static class NativeDataLayerUtility
	{
		public static string GetStringFromBuilder(StringBuilder builder)
		{
			return builder.ToString();
		}

		public static bool IsStringBuilderEmpty(StringBuilder builder)
		{
			return builder.Length == 0;
		}
	}
}

namespace Infragistics.ReportPlus.DataLayer.Engine.Util
{
	using System.Globalization;
	using Infragistics.ReportPlus.DashboardModel;

	/// <summary>
	/// Names of the shared properties in model property bags.
	/// </summary>
	public static class EngineConstants
	{
		public const string HostPropertyName = "Host";
		public const string DatabasePropertyName = "Database";
		public const string SchemaPropertyName = "Schema";
		public const string TablePropertyName = "Table";
	}

	/// <summary>
	/// Converts the values that a database reader gives into the loader's numbers and dates.
	/// </summary>
	public static class TypeHelperObject
	{
		/// <summary>
		/// Numbers and numeric text give a double, booleans 1 or 0; anything else gives null.
		/// </summary>
		public static double? ConvertToNullableDouble(object value)
		{
			switch (value)
			{
				case bool b:
					return b ? 1 : 0;
				case string s:
					return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
				case IConvertible c when !(value is DateTime) && !(value is char):
					return c.ToDouble(CultureInfo.InvariantCulture);
				default:
					return null;
			}
		}

		/// <summary>
		/// For the date types, a DateTime from a DateTime, a DateTimeOffset, a TimeSpan (on day
		/// one) or date text, else null. Other types keep the value.
		/// </summary>
		public static object ConvertTo(object value, DashboardDataType type)
		{
			if (type != DashboardDataType.Date && type != DashboardDataType.DateTime && type != DashboardDataType.Time)
			{
				return value;
			}

			switch (value)
			{
				case DateTime dateTime:
					return dateTime;
				case DateTimeOffset offset:
					return offset.DateTime;
				case TimeSpan time:
					return new DateTime(time.Ticks);
				case string s:
					return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : (DateTime?)null;
				default:
					return null;
			}
		}
	}
}

namespace Infragistics.ReportPlus.DataLayer.Api
{
	/// <summary>
	/// Credentials of some kind for a data source.
	/// </summary>
	public class AuthenticationInfo
	{
	}

	/// <summary>
	/// A user name and password.
	/// </summary>
	public class AuthenticationCredentials : AuthenticationInfo
	{
		public AuthenticationCredentials(string user, string password)
		{
			User = user;
			Password = password;
		}

		public string User { get; }

		public string Password { get; }
	}

	/// <summary>
	/// Keys under which providers are registered.
	/// </summary>
	public static class ProviderKeys
	{
		public const string SnowflakeProviderKey = "SNOWFLAKE";
	}

	/// <summary>
	/// Kinds of data-source settings that the host's UI asks for.
	/// </summary>
	public enum PropertyDescriptorType
	{
		Text
	}

	/// <summary>
	/// A data-source setting that the host's UI asks for.
	/// </summary>
	public class PropertyDescriptor
	{
		public string Name { get; set; }

		public PropertyDescriptorType Type { get; set; }

		public bool Required { get; set; }
	}

	/// <summary>
	/// What a provider tells the host about itself.
	/// </summary>
	public class ProviderMetadata
	{
		public string DisplayName { get; set; }
		public string GroupId { get; set; }
		public string Id { get; set; }
		public bool IsContainer { get; set; }
		public bool IsResourceBased { get; set; }
		public string ItemType { get; set; }
		public string IconId { get; set; }
		public bool IsBlendingSupported { get; set; }
		public bool ServerSideAggregationSupported { get; set; }
		public bool ServerSideAggregationOptional { get; set; }
		public bool SameDatasourceServerSideCompositeSupported { get; set; }
		public List<string> SupportedPreCalculatedFunctions { get; set; }
		public List<PropertyDescriptor> DataSourceProperties { get; set; }
	}

	/// <summary>
	/// Describes a provider and lists what its data sources hold.
	/// </summary>
	public interface IMetadataProvider
	{
		ProviderMetadata GetProviderMetadata(IDataLayerContext context);

		TaskHandle ListElements(IDataLayerContext context, IDataLayerRequestContext requestContext, DashboardModel.BaseDataSource ds, string database,
			DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler);
	}

	/// <summary>
	/// Helpers that the host gives providers.
	/// </summary>
	public static class ProvidersHelper
	{
		/// <summary>
		/// Calls the block with the credentials that the application handed in. The stand-in
		/// keeps no credential cache, so there is nothing to refresh.
		/// </summary>
		public static TaskHandle RunWithAuthenticationInfo(IDataLayerContext context, IDataLayerRequestContext requestContext, DashboardModel.BaseDataSource ds,
			bool refresh, Func<AuthenticationInfo, TaskHandle> block, DataLayerErrorBlock errorHandler)
		{
			return block(context.Credentials);
		}

		/// <summary>
		/// Credentials with neither a user nor a password count as none.
		/// </summary>
		public static AuthenticationInfo UnwrapEmptyCredentials(AuthenticationInfo authenticationInfo)
		{
			AuthenticationCredentials credentials = authenticationInfo as AuthenticationCredentials;
			if (credentials != null && string.IsNullOrEmpty(credentials.User) && string.IsNullOrEmpty(credentials.Password))
			{
				return null;
			}

			return authenticationInfo;
		}

		public static PropertyDescriptor CreatePropertyDescriptor(string name, PropertyDescriptorType type, bool required)
		{
			return new PropertyDescriptor { Name = name, Type = type, Required = required };
		}
	}
}
