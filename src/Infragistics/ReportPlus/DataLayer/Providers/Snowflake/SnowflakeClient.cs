/*
 * Runs SQL against Snowflake for the data layer in four ways. Data queries stream typed rows into
 * an IDataLoader, metadata queries return a list of row lists, connection checks just open and
 * close a connection, and RunWithConnection hands an open connection to a caller's block. Each
 * entry point first gets the authentication info, rejects anything that is not
 * AuthenticationCredentials, and builds a connection string through GetConnectionString, which
 * reports a missing account through the error handler and returns null. The work then runs on
 * context.TaskExecutor, and any exception there goes through HandleException so that Snowflake
 * error codes become ReportPlus error codes. Column types come from the reader's schema table via
 * ResolveActualColumType and the TypeMapping table.
 */
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Api;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using Snowflake.Data.Client;
using Snowflake.Data.Core;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
    public class SnowflakeClient : ISqlClient
    {
        /// <summary>
        /// Used as ConnectionTimeout on every connection string; the const int converts implicitly
        /// to the builder's uint property.
        /// </summary>
        private const int ConnectionTimeoutDefault = 120;

        /// <summary>
        /// When set, this overrides the database stored on the data source for every connection
        /// string this instance builds.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Streams the result of query into loader. handler runs only after every row is appended,
        /// loader.Finished returns true and the returned task is not cancelled. The returned
        /// TaskHandle is the same one whose IsCancelled is checked between rows.
        /// </summary>
        public TaskHandle RunDataQuery(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem, string query, List<Field> fieldList, IDataLoader loader, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            return ProvidersHelper.RunWithAuthenticationInfo(context, requestContext, ds, false, (AuthenticationInfo authenticationInfo) =>
            {
                // A null authentication info is allowed and gives a connection string with no user
                // or password; any other type that is not credentials is rejected before a
                // connection is made.
                if (authenticationInfo != null && !(authenticationInfo is AuthenticationCredentials))
                {
                    errorHandler.Invoke(new ReportPlusError("Invalid credentials type for Snowflake provider"));
                    return new TaskHandle();
                }
                AuthenticationCredentials credentials = (AuthenticationCredentials)authenticationInfo;
                
                // Get the connection string
                string connectionString = GetConnectionString(context, ds, dsItem, credentials, errorHandler);
                // GetConnectionString has already reported the error, so only an empty handle is
                // returned.
                if (connectionString == null)
                {
                    return new TaskHandle();
                }

                // The worker checks this handle and the caller receives it, so cancelling it stops
                // the read loop at the next row.
                TaskHandle task = new TaskHandle();
                
                context.TaskExecutor.ExecuteAsync(() =>
                {
                    try
                    {
                        using (SnowflakeDbConnection connection = new SnowflakeDbConnection())
                        {
                            connection.ConnectionString = connectionString;
                            connection.Open();

                            // Execute the query
                            DbCommand command = connection.CreateCommand();
                            command.CommandText = query;
                            DbDataReader reader = command.ExecuteReader();

                            // The schema table has one row per result column, in column order, so
                            // index i in schema matches reader[i].
                            DataTable dbSchema = reader.GetSchemaTable();
                            List<TableSchemaColumn> schema = GetSchema(dbSchema);
                            int colCount = schema.Count;
                            DashboardDataType[] colTypes = new DashboardDataType[colCount];
                            for (int i = 0; i < colCount; i++)
                            {
                                 colTypes[i] = schema[i].Type;
                            }
                            // A null row means the loader did not start; the method returns
                            // without calling Finished or handler.
                            IDataRow row = loader.Prepare(schema, context, errorHandler);
                            if (row == null)
                            {
                                return;
                            }

                            // Cancellation is checked before each row, so a cancelled task stops
                            // after the current row, and rows already appended stay in the loader.
                            while (reader.Read() && !task.IsCancelled)
                            {
                                for (int i = 0; i < colCount; i++)
                                {
                                    object value = reader[i];
                                    // Both null and DBNull become a null cell, whatever the column
                                    // type.
                                    if (value == null || value is DBNull)
                                    {
                                        row.SetNullValue(i);
                                        continue;
                                    }
                                    switch (colTypes[i])
                                    {
                                        case DashboardDataType.Number:
                                            {
                                                // Values that cannot be converted to double are
                                                // stored as null instead of failing the row.
                                                double? doubleValue = TypeHelperObject.ConvertToNullableDouble(value);
                                                if (doubleValue == null)
                                                {
                                                    row.SetNullValue(i);
                                                }
                                                else
                                                {
                                                    row.SetNumericValue(i, doubleValue.Value);
                                                }
                                            }
                                            break;

                                        case DashboardDataType.Date:
                                        case DashboardDataType.DateTime:
                                        case DashboardDataType.Time:
                                            // Date, DateTime and Time columns all go through
                                            // ConvertTo with their own column type and are stored
                                            // with SetDateValue; a null conversion result becomes
                                            // a null cell.
                                            DateTime? dateTimeValue = (DateTime?)TypeHelperObject.ConvertTo(value, colTypes[i]);
                                            if (dateTimeValue == null)
                                            {
                                                row.SetNullValue(i);
                                            }
                                            else
                                            {
                                                row.SetDateValue(i, dateTimeValue.Value);
                                            }
                                            break;

                                        // Text columns and any type not handled above store the
                                        // value's string form; for example, a column whose CLR
                                        // type is String maps to Text and is stored as is.
                                        default:
                                            string stringValue = value as string ?? value.ToString();
                                            row.SetStringValue(i, stringValue);
                                            break;
                                    }
                                }
                                // A false result from AppendRow ends the read without calling
                                // Finished or handler.
                                if (!loader.AppendRow(errorHandler))
                                {
                                    return;
                                }
                            }

                            // invoke the handler if not canceled
                            bool finished = loader.Finished(false, errorHandler);
                            // This means "not cancelled and finished". A cancelled task whose
                            // loader returns true skips the handler, and so does a task that was
                            // not cancelled but whose loader returns false.
                            if (!(task.IsCancelled || !finished)) 
                            {
                                handler.Invoke();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // This runs on the worker, so failures reach the caller only through
                        // errorHandler, never as exceptions from this method.
                        this.HandleException(context, exc, errorHandler, ds.Id);
                    }

                }, errorHandler);
                return task;
            }, errorHandler);
        }

        /// <summary>
        /// Returns raw rows for metadata lookups as a CPList of CPLists, one inner list per row
        /// with one entry per column, with no type mapping and no loader. The connection string is
        /// built without a data source item, so no schema is set.
        /// </summary>
        public TaskHandle RunMetadataQuery(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, string query, bool isDatabasesQuery, DataLayerListSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            return ProvidersHelper.RunWithAuthenticationInfo(context, requestContext, ds, false, (AuthenticationInfo authenticationInfo) =>
            {
                if (authenticationInfo != null && !(authenticationInfo is AuthenticationCredentials))
                {
                    errorHandler.Invoke(new ReportPlusError("Invalid credentials type for Snowflake provider"));
                    return new TaskHandle();
                }
                AuthenticationCredentials credentials = (AuthenticationCredentials)authenticationInfo;
                
                // Get the connection string
                string connectionString = GetConnectionString(context, ds, null, credentials, errorHandler);
                if (connectionString == null)
                {
                    return new TaskHandle();
                }

                TaskHandle task = new TaskHandle();
                
                context.TaskExecutor.ExecuteAsync(() =>
                {
                    try
                    {
                        using (SnowflakeDbConnection connection = new SnowflakeDbConnection())
                        {
                            connection.ConnectionString = connectionString;
                            connection.Open();

                            // Execute the query
                            DbCommand command = connection.CreateCommand();
                            command.CommandText = query;
                            DbDataReader reader = command.ExecuteReader();

                            // GetSchemaTable has one row per result column, so its row count is
                            // the column count.
                            int fieldCount = reader.GetSchemaTable().Rows.Count;
                            CPList data = new CPList();
                            while (reader.Read() && !task.IsCancelled)
                            {
                                CPList rowData = new CPList();
                                for (int i = 0; i < fieldCount; i++)
                                {
                                    object value = reader[i];
                                    // Nulls become empty strings, so each inner list always has
                                    // fieldCount entries.
                                    rowData.Add((value == null || value is DBNull) ? "" : value);
                                }
                                data.Add(rowData);
                            }
                            // If the task is cancelled during the read, the partial data is
                            // dropped and neither handler nor errorHandler is called.
                            if (!task.IsCancelled)
                            {
                                handler.Invoke(data);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        this.HandleException(context, exc, errorHandler, ds.Id);
                    }
                }, errorHandler);
                return task;
            }, errorHandler);
        }


        /// <summary>
        /// When no authentication info is passed, the stored info for ds is fetched first;
        /// otherwise the passed info goes through UnwrapEmptyCredentials before it is checked.
        /// </summary>
        public TaskHandle VerifyConnection(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, AuthenticationInfo authenticationInfo, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            if (authenticationInfo == null)
            {
                return ProvidersHelper.RunWithAuthenticationInfo(context, requestContext, ds, false, (AuthenticationInfo authInfo) =>
                {
                    return VerifyConnectionInternal(context, requestContext, ds, authInfo, handler, errorHandler);
                }, errorHandler);
            }
            return VerifyConnectionInternal(context, requestContext, ds, ProvidersHelper.UnwrapEmptyCredentials(authenticationInfo), handler, errorHandler);
        }

        /// <summary>
        /// Succeeds when a connection opens, and the connection is closed again before handler
        /// runs. The returned handle is not linked to the background work, so it cannot stop the
        /// check.
        /// </summary>
        private TaskHandle VerifyConnectionInternal(IDataLayerContext context, IDataLayerRequestContext requestContext,  BaseDataSource ds, AuthenticationInfo authenticationInfo, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            if (authenticationInfo != null && !(authenticationInfo is AuthenticationCredentials))
            {
                errorHandler.Invoke(new ReportPlusError("Invalid credentials type for Snowflake provider"));
                return new TaskHandle();
            }
            AuthenticationCredentials credentials = (AuthenticationCredentials)authenticationInfo;
            
            // Get the connection string
            string connectionString = GetConnectionString(context, ds, null, credentials, errorHandler);
            if (connectionString == null)
            {
                return new TaskHandle();
            }
            
            context.TaskExecutor.ExecuteAsync(() =>
            {
                try
                {
                    using (SnowflakeDbConnection connection = new SnowflakeDbConnection())
                    {
                        connection.ConnectionString = connectionString;
                        connection.Open();
                    }
                    handler.Invoke();
                }
                catch (Exception exc)
                {
                    this.HandleException(context, exc, errorHandler, ds.Id);
                }
            }, errorHandler);
            
            return new TaskHandle();
        }

        /// <summary>
        /// Gives block an open connection under the request user's impersonation, with the schema
        /// of the data source item set when an item is given.
        /// </summary>
        public TaskHandle RunWithConnection(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem, DataLayerObjectSuccessBlock block, DataLayerErrorBlock errorHandler)
        {
            return ProvidersHelper.RunWithAuthenticationInfo(context, requestContext, ds, false, (AuthenticationInfo authenticationInfo) =>
            {
                return RunWithConnectionInternal(context, requestContext, ds, dsItem, authenticationInfo, block, errorHandler);
            }, errorHandler);
        }

        private TaskHandle RunWithConnectionInternal(IDataLayerContext context, IDataLayerRequestContext requestContext, BaseDataSource ds, BaseDataSourceItem dsItem, AuthenticationInfo authenticationInfo, DataLayerObjectSuccessBlock block, DataLayerErrorBlock errorHandler)
        {
            if (authenticationInfo != null && !(authenticationInfo is AuthenticationCredentials))
            {
                errorHandler.Invoke(new ReportPlusError("Invalid credentials type for Snowflake provider"));
                return new TaskHandle();
            }
            AuthenticationCredentials credentials = (AuthenticationCredentials)authenticationInfo;
                
            // Get the connection string
            string connectionString = GetConnectionString(context, ds, dsItem, credentials, errorHandler);
            if (connectionString == null)
            {
                return new TaskHandle();
            }
            // Both the worker and the returned handle's cancel block capture this flag. It is read
            // only once, before the connection opens, so cancelling after that does not interrupt
            // block.
            bool cancelled = false;
            context.TaskExecutor.ExecuteAsync(() =>
            {
                try
                {
                    // The impersonation also covers opening the connection, so the login runs
                    // under the user context with these credentials.
                    context.Impersonation.RunImpersonated(requestContext.UserContext, credentials, new ExecutionBlock(() =>
                    {
                        using (SnowflakeDbConnection connection = new SnowflakeDbConnection())
                        {
                            if (!cancelled)
                            {
                                connection.ConnectionString = connectionString;
                                connection.Open();
                                // The connection is disposed as soon as block returns, so block
                                // must finish all its work with it synchronously.
                                block.Invoke(connection);
                            }
                        }
                    }));
                }
                catch (Exception exc)
                {
                    this.HandleException(context, exc, errorHandler, ds.Id);
                }
            }, errorHandler);
            return new TaskHandle(new DataLayerAsyncBlock(() =>
            {
                cancelled = true;
            }));
        }

        /// <summary>
        /// Returns null after calling errorHandler when the data source has no account. The
        /// database comes from the Database property if set, otherwise from ds. User and password
        /// are null when credentials is null.
        /// </summary>
        protected virtual string GetConnectionString(IDataLayerContext context, BaseDataSource ds, BaseDataSourceItem dsi, AuthenticationCredentials credentials, DataLayerErrorBlock errorHandler)
        {
            string account = SnowflakeProviderModel.Account(ds);
            if (string.IsNullOrEmpty(account))
            {
                ReportPlusError err = new ReportPlusError(ReportPlusErrorCode.QUERY_ERROR, "Account parameter is required");
                errorHandler.Invoke(err);
                return null;
            }
            
            // For DbConnectionStringBuilder, setting a key to null removes it instead of writing
            // an empty value.
            string host = SnowflakeProviderModel.Host(ds); // host can be null or empty
            string db = this.Database;
            if (string.IsNullOrEmpty(db))
            {
                // try to read it from ds
                db = SnowflakeProviderModel.Database(ds, null);
            }
            var builder = new WPFSnowflakeConnectionStringBuilder 
            {
                Account = account,
                Host = host,
                Database = db,
                User = credentials?.User,
                Password = credentials?.Password,
                ConnectionTimeout = ConnectionTimeoutDefault
            };
            
            // Callers that pass null, as metadata queries and connection checks do, get no schema
            // in the connection string.
            if (dsi != null)
            {
                builder.Schema = SnowflakeProviderModel.Schema(dsi);
            }
            // Warehouse and role always come from the data source, never from the item.
            builder.WareHouse = SnowflakeProviderModel.Warehouse(ds);
            builder.Role = SnowflakeProviderModel.Role(ds);
            
            return builder.ToString();
        }
        
        /// <summary>
        /// Turns the reader's schema table into TableSchemaColumns, using the column name as both
        /// name and label and mapping the type through ResolveActualColumType and then GetDataType.
        /// </summary>
        private List<TableSchemaColumn> GetSchema(DataTable dbSchema)
        {
            List<TableSchemaColumn> result = new List<TableSchemaColumn>();
            foreach (DataRow dataRow in dbSchema.Rows)
            {
                TableSchemaColumn column = new TableSchemaColumn();
                column.Name = dataRow["ColumnName"] as String;
                column.Label = column.Name;
                String type = ResolveActualColumType(dataRow);
                column.Type = GetDataType(type);
                result.Add(column);
            }
            return result;
        }
        
        /// <summary>
        /// Returns the lowercased CLR type name, for example "int64" for Int64 or "decimal" for
        /// Decimal. The one exception is columns whose provider type is SFDataType.DATE, which
        /// return "date" whatever their CLR type name, so they map to Date.
        /// </summary>
        private String ResolveActualColumType(DataRow dataRow) 
        {
            Type type = dataRow["DataType"] as Type;
            int? providerType = dataRow["ProviderType"] as int?;
            return (providerType != null && providerType == (int)SFDataType.DATE) ? "date" : type.Name.ToLowerInvariant();
        }
        
        /// <summary>
        /// Keys are the lowercase names that ResolveActualColumType produces, matched
        /// case-sensitively; for example, "boolean" maps to Number, "timespan" to Time and "date"
        /// to Date. A name that is not listed, such as "string", falls back to Text in GetDataType.
        /// </summary>
        public static readonly IDictionary<string, DashboardDataType> TypeMapping = new Dictionary<string, DashboardDataType>
        {
            {"bigint", DashboardDataType.Number},
            {"bit", DashboardDataType.Number},
            {"bool", DashboardDataType.Number},
            {"boolean", DashboardDataType.Number},
            {"dec", DashboardDataType.Number},
            {"decimal", DashboardDataType.Number},
            {"double", DashboardDataType.Number},
            {"float", DashboardDataType.Number},
            {"int", DashboardDataType.Number},
            {"int16", DashboardDataType.Number},
            {"int32", DashboardDataType.Number},
            {"int64", DashboardDataType.Number},
            {"integer", DashboardDataType.Number},
            {"money", DashboardDataType.Number},
            {"mediumint", DashboardDataType.Number},
            {"numeric", DashboardDataType.Number},
            {"single", DashboardDataType.Number},
            {"smallint", DashboardDataType.Number},
            {"smallmoney", DashboardDataType.Number},
            {"tinyint", DashboardDataType.Number},
            {"sbyte", DashboardDataType.Number},
            {"uint16", DashboardDataType.Number},
            {"uint32", DashboardDataType.Number},
            {"uint64", DashboardDataType.Number},
            {"time", DashboardDataType.Time},
            {"timespan", DashboardDataType.Time},
            {"date", DashboardDataType.Date},
            {"datetime", DashboardDataType.DateTime},
            {"datetime2", DashboardDataType.DateTime},
            {"datetimeoffset", DashboardDataType.DateTime},
            {"smalldatetime", DashboardDataType.DateTime},
            {"timestamp", DashboardDataType.DateTime},
        };
 
        /// <summary>
        /// Overridable lookup; any name missing from TypeMapping gives Text.
        /// </summary>
        protected virtual DashboardDataType GetDataType(String dbType)
        {
            return TypeMapping.ContainsKey(dbType) ? TypeMapping[dbType] : DashboardDataType.Text;
        }

        /// <summary>
        /// Snowflake exceptions are mapped by their provider error code, and a credentials failure
        /// also carries the data source id as additional info. Any other exception is wrapped by
        /// ReportPlusError.CreateError.
        /// </summary>
        private void HandleException(IDataLayerContext context, Exception exc, DataLayerErrorBlock errorHandler, String dsId)
        {
            SnowflakeDbException pvdExc = exc as SnowflakeDbException;
            if (pvdExc != null)
            {
                ReportPlusError error = new ReportPlusError(GetRPErrorCodeFromProviderErrorCode(context, pvdExc.ErrorCode), pvdExc.Message, exc);
                if (error.ErrorCode == ReportPlusErrorCode.CREDENTIALS_INVALID)
                {
                    error.AddAdditionalInfo(ReportPlusError.ADDITIONAL_INFO_DS_ID, dsId);
                }
                errorHandler.Invoke(error);
            }
            else
            {
                errorHandler.Invoke(ReportPlusError.CreateError(exc));
            }
        }
        
        private ReportPlusErrorCode GetRPErrorCodeFromProviderErrorCode(IDataLayerContext context, int code)
        {
            // This is the only provider code mapped to CREDENTIALS_INVALID; every other code
            // becomes QUERY_ERROR.
            if (code == 390100)
            {
                return ReportPlusErrorCode.CREDENTIALS_INVALID;
            }
            return ReportPlusErrorCode.QUERY_ERROR;
        }
    }
}
