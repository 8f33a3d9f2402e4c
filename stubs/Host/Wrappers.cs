// Stands in for the host SDK: the public data-source and item wrappers that an application
// describes its data with, their factory, and the data-source registry.
using Infragistics.ReportPlus.DashboardModel;
using Infragistics.ReportPlus.DataLayer.Engine.Util;
using Infragistics.ReportPlus.DataLayer.Providers.Sql;
using Reveal.Sdk.Data;
using System.Collections.Generic;

namespace Reveal.Sdk.Data
{
	/// <summary>
	/// A data source that an application describes; it becomes the host's model object.
	/// </summary>
	public abstract class RVDashboardDataSource
	{
		protected RVDashboardDataSource()
		{
		}

		protected RVDashboardDataSource(BaseDataSource modelDataSource)
		{
			Id = modelDataSource.Id;
			Title = modelDataSource.Title;
		}

		public string Id { get; set; }

		public string Title { get; set; }

		protected internal abstract string ProviderKey { get; }

		protected internal virtual BaseDataSource ToModelDataSource()
		{
			return new BaseDataSource { Id = Id, Title = Title, ProviderKey = ProviderKey };
		}
	}

	/// <summary>
	/// An item of a data source that an application describes; it becomes the host's model item
	/// with its data source's model attached.
	/// </summary>
	public abstract class RVDataSourceItem
	{
		protected RVDataSourceItem(RVDashboardDataSource dataSource)
		{
			DataSource = dataSource;
		}

		protected RVDataSourceItem(RVDashboardDataSource dataSource, BaseDataSourceItem modelDataSourceItem) : this(dataSource)
		{
			Id = modelDataSourceItem.Id;
			Title = modelDataSourceItem.Title;
		}

		public string Id { get; set; }

		public string Title { get; set; }

		public RVDashboardDataSource DataSource { get; }

		public virtual BaseDataSourceItem CreateModelDataSourceItem()
		{
			return new BaseDataSourceItem { Id = Id, Title = Title, ProviderKey = DataSource.ProviderKey, DataSource = DataSource.ToModelDataSource() };
		}
	}

	/// <summary>
	/// A resource that an item may come from.
	/// </summary>
	public interface IRVResourceItem
	{
	}

	/// <summary>
	/// Rebuilds a provider's wrappers from stored models.
	/// </summary>
	public interface IRVDataSourceFactory
	{
		RVDashboardDataSource DataSourceFromModel(BaseDataSource modelDataSource);

		RVDataSourceItem DataSourceItemFromModel(BaseDataSourceItem modelDataSourceItem, BaseDataSource modelDataSource, IRVResourceItem resourceItem);
	}
}

namespace Reveal.Sdk.Data.Engine.Api
{
	/// <summary>
	/// Where an application registers data-source providers.
	/// </summary>
	public interface IDataSourceRegistry
	{
		void AddDataSource(SqlBaseProvider provider, IRVDataSourceFactory factory);
	}

	/// <summary>
	/// Keeps each provider and its factory by the provider's key.
	/// </summary>
	public class DataSourceRegistry : IDataSourceRegistry
	{
		private readonly Dictionary<string, SqlBaseProvider> _providers = new Dictionary<string, SqlBaseProvider>();
		private readonly Dictionary<string, IRVDataSourceFactory> _factories = new Dictionary<string, IRVDataSourceFactory>();

		public void AddDataSource(SqlBaseProvider provider, IRVDataSourceFactory factory)
		{
			_providers[provider.ProviderKey] = provider;
			_factories[provider.ProviderKey] = factory;
		}

		public SqlBaseProvider GetProvider(string providerKey)
		{
			return _providers.GetValueOrDefault(providerKey);
		}

		public IRVDataSourceFactory GetFactory(string providerKey)
		{
			return _factories.GetValueOrDefault(providerKey);
		}
	}
}

namespace Infragistics.ReportPlus.DataLayer.Sql
{
	/// <summary>
	/// A data source on a SQL server: the server's host.
	/// </summary>
	public abstract class RVSqlPDSDataSource : RVDashboardDataSource
	{
		protected RVSqlPDSDataSource()
		{
		}

		protected RVSqlPDSDataSource(BaseDataSource modelDataSource) : base(modelDataSource)
		{
			Host = (string)modelDataSource.Properties.GetObjectValue(EngineConstants.HostPropertyName);
		}

		public string Host { get; set; }

		protected internal override BaseDataSource ToModelDataSource()
		{
			BaseDataSource modelDataSource = base.ToModelDataSource();
			modelDataSource.Properties.SetObjectValue(EngineConstants.HostPropertyName, Host);
			return modelDataSource;
		}
	}

	/// <summary>
	/// A table of a SQL data source: its database and table.
	/// </summary>
	public abstract class RVSqlPDSDataSourceItem : RVDataSourceItem
	{
		protected RVSqlPDSDataSourceItem(RVSqlPDSDataSource dataSource) : base(dataSource)
		{
		}

		protected RVSqlPDSDataSourceItem(RVSqlPDSDataSource dataSource, BaseDataSourceItem modelDataSourceItem) : base(dataSource, modelDataSourceItem)
		{
			Database = (string)modelDataSourceItem.Properties.GetObjectValue(EngineConstants.DatabasePropertyName);
			Table = (string)modelDataSourceItem.Properties.GetObjectValue(EngineConstants.TablePropertyName);
		}

		public string Database { get; set; }

		public string Table { get; set; }

		public override BaseDataSourceItem CreateModelDataSourceItem()
		{
			BaseDataSourceItem modelDataSourceItem = base.CreateModelDataSourceItem();
			modelDataSourceItem.Properties.SetObjectValue(EngineConstants.DatabasePropertyName, Database);
			modelDataSourceItem.Properties.SetObjectValue(EngineConstants.TablePropertyName, Table);
			return modelDataSourceItem;
		}
	}
}
