/*
 * Tests the patched provider's ChangeFieldSharing on an in-memory SQLite database. Each case seeds
 * rows from a compact text form, changes field f's sharing, reads every table back in that form
 * and compares sorted lists. The theory covers all six moves and expects the newest value per
 * target row, no leftover f rows in other tables, and field e untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Sitecore.Data;
using Sitecore.Data.Templates;
using Sitecore.Support.Data.SqlServer;
using Xunit;

namespace Sitecore.Support.Tests
{
  // A row is "table item [language version] field value", the table being S, U or V for SharedFields,
  // UnversionedFields or VersionedFields; each row is newer than the rows before it.
  public class ChangeFieldSharingTests
  {
    // Field e stands beside the changed field f: item a has versions en#1, en#2 and da#1, item b has en#1.
    private const string OtherField = "V a en 1 e x|V a en 2 e x|V a da 1 e x|V b en 1 e x|S a e x|U a en e x";

    // The field's values, with a leftover row in each other table.
    private const string SharedRows = "S a f sa|S b f sb|U a en f old|V a en 1 f old";
    /// <summary>
    /// Item a's da value is newer than its en value, so a move to Shared keeps ad.
    /// </summary>
    private const string UnversionedRows = "U a en f ae|U a da f ad|U b en f be|S a f old|V a en 1 f old";
    /// <summary>
    /// Item a's en#2 value a2 is newer than en#1, so Shared and Unversioned targets take a2 for
    /// a/en.
    /// </summary>
    private const string VersionedRows = "V a en 1 f a1|V a da 1 f ad|V a en 2 f a2|V b en 1 f b1|S a f old|U a en f old";

    /// <summary>
    /// This Guid is shared by every case in the class; rows write it as f both ways.
    /// </summary>
    private static readonly ID Field = new ID(Guid.NewGuid());

    private static readonly string[] Tables = { "SharedFields", "UnversionedFields", "VersionedFields" };

    /// <summary>
    /// Shared to Unversioned, for instance, writes item a's sa under en and da, the languages a has
    /// in VersionedFields, but item b's sb only under en.
    /// </summary>
    [Theory]
    [InlineData(TemplateFieldSharing.Versioned, TemplateFieldSharing.Shared, VersionedRows, "S a f a2|S b f b1")]
    [InlineData(TemplateFieldSharing.Unversioned, TemplateFieldSharing.Shared, UnversionedRows, "S a f ad|S b f be")]
    [InlineData(TemplateFieldSharing.Shared, TemplateFieldSharing.Unversioned, SharedRows, "U a en f sa|U a da f sa|U b en f sb")]
    [InlineData(TemplateFieldSharing.Versioned, TemplateFieldSharing.Unversioned, VersionedRows, "U a en f a2|U a da f ad|U b en f b1")]
    [InlineData(TemplateFieldSharing.Shared, TemplateFieldSharing.Versioned, SharedRows, "V a en 1 f sa|V a en 2 f sa|V a da 1 f sa|V b en 1 f sb")]
    [InlineData(TemplateFieldSharing.Unversioned, TemplateFieldSharing.Versioned, UnversionedRows, "V a en 1 f ae|V a en 2 f ae|V a da 1 f ad|V b en 1 f be")]
    public void MovesTheNewestValuesAndDropsLeftovers(TemplateFieldSharing from, TemplateFieldSharing to, string rows, string moved)
    {
      Assert.Equal(Sorted(OtherField + "|" + moved), Change(from, to, rows, true));
    }

    [Fact]
    public void UnknownSharingChangesNothing()
    {
      // The value 3 names no sharing, so the call must return false and leave every row in place.
      Assert.Equal(Sorted(OtherField + "|" + VersionedRows), Change(TemplateFieldSharing.Versioned, (TemplateFieldSharing)3, VersionedRows, false));
    }

    // Seeds a database with the other field's rows and the given ones, changes the field's sharing and reads every row back.
    private static List<string> Change(TemplateFieldSharing from, TemplateFieldSharing to, string rows, bool changed)
    {
      // A uniquely named shared-cache in-memory database lets the provider's own connections reach
      // this data; it lasts only while this connection stays open.
      using (SqliteConnection connection = new SqliteConnection("Data Source=" + Guid.NewGuid() + ";Mode=Memory;Cache=Shared"))
      {
        connection.Open();
        SqlServerDataProvider provider = new SqlServerDataProvider(connection.ConnectionString);
        string[] seed = (OtherField + "|" + rows).Split('|');
        for (int n = 0; n < seed.Length; n++)
        {
          string[] values = seed[n].Split(' ');
          SqliteCommand insert = connection.CreateCommand();
          // A row such as V a en 1 f a1 binds @1 to @5 to ItemId, Language, Version, FieldId and
          // Value. Id is null so SQLite assigns it, and Created and Updated both get the row index
          // n.
          insert.CommandText = "insert into " + Tables.Single(t => t.StartsWith(values[0])) + " values (null, @" + string.Join(", @", Enumerable.Range(1, values.Length - 1)) + ", @n, @n)";
          for (int i = 1; i < values.Length; i++)
          {
            insert.Parameters.AddWithValue("@" + i, values[i] == "f" ? Field.Guid.ToString() : int.TryParse(values[i], out int version) ? version : values[i]);
          }
          insert.Parameters.AddWithValue("@n", n);
          insert.ExecuteNonQuery();
        }

        Assert.Equal(changed, provider.ChangeFieldSharing(new TemplateField(Field, from), to, null));

        List<string> found = new List<string>();
        foreach (string table in Tables)
        {
          SqliteCommand select = connection.CreateCommand();
          select.CommandText = "select * from " + table;
          using (SqliteDataReader reader = select.ExecuteReader())
          {
            while (reader.Read())
            {
              // Columns 1 to FieldCount-3 skip Id, Created and Updated, so VersionedFields' eight
              // columns give ItemId through Value.
              found.Add(table.Substring(0, 1) + string.Concat(Enumerable.Range(1, reader.FieldCount - 3).Select(i => " " + reader.GetValue(i))).Replace(Field.Guid.ToString(), "f"));
            }
          }
        }
        return Sorted(string.Join("|", found));
      }
    }

    private static List<string> Sorted(string rows)
    {
      // Ordinal sorting makes the comparison ignore row order and assigned Ids.
      return rows.Split('|').OrderBy(row => row, StringComparer.Ordinal).ToList();
    }
  }
}
