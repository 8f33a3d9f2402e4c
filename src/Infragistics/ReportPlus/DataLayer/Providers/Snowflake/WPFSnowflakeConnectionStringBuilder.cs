/*
 * Puts typed properties over the Snowflake connection string builder's keyed indexer, each
 * property reading and writing one key such as ACCOUNT, DB or WAREHOUSE. Several members hide base
 * members with new, so calls through a reference of this type use these accessors.
 * SnowflakeClient.GetConnectionString fills one of these builders, and its ToString output becomes
 * the connection string given to SnowflakeDbConnection.
 */
using Snowflake.Data.Client;

namespace Infragistics.ReportPlus.DataLayer.Providers.Snowflake
{
    public class WPFSnowflakeConnectionStringBuilder : SnowflakeDbConnectionStringBuilder
    {
        public string Account
        {
            get { return (string)this["ACCOUNT"]; }
            set { this["ACCOUNT"] = value; }
        }

        /// <summary>
        /// Stored under the key DB, not DATABASE.
        /// </summary>
        public string Database
        {
            get { return (string)this["DB"]; }
            set { this["DB"] = value; }
        }

        public new string Host
        {
            get { return (string)this["HOST"]; }
            set { this["HOST"] = value; }
        }

        public new string Password
        {
            get { return (string)this["PASSWORD"]; }
            set { this["PASSWORD"] = value; }
        }

        public string Role
        {
            get { return (string)this["ROLE"]; }
            set { this["ROLE"] = value; }
        }

        public string Schema
        {
            get { return (string)this["SCHEMA"]; }
            set { this["SCHEMA"] = value; }
        }

        public new string User
        {
            get { return (string)this["USER"]; }
            set { this["USER"] = value; }
        }

        public string WareHouse
        {
            get { return (string)this["WAREHOUSE"]; }
            set { this["WAREHOUSE"] = value; }
        }

        /// <summary>
        /// The getter casts to uint, so it expects the value to be stored as a uint, as this setter
        /// does.
        /// </summary>
        public new uint ConnectionTimeout
        {
            get { return (uint)this["CONNECTION_TIMEOUT"]; }
            set { 
                    this["CONNECTION_TIMEOUT"] = value;
                }
        }

        public new string Authenticator
        {
            get { return (string)this["AUTHENTICATOR"]; }
            set { this["AUTHENTICATOR"] = value; }
        }

        public new bool ValidateDefaultParameters
        {
            get { return (bool)this["VALIDATE_DEFAULT_PARAMETERS"]; }
            set { this["VALIDATE_DEFAULT_PARAMETERS"] = value; }
        }
    }
}
