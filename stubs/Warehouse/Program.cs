// Stands in for the Snowflake service over PostgreSQL: the login and query endpoints that the
// Snowflake.Data connector calls, on https://localhost:443. A login opens PostgreSQL as the
// login's user with its password on the requested database; SHOW DATABASES, SHOW TABLES and
// SHOW VIEWS come from PostgreSQL's catalogs, and every other statement runs on PostgreSQL as it
// is. Arguments: the certificate's PEM file, its key's PEM file, PostgreSQL's port.
using Npgsql;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();

string postgresPort = args[2];
ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

app.MapPost("/session/v1/login-request", async (HttpRequest request) =>
{
	JsonNode login = (await JsonNode.ParseAsync(request.Body))["data"];
	Session session = new Session(new NpgsqlConnectionStringBuilder
	{
		Host = "127.0.0.1",
		Port = int.Parse(postgresPort),
		Username = (string)login["LOGIN_NAME"],
		Password = (string)login["PASSWORD"],
		Database = string.IsNullOrEmpty(request.Query["databaseName"]) ? "postgres" : request.Query["databaseName"].ToString(),
		Timezone = "UTC"
	}, request.Query["schemaName"]);
	try
	{
		using NpgsqlConnection connection = session.Open(null);
	}
	catch (NpgsqlException e)
	{
		return Results.Json(new { success = false, code = "390100", message = e.Message, data = (object)null });
	}

	string token = Guid.NewGuid().ToString("N");
	sessions[token] = session;
	// The session ID is always 1, and the master token is the session token itself, whereas
	// Snowflake gives each session its own ID and a separate master token.
	return Results.Json(new
	{
		success = true, code = (string)null, message = (string)null,
		data = new
		{
			token, masterToken = token, sessionId = 1, parameters = Array.Empty<object>(),
			sessionInfo = new
			{
				databaseName = (string)request.Query["databaseName"], schemaName = (string)request.Query["schemaName"],
				warehouseName = (string)request.Query["warehouse"], roleName = (string)request.Query["roleName"]
			}
		}
	});
});

app.MapPost("/queries/v1/query-request", async (HttpRequest request) =>
{
	string token = Regex.Match(request.Headers.Authorization.ToString(), "Token=\"(.*)\"").Groups[1].Value;
	if (!sessions.TryGetValue(token, out Session session))
	{
		return Results.Json(new { success = false, code = "390112", message = "Session no longer exists" });
	}

	string sql = ((string)(await JsonNode.ParseAsync(request.Body))["sqlText"]).Trim().TrimEnd(';');
	try
	{
		return Results.Json(new { success = true, data = Run(session, sql) });
	}
	catch (NpgsqlException e)
	{
		return Results.Json(new { success = false, code = "002003", message = e.Message, data = new { queryId = Guid.NewGuid().ToString(), sqlState = e.SqlState } });
	}
});

// Session close, heartbeat, telemetry and the rest.
app.MapPost("/{**path}", () => Results.Json(new { success = true }));
app.Run();

// SHOW statements read PostgreSQL's catalogs in Snowflake's column order; the rest run as they are.
static object Run(Session session, string sql)
{
	Match show = Regex.Match(sql, "^SHOW (DATABASES|TABLES|VIEWS)(?: IN DATABASE \"((?:[^\"]|\"\")*)\")?$", RegexOptions.IgnoreCase);
	string database = show.Groups[2].Success ? show.Groups[2].Value.Replace("\"\"", "\"") : null;
	const string schema = "CASE table_schema WHEN 'information_schema' THEN 'INFORMATION_SCHEMA' ELSE table_schema END";
	const string inDatabase = " WHERE table_catalog = @database AND table_schema <> 'pg_catalog' ORDER BY 2";
	switch (show.Success ? show.Groups[1].Value.ToUpperInvariant() : null)
	{
		case "DATABASES":
			// The created_on column here holds the time of the query rather than when each object
			// was created, and these SHOW results carry only the columns built below, whereas
			// Snowflake's SHOW output has many more, such as owner and comment.
			sql = "SELECT now()::timestamp AS created_on, datname AS name FROM pg_database WHERE NOT datistemplate ORDER BY 2";
			break;
		case "TABLES":
			sql = "SELECT now()::timestamp AS created_on, table_name AS name, table_catalog AS database_name, " + schema + " AS schema_name, 'TABLE' AS kind"
				+ " FROM information_schema.tables" + inDatabase.Replace("WHERE", "WHERE table_type = 'BASE TABLE' AND");
			break;
		case "VIEWS":
			sql = "SELECT now()::timestamp AS created_on, table_name AS name, '' AS reserved, table_catalog AS database_name, " + schema + " AS schema_name"
				+ " FROM information_schema.views" + inDatabase;
			break;
	}

