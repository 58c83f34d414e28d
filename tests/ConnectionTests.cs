/*
 * Checks that TestDbConnect returns true with one success message for a file in an existing
 * folder, and false with one error message when the file's folder is missing.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace NortaVio.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void TestDbConnect_ReportsWhetherTheDatabaseCanBeOpened()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                List<string> messages = new List<string>();
                DbHelper reachable = new DbHelper(new SqlConnectionStringBuilder { DataSource = Path.Combine(folder, "test.db") });
                reachable.NewMessage += messages.Add;
                Assert.True(reachable.TestDbConnect());
                Assert.Equal(new[] { "Successfully connected to database." }, messages);

                messages.Clear();
                // The missing subfolder is never created, so opening the file fails.
                DbHelper unreachable = new DbHelper(new SqlConnectionStringBuilder { DataSource = Path.Combine(folder, "missing", "test.db") });
                unreachable.NewMessage += messages.Add;
                Assert.False(unreachable.TestDbConnect());
                Assert.StartsWith("Error connecting to database: ", Assert.Single(messages));
            }
            finally
            {
                // Runs even when an assertion fails, removing the folder with its database file.
                Directory.Delete(folder, true);
            }
        }
    }
}
