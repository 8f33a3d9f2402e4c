// Stands in for the host SDK: the shared list, JSON object, logger and error types that the
// plug-in uses. Only the members that src/ calls are here.
using System;
using System.Collections.Generic;

namespace Infragistics
{
	/// <summary>
	/// The host's untyped list, used for metadata rows and listing results.
	/// </summary>
	public class CPList : List<object>
	{
	}

	/// <summary>
	/// A JSON object as a dictionary of values by key.
	/// </summary>
	public class CPJSONObject : Dictionary<string, object>
	{
		public string ResolveStringForKey(string key)
		{
			return this[key] as string;
		}
	}

	/// <summary>
	/// The host's logger. The stand-in keeps no log, so messages are dropped.
	/// </summary>
	public interface ILogger
	{
		void Debug(string format, params object[] args);
	}

	/// <summary>
	/// Hands out the host's loggers.
	/// </summary>
	public class LoggerFactory
	{
		public static readonly LoggerFactory Instance = new LoggerFactory();

		public ILogger GetLogger(string name)
		{
			return new NullLogger();
		}

		private class NullLogger : ILogger
		{
			public void Debug(string format, params object[] args)
			{
			}
		}
	}
}

namespace Infragistics.Common
{
	/// <summary>
	/// Statistics of a stored dataset. The plug-in reads none, so it holds nothing.
	/// </summary>
	public class DatasetStats
	{
	}
}

namespace Infragistics.ReportPlus
{
	/// <summary>
	/// The kind of failure that an error reports.
	/// </summary>
	public enum ReportPlusErrorCode
	{
		GENERAL_ERROR,
		QUERY_ERROR,
		CREDENTIALS_INVALID
	}

	/// <summary>
	/// An error handed to a data-layer error block: a code, a message, the exception behind it and
	/// additional information by key.
	/// </summary>
	public class ReportPlusError
	{
		public const string ADDITIONAL_INFO_DS_ID = "dataSourceId";

		public ReportPlusErrorCode ErrorCode { get; }

		public string Message { get; }

		public Exception Exception { get; }

		public Dictionary<string, object> AdditionalInfo { get; } = new Dictionary<string, object>();

		public ReportPlusError(string message) : this(ReportPlusErrorCode.GENERAL_ERROR, message)
		{
		}

		public ReportPlusError(ReportPlusErrorCode errorCode, string message, Exception exception = null)
		{
			ErrorCode = errorCode;
			Message = message;
			Exception = exception;
		}

		public static ReportPlusError CreateError(Exception exception, string message = null)
		{
			return new ReportPlusError(ReportPlusErrorCode.GENERAL_ERROR, message ?? exception.Message, exception);
		}

		public void AddAdditionalInfo(string key, object value)
		{
			AdditionalInfo[key] = value;
		}

		public override string ToString()
		{
			return ErrorCode + ": " + Message;
		}
	}
}
