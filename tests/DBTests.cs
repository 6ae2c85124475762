/*
 * Exercises the DB wrapper against temporary SQLite files: opening by provider name, parameterised
 * commands, mapping rows to objects, dynamic rows and lists, table checks, loading a provider from
 * a JSON config, and password-protected files. A separate test checks that a Dyn wrapper leaves
 * the caller's dictionary intact once it is collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using PublicSphere;
using Xunit;

namespace PublicSphere.Tests
{
    public class Person
    {
        /// <summary>
        /// Id is a public field, not a property, so the mapping done by GetInsts&lt;Person&gt; is
        /// checked against fields too.
        /// </summary>
        public long Id;
        public string Name { get; set; }
        public string Note { get; set; } = "none";
    }

    public class DBTests
    {
        private static string NewFile()
        {
            // A fresh GUID file name in the temp directory keeps each test's database apart; the N
            // format gives 32 hex digits with no hyphens.
            return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.db");
        }

        private static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        [Fact]
        public void SqliteThroughDefaultConfig()
        {
            using (var db = new DB($"Data Source={NewFile()}", "SQLite"))
            {
                Assert.True(db.Connect());
                db.ExecuteNonQuery("CREATE TABLE person (Id INTEGER PRIMARY KEY, Name TEXT, Note TEXT)");
                // ExecuteNonQuery returns the affected row count and takes its parameters as name
                // and value pairs.
                Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO person (Name, Note) VALUES (@name, @note)", Pair("@name", "Ann"), Pair("@note", "first")));
                db.ExecuteNonQuery("INSERT INTO person (Name, Note) VALUES (@name, NULL)", Pair("@name", "Bob"));

                Assert.Equal(2L, db.ExecuteScalar<long>("SELECT count(*) FROM person"));
                var people = db.GetInsts<Person>("SELECT * FROM person ORDER BY Id");
                Assert.Equal(new[] { 1L, 2L }, new[] { people[0].Id, people[1].Id });
                Assert.Equal("first", people[0].Note);
                // Bob's Note column is NULL, yet the expected value is the initializer, so a NULL
                // column leaves the member untouched.
                Assert.Equal("none", people[1].Note);
                Assert.Equal(new List<string> { "Ann", "Bob" }, db.ReadToList<string>("SELECT Name FROM person ORDER BY Id"));
                dynamic row = db.GetInsts("SELECT * FROM person ORDER BY Id")[1];
                Assert.Equal("Bob", row.Name);
                // Untyped GetInsts yields dynamic rows in which a NULL column reads back as null.
                Assert.Null(row.Note);
                Assert.True(db.IsTableExist("person"));
                Assert.False(db.IsTableExist("nobody"));
            }
            // An unknown database type name fails in the constructor with a plain Exception.
            Assert.Equal("Invalid databaseType.", Assert.Throws<Exception>(() => new DB("Data Source=x", "Oracle")).Message);
        }

        [Fact]
        public void ConfigLoadsProviderFromDllFile()
        {
            // Backslashes become forward slashes because a backslash inside the JSON string below
            // would start an escape sequence.
            var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Data.SQLite.dll").Replace('\\', '/');
            var types = DBConfig.LoadConfig($"[{{ \"DB_Type_Name\": \"File\", \"DB_Type_NameSpace\": \"System.Data.SQLite\", \"DB_Type_Assembly\": \"{dll}\" }}]");
            Assert.Equal(new[] { "File" }, types.Keys);
        }

        [Fact]
        public void CollectedDynLeavesCallersDictionary()
        {
            var dict = new Dictionary<string, object> { { "Name", "Ann" } };
            Wrap(dict);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal("Ann", dict["Name"]);
        }

        /// <summary>
        /// NoInlining keeps the Dyn in its own frame, so it is unreachable once Wrap returns and
        /// the collection in the caller can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Wrap(Dictionary<string, object> dict)
        {
            dynamic row = new Dyn(dict);
            Assert.Equal("Ann", row.Name);
        }

        [Fact]
        public void SqliteFilesWithAndWithoutPassword()
        {
            var locked = NewFile();
            DB db = null;
            Assert.True(DB.CreatSqliteFile(locked, "secret"));
            Assert.True(DB.ConnectSqlite(locked, ref db, "secret"));
            db.ExecuteNonQuery("CREATE TABLE t (v TEXT)");
            db.ExecuteNonQuery("INSERT INTO t VALUES ('kept')");
            db.Close();
            Assert.True(DB.ConnectSqlite(locked, ref db, "secret"));
            Assert.Equal("kept", db.ExecuteScalar<string>("SELECT v FROM t"));
            db.Close();
            // Without the password, either connecting or the first query must throw; a false
            // return from ConnectSqlite alone would fail this assertion.
            Assert.ThrowsAny<Exception>(() => DB.ConnectSqlite(locked, ref db) && db.ExecuteScalar<string>("SELECT v FROM t") != null);
            db.Close();
            // Creating a file that already exists returns false.
            Assert.False(DB.CreatSqliteFile(locked));

            var open = NewFile();
            Assert.True(DB.CreatSqliteFile(open));
            Assert.True(DB.ConnectSqlite(open, ref db));
            Assert.False(db.IsTableExist("t"));
            db.Close();
        }
    }
}
