/*
 * Runs DbHelper against the TDS server from the stub project. ServerFixture starts that server
 * once for the test class, on a loopback port the system picks, over a new SQLite file in the temp
 * folder, and creates the person table there. xUnit builds a new DbHelperTests for each test, and
 * its constructor resets the table to two rows: 1 "Ada" and 2 with a null name. Every helper here
 * comes from DbSessionFactory with the fixture's connection string. Besides the values read back,
 * the tests assert the connection state and the parameter list each operation leaves behind.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using SqlServer;
using Xunit;

namespace Zenrolor.Codd.Session.Tests
{
    /// <summary>Starts the SQL Server stand-in on a free loopback port over a new SQLite file.</summary>
    public class ServerFixture
    {
        public ServerFixture()
        {
            // Port 0 lets the listener take any free port, which Port reads back. The Guid file
            // name gives each run an empty database, so CREATE TABLE below cannot meet a table
            // left by an earlier run.
            var server = new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            ConnectionString = "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=any";
            var helper = new DbHelper(DbSessionFactory.GetDbSession(ConnectionString));
            helper.CommandText = "CREATE TABLE person (id int, name nvarchar(50))";
            helper.ExecuteNonQuery();
        }

        public string ConnectionString { get; }
    }

    // One class: helpers on one connection string share one session and its command.
    public class DbHelperTests : IClassFixture<ServerFixture>
    {
        private readonly DbHelper helper;

        public DbHelperTests(ServerFixture server)
        {
            helper = new DbHelper(DbSessionFactory.GetDbSession(server.ConnectionString));
            // Tests add rows, such as 3 and 4 in the transaction test, so the table is rebuilt
            // before each test; the counts of 2 asserted elsewhere depend on this reset.
            Execute("DELETE FROM person");
            Insert(1, "Ada");
            Insert(2, null);
        }

        private void Execute(string sql)
        {
            helper.CommandText = sql;
            helper.ExecuteNonQuery();
        }

        private void Insert(int id, string name)
        {
            helper.CommandText = "INSERT INTO person (id, name) VALUES (@id, @name)";
            helper.AddParameter("@id", id);
            helper.AddParameter("@name", name);
            helper.ExecuteNonQuery();
        }

        private DataTable Select(string sql)
        {
            helper.CommandText = sql;
            return helper.ToDataTable();
        }

        private int Count()
        {
            helper.CommandText = "SELECT COUNT(*) FROM person";
            // The cast needs COUNT(*) to arrive as Int32. The server sends an integer column as
            // int when every value fits in 32 bits, so a count of 2 goes out with size 4.
            return (int)helper.ToScalar();
        }

        [Fact]
        public void ExecuteNonQuery_WritesParameterValuesAndNull()
        {
            DataTable table = Select("SELECT id, name FROM person ORDER BY id");
            Assert.Equal(2, table.Rows.Count);
            // The expected value is a boxed int, so this also checks that id comes back as Int32
            // and not Int64.
            Assert.Equal(1, table.Rows[0]["id"]);
            Assert.Equal("Ada", table.Rows[0]["name"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["name"]);
        }

        [Fact]
        public void ToScalar_ReturnsComputedValue()
        {
            Assert.Equal(2, Count());
        }

        [Fact]
        public void ToDataSet_HoldsSelectedRows()
        {
            helper.CommandText = "SELECT name FROM person WHERE id = @id";
            helper.AddParameter("@id", 1);
            DataTable table = Assert.IsType<DataSet>(helper.ToDataSet()).Tables[0];
            Assert.Equal("Ada", ((DataRow)Assert.Single(table.Rows))["name"]);
        }

        [Fact]
        public void ToDataTable_ReturnsRows_AndThrowsOnFailingSql()
        {
            Assert.Equal(2, Select("SELECT id FROM person").Rows.Count);
            // The SQLite failure reaches the client as an ERROR token, which SqlClient raises as
            // SqlException, a DbException.
            Assert.ThrowsAny<DbException>(() => Select("SELECT nothing FROM missing"));
        }

        [Fact]
        public void ToDbDataReader_ReturnsOpenReader_AndThrowsOnFailingSql()
        {
            helper.CommandText = "SELECT name FROM person WHERE id = 1";
            using (DbDataReader reader = helper.ToDbDataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("Ada", reader.GetString(0));
                Assert.False(reader.Read());
            }
            // Closing first makes the failing call start from a closed connection. The test
            // expects that connection to be closed again after the failure.
            helper.CloseConnection();
            helper.CommandText = "SELECT nothing FROM missing";
            // The connection is captured before the call so that the state checked is that of the
            // connection the failing call used.
            DbConnection connection = helper.DbSession.Connection;
            Assert.ThrowsAny<DbException>(() => helper.ToDbDataReader());
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void Transaction_CommitKeepsRows_RollbackDropsThem()
        {
            DbConnection connection = helper.DbSession.Connection;
            helper.BeginTransaction();
            Insert(3, "Kept");
            Assert.Equal(ConnectionState.Open, connection.State);
            helper.CommitTransaction();
            // While the transaction is open the connection must stay open, and the commit must
            // close it.
            Assert.Equal(ConnectionState.Closed, connection.State);

            helper.BeginTransaction();
            Insert(4, "Dropped");
            // Inside the second transaction the table holds rows 1 to 4. After the rollback it
            // holds 3, so row 3, committed earlier, survives.
            Assert.Equal(4, Count());
            helper.RollbackTransaction();
            Assert.Equal(3, Count());
        }

        [Fact]
        public void PlainOperations_CloseConnectionAndClearParameters()
        {
            foreach (Action operation in new Action[] { () => helper.ExecuteNonQuery(), () => helper.ToScalar(), () => helper.ToDataSet(), () => helper.ToDataTable() })
            {
                // The command is read on each pass and before the operation runs, so the
                // assertions inspect the command that operation used.
                DbCommand command = helper.DbSession.Command;
                helper.CommandText = "SELECT id FROM person WHERE id = @id";
                helper.AddParameter("@id", 1);
                operation();
                Assert.Equal(ConnectionState.Closed, command.Connection.State);
                Assert.Empty(command.Parameters);
            }
        }

        [Fact]
        public void OpenConnectionByHand_KeepsConnectionOpenUntilCloseConnection()
        {
            helper.OpenConnection(true);
            DbConnection connection = helper.DbSession.Connection;
            // Two calls check that the hand-opened connection survives more than one operation,
            // not just the first.
            Count();
            Assert.Equal(2, Count());
            Assert.Equal(ConnectionState.Open, connection.State);
            helper.CloseConnection();
            Assert.Equal(ConnectionState.Closed, connection.State);
            // After CloseConnection the connection is read again, and the test expects a plain
            // Count on it to leave it closed.
            connection = helper.DbSession.Connection;
            Count();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void StoredProcedure_RunsByNameWithParameter()
        {
            // CREATE PROCEDURE goes through as an ordinary batch. The server keeps the body and
            // later runs it when called by name, binding @id from the RPC parameter of that name.
            Execute("CREATE PROCEDURE person_name @id int AS SELECT name FROM person WHERE id = @id");
            helper.CommandType = CommandType.StoredProcedure;
            helper.CommandText = "person_name";
            helper.AddParameter("@id", 1);
            Assert.Equal("Ada", ((DataRow)Assert.Single(helper.ToDataTable().Rows))["name"]);
        }

        [Fact]
        public void SessionClose_DropsConnectionAndCommand_AndNextUseWorks()
        {
            DbSession session = helper.DbSession;
            DbCommand command = session.Command;
            DbConnection connection = session.Connection;
            session.Close();
            // After Close the session must hand out a new command and connection, and they must
            // still work.
            Assert.NotSame(command, session.Command);
            Assert.NotSame(connection, session.Connection);
            Assert.Equal(2, Count());
        }

        [Fact]
        public void CreateParameter_TypeGivesDbType_NullGivesDBNull()
        {
            Assert.Equal(DbType.Int32, helper.CreateParameter("@a", 1).DbType);
            Assert.Equal(DbType.String, helper.CreateParameter("@a", "x").DbType);
            // A byte array is expected to map to DbType.Object rather than a binary type.
            Assert.Equal(DbType.Object, helper.CreateParameter("@a", new byte[1]).DbType);
            Assert.Equal(DBNull.Value, helper.CreateParameter("@a", null).Value);
        }
    }
}
