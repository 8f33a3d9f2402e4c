// Stands in for the host SDK: the base of the visitors that turn calculated-field formulas into
// a provider's SQL.
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Infragistics.ReportPlus.DataLayer.Engine
{
	/// <summary>
	/// Walks a formula: a function node pushes its parameter nodes in formula order and calls the
	/// Visit method of its name, which pops and renders them; a function with no method of its
	/// own renders as NAME(arg, ...).
	/// </summary>
	public abstract class BaseSqlDatasetQueryVisitor
	{
		protected BaseSqlDatasetQueryVisitor(IDataLayerContext context)
		{
		}

		/// <summary>
		/// Gives the node's SQL, or null after reporting through the error handler.
		/// </summary>
		public string Visit(DatasetQueryNode node, DataLayerErrorBlock errorHandler)
		{
			return VisitNode(node, new Stack<object>(), errorHandler);
		}

		private string VisitNode(object node, Stack<object> stack, DataLayerErrorBlock errorHandler)
		{
			if (node is DatasetQueryFieldReferenceNode fieldReference)
			{
				return VisitFieldReference(fieldReference, stack, errorHandler);
			}
			if (node is DatasetQueryConstantNode constant)
			{
				return ToLiteral(constant.Value);
			}

			DatasetQueryFunctionNode function = (DatasetQueryFunctionNode)node;
			foreach (DatasetQueryNode parameter in function.Parameters)
			{
				stack.Push(parameter);
			}
			switch (function.FunctionName.ToUpperInvariant())
			{
				case "FIND": return VisitFind(function, stack, errorHandler);
				case "LOG": return VisitLog(function, stack, errorHandler);
				case "LOG10": return VisitLog10(function, stack, errorHandler);
				case "NOW": return VisitNow(function, stack, errorHandler);
				case "TODAY": return VisitToday(function, stack, errorHandler);
				case "MONTHNAME": return VisitMonthName(function, stack, errorHandler);
				case "MONTHSHORTNAME": return VisitMonthShortName(function, stack, errorHandler);
				case "DATE": return VisitDate(function, stack, errorHandler);
				case "EMPTY": return VisitEmpty(function, stack, errorHandler);
				case "TIME": return VisitTime(function, stack, errorHandler);
				case "TRUE": return VisitTrue(function, stack, errorHandler);
				case "FALSE": return VisitFalse(function, stack, errorHandler);
				case "TRUNC": return VisitTrunc(function, stack, errorHandler);
				case "REPLACE": return VisitReplace(function, stack, errorHandler);
				case "YEAR": return VisitYear(function, stack, errorHandler);
				case "QUARTER": return VisitQuarter(function, stack, errorHandler);
				case "MONTH": return VisitMonth(function, stack, errorHandler);
				case "DAY": return VisitDay(function, stack, errorHandler);
				case "HOUR": return VisitHour(function, stack, errorHandler);
				case "MINUTE": return VisitMinute(function, stack, errorHandler);
				case "SECOND": return VisitSecond(function, stack, errorHandler);
				case "WEEKDAY": return VisitWeekDay(function, stack, errorHandler);
				case "WEEKNUM": return VisitWeekNum(function, stack, errorHandler);
				case "MOD": return VisitMod(function, stack, errorHandler);
				case "EXP": return VisitExp(function, stack, errorHandler);
				case "RAND": return VisitRand(function, stack, errorHandler);
				case "RANDBETWEEN": return VisitRandBetween(function, stack, errorHandler);
				case "MID": return VisitMid(function, stack, errorHandler);
				case "ENDOFMONTH": return VisitEndOfMonth(function, stack, errorHandler);
				case "DATEDIFF": return VisitDateDiff(function, stack, errorHandler);
				default: return VisitFunctionWithName(function, stack, function.FunctionName.ToUpperInvariant(), errorHandler);
			}
		}

		private static string ToLiteral(object value)
		{
			switch (value)
			{
				case null:
					return "NULL";
				case string text:
					return "'" + text.Replace("'", "''") + "'";
				case bool boolean:
					return boolean ? "true" : "false";
				default:
					return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Pops the node's parameters, the last argument first, and renders each; null when one
		/// of them can't be rendered.
		/// </summary>
		protected List<string> ProcessParameters(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
		{
			List<string> parameters = new List<string>();
			for (int i = 0; i < node.Parameters.Count; i++)
			{
				parameters.Add(VisitNode(stack.Pop(), stack, errorHandler));
			}
			return parameters.Contains(null) ? null : parameters;
		}

		/// <summary>
		/// The parameters in formula order, between prefix and suffix and joined by separator.
		/// </summary>
		protected string VisitFunction(DatasetQueryFunctionNode node, Stack<object> stack, string prefix, string separator, string suffix, DataLayerErrorBlock errorHandler)
		{
			List<string> parameters = ProcessParameters(node, stack, errorHandler);
			if (parameters == null)
			{
				return null;
			}
			parameters.Reverse();
			return prefix + string.Join(separator, parameters) + suffix;
		}

		protected string VisitFunctionWithName(DatasetQueryFunctionNode node, Stack<object> stack, string name, DataLayerErrorBlock errorHandler)
		{
			return VisitFunction(node, stack, name + "(", ", ", ")", errorHandler);
		}

		protected string UnsupportedFunctionWithName(string name, DataLayerErrorBlock errorHandler)
		{
			errorHandler(new ReportPlusError(name + " is not supported"));
			return null;
		}

		protected abstract string VisitFieldReference(DatasetQueryFieldReferenceNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitFind(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitLog(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitLog10(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitNow(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitToday(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMonthName(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMonthShortName(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitDate(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitEmpty(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitTime(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitTrue(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitFalse(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitTrunc(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitReplace(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitYear(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitQuarter(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMonth(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitDay(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitHour(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMinute(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitSecond(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitWeekDay(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitWeekNum(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMod(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitExp(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitRand(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitRandBetween(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitMid(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitEndOfMonth(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
		protected abstract string VisitDateDiff(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler);
	}
}
