// Stand-in for the v7 business objects (GARRATO.Data): plain ADO.NET over the database the
// settings name, FirebirdClient for Firebird and SqlClient for SQL Server. Each call opens its
// own connection and closes it before returning.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
using GARRATO.Profile;

namespace GARRATO.Data
{
    public static class GARRATODatabaseFactory
    {
        public static GARRATODatabase CreateDatabase(AyaNovaConnectionSettings s)
        {
            if (s == null) throw new ArgumentNullException("s", "No AyaNova connection settings.");
            return new GARRATODatabase(s);
        }
    }

    public class DBCommandWrapper
    {
        internal readonly string Sql;
        internal readonly List<Tuple<string, DbType, object>> Parameters = new List<Tuple<string, DbType, object>>();

        internal DBCommandWrapper(string sql)
        {
            Sql = sql;
        }

        public void AddInParameter(string name, DbType type, object value)
        {
            Parameters.Add(Tuple.Create(name, type, value));
        }
    }

    public class GARRATODatabase
    {
        readonly AyaNovaConnectionSettings _settings;

        internal GARRATODatabase(AyaNovaConnectionSettings settings)
        {
            _settings = settings;
        }

        internal bool IsFirebird
        {
            get { return _settings.DBType == AyaNovaConnectionSettings.DataBaseType.Firebird; }
        }

        DbProviderFactory Provider
        {
            get { return IsFirebird ? (DbProviderFactory)FirebirdClientFactory.Instance : SqlClientFactory.Instance; }
        }

        public DBCommandWrapper GetSqlStringCommandWrapper(string sql)
        {
            return new DBCommandWrapper(sql);
        }

        public object ExecuteScalar(CommandType type, string sql)
        {
            return Run(type, sql, null, c => c.ExecuteScalar());
        }

        public object ExecuteScalar(DBCommandWrapper command)
        {
            return Run(CommandType.Text, command.Sql, command.Parameters, c => c.ExecuteScalar());
        }

        public int ExecuteNonQuery(DBCommandWrapper command)
        {
            return Run(CommandType.Text, command.Sql, command.Parameters, c => c.ExecuteNonQuery());
        }

        public DataSet ExecuteDataSet(CommandType type, string sql)
        {
            return Run(type, sql, null, Fill);
        }

        public DataSet ExecuteDataSet(DBCommandWrapper command)
        {
            return Run(CommandType.Text, command.Sql, command.Parameters, Fill);
        }

        DataSet Fill(DbCommand command)
        {
            var ds = new DataSet();
            using (var adapter = Provider.CreateDataAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(ds);
            }
            return ds;
        }

        // Without a transaction of its own, each command commits when it has run.
        T Run<T>(CommandType type, string sql, List<Tuple<string, DbType, object>> parameters, Func<DbCommand, T> work)
        {
            using (var connection = Provider.CreateConnection())
            {
                // Not pooled: under Mono, embedded Firebird hangs when the pool's own thread
                // detaches an idle connection, and then clearing the pools never returns.
                connection.ConnectionString = IsFirebird
                    ? new FbConnectionStringBuilder(_settings.DataBaseConnectionString) { Pooling = false }.ToString()
                    : _settings.DataBaseConnectionString;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandType = type;
                    command.CommandText = sql;
                    if (parameters != null)
                        foreach (var p in parameters)
                        {
                            var dp = command.CreateParameter();
                            dp.ParameterName = p.Item1;
                            dp.DbType = p.Item2;
                            dp.Value = p.Item3 ?? DBNull.Value;
                            command.Parameters.Add(dp);
                        }
                    return work(command);
                }
            }
        }
    }
}
