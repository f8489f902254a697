/*
 * Hands out one shared DbSession per connection string, built on the SQL Server client factory and
 * kept in a static cache for the life of the process.
 */
using System.Collections.Generic;
using System.Data.SqlClient;


namespace Zenrolor.Codd.Session
{
    public static class DbSessionFactory
    {
        private static Dictionary<string, DbSession> dbSessions = new Dictionary<string, DbSession>();

        /// <summary>
        /// 获取数据库会话
        /// </summary>
        /// <returns></returns>
        public static DbSession GetDbSession(string connectionString)
        {

            DbSession dbSession = null;
            // Locked, so concurrent first calls for the same string share one session.
            lock (dbSessions)
            {
                if (!dbSessions.TryGetValue(connectionString, out dbSession))
                {
                    var factory = SqlClientFactory.Instance;
                    //这样是为了方便 连接多数据库
                    dbSession = new DbSession(factory, connectionString);
                    // Entries are never removed, so every later caller with the same string gets
                    // this same session, its single command and its state.
                    dbSessions.Add(connectionString, dbSession);
                }
            }


            return dbSession;
        }
    }
}
