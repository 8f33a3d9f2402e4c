/*
 * Runs SQL against one Snowflake table or view for aggregation queries and refuses any row-by-row
 * data loading. Column and loader queries each borrow a connection from the shared SnowflakeClient
 * through RunWithConnection. Inside that callback the connection object is cast to
 * SnowflakeDbConnection and handed to the BaseQueryableStorage methods, which execute the SQL and
 * read the rows. The stored table name and metadata are all GetQueryGenerator needs to build a
 * SnowflakeQueryGenerator, so the SQL passed to the run methods is expected to come from that
 * generator.
 */
using Infragistics;
using Infragistics.Common;
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Engine;
using Snowflake.Data.Client;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Infragistics.ReportPlus.DataLayer;
using Infragistics.ReportPlus.DataLayer.Engine.JSGeneration.Expressions;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
    /// <summary>
    /// Implements IDbDatasetStorage for query use only; loading members either report an error or
    /// do nothing.
    /// </summary>
    internal class SnowflakeAggregationDatasetStorage : BaseQueryableStorage, IDbDatasetStorage
    {
        /// <summary>
        /// Serves both as the Path value and as the table the query generator targets.
        /// </summary>
        private string _tableName;
        private DatasetMetadata _metadata;
        private SnowflakeClient _client;
        private BaseDataSource _ds;
        private BaseDataSourceItem _dsItem;
        private IDataLayerContext _context;
        private IDataLayerUserContext _userContext;
        private static readonly Infragistics.ILogger logger = Infragistics.LoggerFactory.Instance.GetLogger("SnowflakeAggregationDatasetStorage");

        /// <summary>
        /// Everything is stored as given, and context and userContext also go to the base class; no
        /// argument is checked for null here.
        /// </summary>
        public SnowflakeAggregationDatasetStorage(IDataLayerContext context, IDataLayerUserContext userContext, string tableName, SnowflakeClient client, DatasetMetadata metadata, BaseDataSource ds, BaseDataSourceItem dsItem)
            : base(context, userContext)
        {
            _context = context;
            _userContext = userContext;
            _tableName = tableName;
            _client = client;
            _metadata = metadata;
            _ds = ds;
            _dsItem = dsItem;
        }

        /// <summary>
        /// Reads the column with GetDateTime, so a column the reader cannot return as DateTime
        /// throws here.
        /// </summary>
        protected override DateTime ReadDateValue(DbDataReader reader, int column)
        {
            return reader.GetDateTime(column);
        }

        public string Path => _tableName;
        public void AttachDataset(IDbDataset dataset, string alias) { }
        /// <summary>
        /// Loading is rejected through errorHandler rather than by throwing, and BeginLoading
        /// starts nothing.
        /// </summary>
        public void BeginLoading(DataLayerErrorBlock errorHandler)
        {
            errorHandler(new ReportPlusError("Data loading not supported"));
        }
        public void CloseConnection() { }
        public IDataRow CreateRow()
        {
            return null;
        }
        /// <summary>
        /// Reports the same error as BeginLoading and returns false, so a load can never complete
        /// successfully.
        /// </summary>
        public bool EndLoading(DataLayerErrorBlock errorHandler)
        {
            errorHandler(new ReportPlusError("Data loading not supported"));
            return false;
        }

        public DatasetMetadata GetMetadata()
        {
            return _metadata;
        }

        /// <summary>
        /// Builds a new generator on each call, from the same table name and metadata given to the
        /// constructor.
        /// </summary>
        public IQueryGenerator GetQueryGenerator()
        {
            return new SnowflakeQueryGenerator(_tableName, _metadata);
        }

        public DatasetStats GetStats(List<TableSchemaColumn> schema)
        {
            return null;
        }

        public void Merge(IDbDatasetStorage storage) { }
        public bool RowFinished(IDataRow row, DataLayerErrorBlock errorHandler)
        {
            return true;
        }
        /// <summary>
        /// Results arrive through callbacks: handler receives the QueryResult only when the base
        /// method returns one, and failures go to errorHandler. errorHandler is also passed to
        /// RunWithConnection.
        /// </summary>
        public void RunColumnsQuery(IDataLayerRequestContext requestContext, string sql, List<DatasetField> fields, int maxRowsToRead, DataLayerObjectSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            _client.RunWithConnection(_context, requestContext, _ds, _dsItem, (connectionObject) =>
            {
                logger.Debug("[SQLServer] running query: {}", sql);
                SnowflakeDbConnection connection = (SnowflakeDbConnection)connectionObject;

                try
                {
                    // The base method reads at most maxRowsToRead rows and gets errorHandler, so a
                    // null result with no exception means nothing is passed to handler.
                    QueryResult queryResult = base.RunColumnsQuery(connection, sql, fields, maxRowsToRead, errorHandler);
                    if (queryResult != null)
                    {
                        handler(queryResult);
                    }
                }
                catch (Exception e)
                {
                    // Falls back to the full exception text when Message is null, so the reported
                    // error always carries some text.
                    errorHandler(ReportPlusError.CreateError(e, e.Message ?? e.ToString()));
                }
            }, errorHandler
            );
        }
        /// <summary>
        /// CQL loader queries are never run; the request fails through errorHandler and handler is
        /// never called.
        /// </summary>
        public void RunCqlLoaderQuery(IDataLayerRequestContext requestContext, string query, List<DatasetField> fields, IDataLoader loader, IDataRow row, Infragistics.CPList datasetsAlias, Dictionary<string, object> datasetsByAlias, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            errorHandler(new ReportPlusError("Not implemented"));
        }

        /// <summary>
        /// Unlike RunColumnsQuery, this callback has no try/catch; results and errors are left to
        /// the base RunLoaderQuery through handler and errorHandler.
        /// </summary>
        public void RunLoaderQuery(IDataLayerRequestContext requestContext, string sql, List<DatasetField> fields, IDataLoader loader, IDataRow row, DataLayerSuccessBlock handler, DataLayerErrorBlock errorHandler)
        {
            _client.RunWithConnection(_context, requestContext, _ds, _dsItem, (connectionObject) =>
            {
                logger.Debug("[SQLServer] running query: {}", sql);
                SnowflakeDbConnection connection = (SnowflakeDbConnection)connectionObject;
                base.RunLoaderQuery(connection, sql, fields, loader, row, handler, errorHandler);
            }, errorHandler
            );
        }

        /// <summary>
        /// No secondary loaders are offered for this storage.
        /// </summary>
        public bool SupportsSecondaryLoaders()
        {
            return false;
        }

        public void KeepData() { }

    }
}
