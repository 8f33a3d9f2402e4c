/*
 * Turns dataset expression function nodes into Snowflake SQL text, one Visit override per
 * function. Most overrides get the translated arguments from ProcessParameters. That list holds
 * the last argument first: FIND's start position is checked at index 0, and the builders walk the
 * list backwards to write arguments in call order. Each override returns the SQL text, or null
 * when it cannot translate the node. Some null returns also call errorHandler and some do not.
 * Date and time parts are built by casting each argument to text, joining them with separators and
 * casting back.
 */
using Infragistics.ReportPlus.DataLayer.Api.Dataset;
using Infragistics.ReportPlus.DataLayer.Engine;
using Infragistics.ReportPlus.DataLayer.Engine.Expressions.Date;
using Infragistics.ReportPlus.DataLayer.Engine.JSGeneration.Expressions;
using System;
using System.Collections.Generic;
using System.Text;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
    public class SnowflakeDatasetQueryVisitor : BaseSqlDatasetQueryVisitor
    {
        public SnowflakeDatasetQueryVisitor(IDataLayerContext context)
            : base(context)
        {
        }

        /// <summary>
        /// FIND becomes CHARINDEX. For FIND(f, w), parameters is [w, f] and the loop writes
        /// CHARINDEX(f, w). A third argument is the start position and is accepted only when its
        /// translated text is exactly "1", and then it is left out.
        /// </summary>
        protected override string VisitFind(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            List<string> parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null)
            {
                return null;
            }

            var parametersCount = parameters.Count;
            bool ignoreStartPosition;
            if (parametersCount == 3)
            {
                if (parameters[0] == null || !parameters[0].Equals("1"))
                {
                    errorHandler(new ReportPlusError("Invalid parameter for FIND, only 1 is supported for the start position"));
                    return null;
                }
                ignoreStartPosition = true;
            }
            else
            {
                ignoreStartPosition = false;
            }

            var builder = new StringBuilder();

            builder.Append("CHARINDEX(");
            bool first = true;
            for (int i = parametersCount - 1; i >= 0; i--)
            {
                // Skips index 0, which holds the start position, when that argument is being
                // dropped.
                if (!((i == 0) && ignoreStartPosition))
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        builder.Append(", ");

                    }
                    builder.Append(parameters[i]);
                }
            }
            builder.Append(")");

            return NativeDataLayerUtility.GetStringFromBuilder(builder);
        }

        /// <summary>
        /// Writes the field as a double-quoted identifier with embedded quotes doubled, so my"col
        /// becomes "my""col". A null name gives "".
        /// </summary>
        protected override string VisitFieldReference(DatasetQueryFieldReferenceNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return "\"" + (node.FieldName ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// LOG10 shares LOG's translation, and a single argument there already means base 10.
        /// </summary>
        protected override string VisitLog10(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitLog(node, stack, errorHandler);
        }

        /// <summary>
        /// Returns null with no error report for zero or more than two arguments. For LOG(x, b) the
        /// list is [b, x], so b is written first, in the base position of Snowflake's LOG(base,
        /// expr).
        /// </summary>
        protected override string VisitLog(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            var parametersCount = parameters == null ? 0 : parameters.Count;
            if (parametersCount == 0 || parametersCount > 2)
            {
                return null;
            }

            if (parametersCount == 1)
            {
                return "LOG(10, CAST(" + parameters[0] + " AS numeric))";
            }
            else
            {
                return "LOG(CAST(" + parameters[0] + " AS numeric), CAST(" + parameters[1] + " AS numeric))";
            }
        }

        /// <summary>
        /// Converts the current timestamp to UTC and drops the zone with timestamp_ntz, so the
        /// value does not depend on the session time zone.
        /// </summary>
        protected override string VisitNow(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return "CONVERT_TIMEZONE('UTC', CURRENT_TIMESTAMP())::timestamp_ntz";
        }

        protected override string VisitToday(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // The date of NOW, at midnight, so TODAY is the same on every session time zone.
            return "CONVERT_TIMEZONE('UTC', CURRENT_TIMESTAMP())::date::timestamp_ntz";
        }

        /// <summary>
        /// 'MMMM' gives the full month name, and trim removes any padding to_char adds. A second
        /// argument, such as a locale, is rejected.
        /// </summary>
        protected override string VisitMonthName(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null)
            {
                return null;
            }
            if (parameters.Count > 1)
            {
                return UnsupportedFunctionWithName("Monthname with locale parameter", errorHandler);
            }

            var param1 = parameters[0];
            return "trim(to_char(" + param1 + ",'MMMM'))";
        }

        /// <summary>
        /// 'MON' gives the abbreviated month name; a locale argument is rejected just as in
        /// MonthName.
        /// </summary>
        protected override string VisitMonthShortName(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null)
            {
                return null;
            }
            if (parameters.Count > 1)
            {
                return UnsupportedFunctionWithName("Monthshortname with locale parameter", errorHandler);
            }

            var param1 = parameters[0];
            return "trim(to_char(" + param1 + ",'MON'))";
        }

        /// <summary>
        /// With no arguments this is TODAY. Otherwise the arguments are joined in call order as
        /// text: '-' goes before the second and third, ' ' before the fourth and ':' before any
        /// later one, and the result is cast to TIMESTAMP.
        /// </summary>
        protected override string VisitDate(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null)
            {
                return null;
            }

            // For DATE(y, m) the output is CAST(CAST(y AS TEXT) || '-' || CAST(m AS TEXT) || '-01'
            // AS TIMESTAMP).
            int parametersCount = parameters.Count;
            if (parametersCount == 0)
            {
                return VisitToday(node, stack, errorHandler);
            }

            var builder = new StringBuilder();
            builder.Append("CAST(");

            int i = 0;
            for (int j = parametersCount - 1; j >= 0; j--)
            {
                if (i > 0)
                {
                    builder.Append(" || ");
                    if (i < 3)
                    {
                        builder.Append("'-'");
                    }
                    else if (i == 3)
                    {
                        builder.Append("' '");
                    }
                    else
                    {
                        builder.Append("':'");
                    }
                    builder.Append(" || ");
                }
                builder.Append("CAST(");
                builder.Append(parameters[j]);
                builder.Append(" AS TEXT)");
                i++;
            }

            // Missing parts are filled with their lowest value: month and day for one argument,
            // day for two. A 4-argument call gets minutes and seconds, and a 5-argument call gets
            // seconds. Three or six arguments get no padding.
            if (parametersCount == 1)
            {
                builder.Append(" || '-01-01'");
            }

            if (parametersCount == 2)
            {
                builder.Append(" || '-01'");
            }

            if (parametersCount == 4)
            {
                builder.Append(" || ':00:00'");
            }

            if (parametersCount == 5)
            {
                builder.Append(" || ':00'");
            }

            builder.Append(" AS TIMESTAMP)");

            return NativeDataLayerUtility.GetStringFromBuilder(builder);
        }

        protected override string VisitEmpty(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return "NULL";
        }

        /// <summary>
        /// With no arguments this returns NOW, a full timestamp rather than a TIME. Otherwise ':'
        /// goes before the second and third arguments, and '.' before the fourth and any later one.
        /// </summary>
        protected override string VisitTime(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null)
            {
                return null;
            }

            int parametersCount = parameters.Count;
            if (parametersCount == 0)
            {
                return VisitNow(node, stack, errorHandler);
            }

            var builder = new StringBuilder();
            builder.Append("CAST(");

            int i = 0;
            for (int j = parametersCount - 1; j >= 0; j--)
            {
                if (i > 0)
                {
                    if (i < 3)
                    {
                        builder.Append(" || ':' || ");
                    }
                    else
                    {
                        builder.Append(" || '.' || ");
                    }
                }
                builder.Append("CAST(");
                builder.Append(parameters[j]);
                builder.Append(" AS TEXT)");
                i++;
            }

            // TIME(h) becomes h:00:00 and TIME(h, m) becomes h:m:00 before the cast to TIME.
            if (parametersCount == 1)
            {
                builder.Append(" || ':00:00'");
            }

            if (parametersCount == 2)
            {
                builder.Append(" || ':00'");
            }

            builder.Append(" AS TIME)");

            return NativeDataLayerUtility.GetStringFromBuilder(builder);
        }

        protected override string VisitTrue(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return "true";
        }

        protected override string VisitFalse(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return "false";
        }

        protected override string VisitTrunc(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunctionWithName(node, stack, "TRUNC", errorHandler);
        }

        protected override string VisitReplace(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunctionWithName(node, stack, "REPLACE", errorHandler);
        }

        protected override string VisitYear(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Hands VisitFunction the opening text date_part('year', and the closing text ).
            // Quarter, month, day, hour, minute and second follow the same pattern with their own
            // part names.
            return VisitFunction(node, stack, "date_part('year',", ",", ")", errorHandler);
        }

        protected override string VisitQuarter(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('quarter',", ",", ")", errorHandler);
        }

        protected override string VisitMonth(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('month',", ",", ")", errorHandler);
        }

        protected override string VisitDay(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('day',", ",", ")", errorHandler);
        }

        protected override string VisitHour(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('hour',", ",", ")", errorHandler);
        }

        protected override string VisitMinute(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('minute',", ",", ")", errorHandler);
        }

        protected override string VisitSecond(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunction(node, stack, "date_part('second',", ",", ")", errorHandler);
        }

        protected override string VisitWeekDay(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // https://docs.snowflake.com/en/sql-reference/functions/date_part.html#dayofweekiso-dow
            // In order to match Dashboards desktop behaviour with WEEKDAY, Sunday is 1 and Monday is 2
            // We then add 1 ordinal to the value that Snowflake DOW returns
            return VisitFunction(node, stack, "date_part('dow', ", ",", ")+1", errorHandler);
        }

        protected override string VisitWeekNum(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Week numbers come from Snowflake's own 'week' part and are not computed here.
            return VisitFunction(node, stack, "date_part('week',", ",", ")", errorHandler);
        }

        /// <summary>
        /// Returns null with no error report unless there are exactly two arguments. MOD(7, 3)
        /// arrives as [3, 7], so parameters[1] is the dividend and the SQL becomes MOD(CAST(7 AS
        /// numeric), CAST(3 AS numeric)), which is 1.
        /// </summary>
        protected override string VisitMod(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null || parameters.Count != 2)
            {
                return null;
            }

            return "MOD(CAST(" + parameters[1] + " AS numeric), CAST(" + parameters[0] + " AS numeric))";
        }

        protected override string VisitExp(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            return VisitFunctionWithName(node, stack, "EXP", errorHandler);
        }

        protected override string VisitRand(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Float bounds make UNIFORM return a fractional value between 0 and 1 rather than an
            // integer.
            return "UNIFORM(0::float, 1::float, RANDOM())";
        }
        protected override string VisitRandBetween(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Needs exactly two arguments, or it returns null. Because the list is reversed, the
            // second argument is high.
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null || parameters.Count != 2)
            {
                return null;
            }

            var high = parameters[0];
            var low = parameters[1];
            // FLOOR(low + u*(high-low+1)) with u from 0 to 1, capped at high for u of exactly 1.
            // RANDBETWEEN(1,10) gives each of 1 to 10.
            return "LEAST((" + high + "), FLOOR((" + low + ") + UNIFORM(0::float, 1::float, RANDOM()) * ((" + high + ")-(" + low + ")+1)))";
        }

        protected override string VisitMid(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Maps directly to SUBSTRING, leaving the argument list to VisitFunctionWithName.
            return VisitFunctionWithName(node, stack, "SUBSTRING", errorHandler);
        }

        protected override string VisitEndOfMonth(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Unlike MOD and LOG, a wrong argument count here is reported through errorHandler
            // before returning null.
            var parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null || parameters.Count != 1)
            {
                errorHandler(new ReportPlusError("Wrong number of parameters for function EndOfMonth"));
                return null;
            }

            // last_day returns the final date of the argument's month.
            return "last_day(" + parameters[0] + ")";
        }

        protected override string VisitDateDiff(DatasetQueryFunctionNode node, Stack<object> stack, DataLayerErrorBlock errorHandler)
        {
            // Peek captures the top stack node before ProcessParameters runs. When it is a string
            // constant, its raw value is used as the lapse, so the comparison does not depend on
            // how the translated text quotes it.
            var peek = stack.Peek();
            List<string> parameters = base.ProcessParameters(node, stack, errorHandler);
            if (parameters == null || parameters.Count != 3)
            {
                errorHandler(new ReportPlusError("Wrong number of parameters for function DateDiff"));
                return null;
            }

            string lapse;
            if (peek is DatasetQueryConstantNode && ((DatasetQueryConstantNode)peek).Value is string)
            {
                lapse = ((DatasetQueryConstantNode)peek).Value + "";
            }
            else if (parameters[0] != null && parameters[0].Length > 0)
            {
                lapse = parameters[0];
            }
            else
            {
                errorHandler(new ReportPlusError("Only constant string values are supported for function DateDiff in lapse parameter"));
                return null;
            }

            if (lapse == null)
            {
                errorHandler(new ReportPlusError("Was not possible to obtain appropiate lapse"));
                return null;
            }

            // Upper-casing lets "h", "d" and "dh" match as well.
            string upper = lapse.ToUpper();

            if (upper == "H")
            {
                // difference in hours
                return "DATEDIFF(hour," + parameters[2] + "," + parameters[1] + ")";
            }
            else if (upper == "D")
            {
                // Whole days are the hour count divided by 24, rounded down. 50 hours gives 2, and
                // -50 hours gives -3 because FLOOR rounds toward negative infinity.
                return "FLOOR(DATEDIFF(hour," + parameters[2] + "," + parameters[1] + ") / 24)";
            }
            else if (upper == "DH")
            {
                // Gives the hours left after whole days: 50 hours gives 2.
                return "DATEDIFF(hour," + parameters[2] + "," + parameters[1] + ") % 24";
            }
            else
            {
                // Any other lapse is reported with the shared DateDiff lapse error, and the method
                // returns null.
                errorHandler(ExprFunctionNodeDatediff.GetInvalidLapseError(lapse));
            }

            return null;
        }
    }
}
