// Stand-in for Sitecore's kernel (Sitecore.Kernel): the data API, which runs the provider's SQL Server statements on SQLite.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Sitecore.Globalization;

namespace Sitecore.Data.DataProviders.Sql
{
  /// <summary>
  /// Opens a new SQLite connection for each statement; the constructor creates the three field
  /// tables, and CreateCommand binds name-value pairs, turning IDs into Guid text, languages into
  /// names and versions into numbers.
  /// </summary>
  public class SqlDataApi
  {
    private const string Schema = @"
      create table if not exists SharedFields (Id integer primary key, ItemId, FieldId, Value, Created, Updated);
      create table if not exists UnversionedFields (Id integer primary key, ItemId, Language, FieldId, Value, Created, Updated);
      create table if not exists VersionedFields (Id integer primary key, ItemId, Language, Version, FieldId, Value, Created, Updated);";

    private readonly string connectionString;

    public SqlDataApi(string connectionString)
    {
      this.connectionString = connectionString;
      Execute(Schema);
    }

    public int Execute(string sql, params object[] nameValuePairs)
    {
      using (SqliteConnection connection = new SqliteConnection(connectionString))
      {
        return CreateCommand(connection, sql, nameValuePairs).ExecuteNonQuery();
      }
    }

    // The first column of each row that the statement selects.
    public List<object> Select(string sql)
    {
      List<object> values = new List<object>();
      using (SqliteConnection connection = new SqliteConnection(connectionString))
      using (SqliteDataReader reader = CreateCommand(connection, sql).ExecuteReader())
      {
        while (reader.Read())
        {
          values.Add(reader.GetValue(0));
        }
      }
      return values;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params object[] nameValuePairs)
    {
      connection.Open();
      SqliteCommand command = connection.CreateCommand();
      // SQL Server's [quotes] and @parameters stay; its "TOP 1 ... ORDER BY ..." becomes SQLite's "... ORDER BY ... LIMIT 1".
      command.CommandText = Regex.Replace(string.Format(sql, "[", "]", "@", ""), @"TOP 1 ([^()]*)\)", "$1 LIMIT 1)");
      for (int i = 0; i < nameValuePairs.Length; i += 2)
      {
        command.Parameters.AddWithValue("@" + nameValuePairs[i], ToDbValue(nameValuePairs[i + 1]));
      }
      return command;
    }

    private static object ToDbValue(object value)
    {
      if (value is ID id)
      {
        return id.Guid.ToString();
      }
      if (value is Language language)
      {
        return language.Name;
      }
      if (value is Version version)
      {
        return version.Number;
      }
      return value;
    }
  }
}
