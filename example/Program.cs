// Example: creates a table, inserts two rows with parameters (one value null) and prints them back.
// Run: dotnet run --project example -- "Data Source=127.0.0.1,PORT;User ID=sa;Password=any"
using System;
using System.Data;
using Zenrolor.Codd.Session;

DbHelper helper = new DbHelper(DbSessionFactory.GetDbSession(args[0]));
helper.CommandText = "DROP TABLE IF EXISTS person";
helper.ExecuteNonQuery();
helper.CommandText = "CREATE TABLE person (id int, name nvarchar(50))";
helper.ExecuteNonQuery();
foreach (var (id, name) in new[] { (1, "Ada"), (2, (string)null) })
{
    helper.CommandText = "INSERT INTO person (id, name) VALUES (@id, @name)";
    helper.AddParameter("@id", id);
    helper.AddParameter("@name", name);
    helper.ExecuteNonQuery();
}
helper.CommandText = "SELECT id, name FROM person ORDER BY id";
foreach (DataRow row in helper.ToDataTable().Rows)
{
    Console.WriteLine(row["id"] + "\t" + (row["name"] == DBNull.Value ? "NULL" : row["name"]));
}
