/*
 * Checks that DbSessionFactory returns the same session for a repeated connection string and a
 * different one for another, and that the session keeps its string and uses
 * SqlClientFactory.Instance.
 */
using System.Data.SqlClient;
using Xunit;

namespace Zenrolor.Codd.Session.Tests
{
    public class DbSessionFactoryTests
    {
        [Fact]
        public void GetDbSession_CachesOneSqlClientSessionPerConnectionString()
        {
            DbSession first = DbSessionFactory.GetDbSession("Data Source=a");
            Assert.Same(first, DbSessionFactory.GetDbSession("Data Source=a"));
            Assert.NotSame(first, DbSessionFactory.GetDbSession("Data Source=b"));
            Assert.Same(SqlClientFactory.Instance, first.ProviderFactory);
            Assert.Equal("Data Source=a", first.ConnectionString);
        }
    }
}
