/*
 * Runs SQL through the single command and connection that a DbSession caches: it binds parameters,
 * opens the connection on demand and closes it again after each call. Every execute method opens
 * the connection, runs the command and then calls AutoCloseConnection. That method clears the
 * parameters and closes the connection, unless manual close was requested or a transaction is
 * active. Closing also makes the session drop its command, so CommandText and CommandType must be
 * set again before each auto-closed call. Transactions are kept in a field and attached to the
 * command until they are committed or rolled back.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Zenrolor.Codd.Session
{
    public class DbHelper
    {
        /// <summary>
        /// When true, AutoCloseConnection leaves the connection open between calls;
        /// OpenConnection(bool) sets it and only CloseConnection resets it.
        /// </summary>
        private bool closeByHandle = false;
        private DbSession dbSession = null;
        /// <summary>
        /// Transaction started by BeginTransaction; while it is non-null it keeps the connection
        /// open, and commit or rollback sets it back to null.
        /// </summary>
        private DbTransaction transaction = null;

        public DbHelper(DbSession dbSession)
        {
            this.dbSession = dbSession;
        }

        /// <summary>
        /// 获取会话
        /// </summary>
        public DbSession DbSession
        {
            get
            {
                return dbSession;
            }
        }

        /// <summary>
        /// 设置和获取查询的模式
        /// </summary>
        public CommandType CommandType
        {
            // Reads and writes go to the session's current command, so a value set here is lost
            // once an auto-close makes the session build a new command, which starts as Text.
            get { return dbSession.Command.CommandType; }
            set { dbSession.Command.CommandType = value; }
        }

        /// <summary>
        /// 设置和获取Sql语句
        /// </summary>
        public string CommandText
        {
            get
            {
                return dbSession.Command.CommandText;
            }
            set
            {
                dbSession.Command.CommandText = value;
            }
        }

        /// <summary>
        /// 根据对象获取数据库类型
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private DbType ToDbType(object o)
        {
            // Maps the runtime type name to the DbType member of the same name, so an int
            // ("Int32") gives DbType.Int32; a name with no match, such as "Byte[]" for a byte
            // array, makes Enum.Parse throw, the catch swallows it and DbType.Object is returned.
            DbType dataType = DbType.Object;
            try
            {
                dataType = (DbType)Enum.Parse(typeof(DbType), o.GetType().Name);
            }
            catch
            {
            }
            return dataType;
        }

        /// <summary>
        /// 清除当前参数
        /// </summary>
        public void ClearParameter()
        {
            dbSession.Command.Parameters.Clear();
        }

        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="value">参数值</param>
        public DbParameter CreateParameter(string key, object value)
        {
            DbParameter p = dbSession.ProviderFactory.CreateParameter();
            p.ParameterName = key;
            // Null and DBNull both become DBNull.Value, and the DbType keeps the provider's
            // default; any other value gets a DbType derived from its runtime type.
            if (value == null || value == DBNull.Value)
            {
                p.Value = DBNull.Value;
            }
            else
            {
                p.DbType = ToDbType(value);
                p.Value = value;
            }
            return p;
        }
        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="key">参数名</param>
        public DbParameter CreateParameter(string key)
        {
            // Only the name is set; the caller fills in the type, direction and value before
            // passing it to AddParameter(DbParameter).
            DbParameter p = dbSession.ProviderFactory.CreateParameter();
            p.ParameterName = key;
            return p;
        }


        /// <summary>
        /// 添加参数
        /// </summary>
        /// <param name="key">参数名</param>
        /// <param name="value">参数值</param>
        public void AddParameter(string key, object value)
        {
            dbSession.Command.Parameters.Add(CreateParameter(key, value));
        }

        /// <summary>
        /// 添加参数
        /// </summary>
        /// <param name="para">参数</param>
        public void AddParameter(DbParameter para)
        {
            dbSession.Command.Parameters.Add(para);
        }


        /// <summary>
        /// 打开连接
        /// <param name="closeByHandle">是否手动关闭</param>
        /// </summary>
        public void OpenConnection(bool closeByHandle)
        {
            // The flag persists for later calls, the parameterless overload's too, until CloseConnection.
            this.closeByHandle = closeByHandle;
            try
            {
                // Opens only when the connection is not already open, so calls inside a
                // transaction or a manual-close span reuse the live connection.
                if (dbSession.Connection.State != ConnectionState.Open)
                {
                    dbSession.Connection.Open();
                }
            }
            catch (Exception exp)
            {
                // Only the message is logged, then the original exception is rethrown.
                ICSharpCode.Core.LoggingService.Error(exp.Message);
                throw;
            }
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public void OpenConnection()
        {
            // Passes the stored flag back in, so an earlier OpenConnection(true) stays in effect.
            OpenConnection(closeByHandle);
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void CloseConnection()
        {
            // Reset first, so later calls auto-close again even if closing below throws; every
            // exception from closing or disposing is swallowed.
            closeByHandle = false;
            try
            {
                dbSession.Connection.Close();
                dbSession.Connection.Dispose();
                dbSession.Command.Dispose();
                // The session also nulls its cached connection and command, so the next access
                // builds fresh ones from the stored connection string.
                dbSession.Close();
            }
            catch 
            {
            }
        }

        private void AutoCloseConnection()
        {
            // Parameters are cleared on every path, even when the connection stays open, so each
            // command must add its own parameters again.
            ClearParameter();
            if (closeByHandle)
            {
                return;
            }
            // A transaction held by this helper or attached to the command keeps the connection
            // open, because closing would end it.
            if (transaction != null)
            {
                return;
            }
            if (dbSession.Command.Transaction != null)
            {
                return;
            }
            CloseConnection();
        }

        /// <summary>
        /// 不返回结果集的查询
        /// </summary>

        public void ExecuteNonQuery()
        {
            try
            {
                OpenConnection();

                dbSession.Command.ExecuteNonQuery();
            }
            finally
            {
                AutoCloseConnection();
            }
        }

        /// <summary>
        /// 返回数据集
        /// </summary>
        /// <returns></returns>
        public object ToDataSet()
        {
            try
            {
                OpenConnection();
                DataSet dataSet = new DataSet();
                using (DbDataAdapter da = dbSession.ProviderFactory.CreateDataAdapter())
                {
                    // The adapter reuses the session's command, so the current CommandText,
                    // CommandType and parameters drive the fill.
                    da.SelectCommand = dbSession.Command;
                    da.Fill(dataSet);
                }


                return dataSet;
            }
            finally
            {
                AutoCloseConnection();
            }
        }

        public DataTable ToDataTable()
        {
            try
            {
                OpenConnection();
                DataTable dataTable = new DataTable();
                // ToDbDataReader clears the parameters but leaves the connection open, so the
                // reader stays usable while Load runs; this method's finally then closes the
                // connection.
                var dbReader = ToDbDataReader();

                dataTable.Load(dbReader, LoadOption.Upsert);

                return dataTable;
            }
            finally
            {
                AutoCloseConnection();
            }
        }

        /// <summary>
        /// 返回Scalar类型结果
        /// </summary>
        /// <returns></returns>
        public object ToScalar()
        {
            try
            {
                OpenConnection();
                // ExecuteScalar returns the first column of the first row, or null when there are
                // no rows.
                return dbSession.Command.ExecuteScalar();
            }
            finally
            {
                AutoCloseConnection();
            }
        }


        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <returns></returns>

        public DbDataReader ToDbDataReader()
        {
            try
            {

                OpenConnection();

                // On success the connection is left open for the returned reader; it is closed
                // only by the caller or by a later call.
                return dbSession.Command.ExecuteReader();
            }
            catch (Exception ex)
            {
                ICSharpCode.Core.LoggingService.Error("获取DataReader失败!");
                ICSharpCode.Core.LoggingService.Error(ex.Message);
                // On failure the connection is closed unless a transaction or manual close keeps
                // it open, and the error goes on to the caller.
                AutoCloseConnection();
                throw;
            }
            finally
            {
                ClearParameter();
            }
        }




        /// <summary>
        /// 开始事务
        /// </summary>
        /// <returns></returns>
        public DbTransaction BeginTransaction()
        {
            try
            {
                OpenConnection();

                //如果为空事务了
                if (transaction == null)
                {
                    // A transaction already in progress is reused, not nested, so a second call
                    // returns the same object.
                    transaction = dbSession.Connection.BeginTransaction();
                }

                dbSession.Command.Transaction = transaction;

                return transaction;
            }
            finally
            {
                // The auto-close here sees the transaction and keeps the connection open, but it
                // still clears the parameters, so any added before this call are lost.
                AutoCloseConnection();
            }
        }


        /// <summary>
        /// 事务回滚
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // The field is cleared even if Rollback throws; the connection then closes only if
                // manual close is off and the command holds no transaction.
                transaction = null;
                AutoCloseConnection();
            }
        }

        /// <summary>
        /// 事务提交
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            finally
            {
                // Cleared even if Commit throws, followed by the same auto-close check used after
                // a rollback.
                transaction = null;
                AutoCloseConnection();
            }
        }
    }
}
