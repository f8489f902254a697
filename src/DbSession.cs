/*
 * Holds one lazily created connection and one command for a provider factory and connection
 * string. The command getter binds the command to the object returned by the connection getter.
 * Both are therefore created on first use and share that connection until Close drops them. The
 * next access then builds new ones from the stored string.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;




namespace Zenrolor.Codd.Session
{
    public class DbSession : IDisposable
    {
        private DbConnection _connection = null;
        private DbCommand _command = null;

        public DbSession(DbProviderFactory factory, string connstr)
        {
            this.ConnectionString = connstr;
            this.ProviderFactory = factory;
        }
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string ConnectionString
        {
            get;
            set;
        }
        /// <summary>
        /// 数据库提供工厂
        /// </summary>
        public DbProviderFactory ProviderFactory
        {
            get;
            set;
        }
        /// <summary>
        /// 数据库连接
        /// </summary>
        public DbConnection Connection
        {
            get
            {
                // The connection is created only on first access, and the connection string is
                // copied in at that moment, so later changes to ConnectionString take effect only
                // after Close.
                if (_connection == null)
                {
                    _connection = ProviderFactory.CreateConnection();
                    _connection.ConnectionString = ConnectionString;
                }
                return _connection;
            }
        }
        /// <summary>
        /// 数据库命令
        /// </summary>
        public DbCommand Command
        {
            get
            {
                if (_command == null)
                {
                    _command = ProviderFactory.CreateCommand();
                    _command.Connection = Connection;
                    _command.CommandType = System.Data.CommandType.Text;
                }
                return _command;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            try
            {
                try
                {
                    // If nothing exists yet, these getters create a connection and command only
                    // for them to be disposed; any error is swallowed.
                    Connection.Close();
                    Connection.Dispose();
                    Command.Dispose();
                }
                catch
                {
                }
            }
            finally
            {
                // The fields are nulled in finally, so the next access always starts fresh, even
                // after a failed close.
                _connection = null;
                _command = null;
            }
        }

        public void Dispose()
        {
            Close();
            // After this call, reaching Connection or Command on a fresh session would fail,
            // because no factory is left to create them.
            ProviderFactory = null;
        }
    }
}