	using NpgsqlConnection connection = session.Open(database);
	using NpgsqlCommand command = new NpgsqlCommand(sql, connection);
	if (show.Success)
	{
		command.Parameters.AddWithValue("database", database ?? session.ConnectionString.Database);
	}
	using NpgsqlDataReader reader = command.ExecuteReader();
	List<object> rowtype = new List<object>();
	for (int i = 0; i < reader.FieldCount; i++)
	{
		(string type, int scale) = SnowflakeType(reader.GetDataTypeName(i));
		// Precision, length and byteLength are the same for every column here, whereas Snowflake
		// reports them according to each column's type.
		rowtype.Add(new { name = reader.GetName(i), type, scale, precision = 38, length = 16777216, byteLength = 16777216, nullable = true });
	}

	List<string[]> rowset = new List<string[]>();
	while (reader.Read())
	{
		string[] row = new string[reader.FieldCount];
		for (int i = 0; i < reader.FieldCount; i++)
		{
			row[i] = reader.IsDBNull(i) ? null : Cell(reader.GetValue(i));
		}
		rowset.Add(row);
	}
	// All rows go back inline in this one response, whereas Snowflake splits large results into
	// chunks that the client fetches separately.
	return new { queryId = Guid.NewGuid().ToString(), rowtype, rowset, total = rowset.Count, returned = rowset.Count, parameters = Array.Empty<object>(), queryResultFormat = "json" };
}

// Snowflake's type, and scale for fixed, of a PostgreSQL type.
static (string, int) SnowflakeType(string postgresType)
{
	switch (Regex.Replace(postgresType, "\\(.*\\)", ""))
	{
		case "smallint": case "integer": case "bigint": return ("fixed", 0);
		case "numeric":
			Match scale = Regex.Match(postgresType, ",\\s*(\\d+)");
			return ("fixed", scale.Success ? int.Parse(scale.Groups[1].Value) : 9);
		case "real": case "double precision": return ("real", 0);
		case "boolean": return ("boolean", 0);
		case "date": return ("date", 0);
		case "time without time zone": return ("time", 9);
		case "timestamp without time zone": case "timestamp with time zone": return ("timestamp_ntz", 9);
		default: return ("text", 0);
	}
}

// A cell as Snowflake's JSON result format writes it.
static string Cell(object value)
{
	switch (value)
	{
		case bool boolean: return boolean ? "1" : "0";
		case DateOnly date: return (date.DayNumber - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber).ToString(CultureInfo.InvariantCulture);
		case DateTime dateTime: return Seconds(dateTime - DateTime.UnixEpoch);
		case TimeOnly time: return Seconds(time.ToTimeSpan());
		case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
		default: return value.ToString();
	}
}

static string Seconds(TimeSpan span)
{
	return (span.Ticks / (decimal)TimeSpan.TicksPerSecond).ToString("0.000000000", CultureInfo.InvariantCulture);
}

/// <summary>
/// A login: how to open PostgreSQL for it, and the schema that its statements run in.
/// </summary>
record Session(NpgsqlConnectionStringBuilder ConnectionString, string Schema)
{
	public NpgsqlConnection Open(string database)
	{
		NpgsqlConnectionStringBuilder connectionString = new NpgsqlConnectionStringBuilder(ConnectionString.ConnectionString);
		connectionString.Database = database ?? connectionString.Database;
		if (!string.IsNullOrEmpty(Schema))
		{
			connectionString.SearchPath = "\"" + Schema.Replace("\"", "\"\"") + "\", public";
		}
		NpgsqlConnection connection = new NpgsqlConnection(connectionString.ConnectionString);
		connection.Open();
		return connection;
	}
}
