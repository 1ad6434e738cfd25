// Stand-in for Sitecore's kernel (Sitecore.Kernel): the data providers that the patch derives from.
using System;
using System.Collections.Generic;
using Sitecore.Collections;
using Sitecore.Data.DataProviders.Sql;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data.DataProviders
{
  /// <summary>
  /// Holds the provider base classes: ChangeFieldSharing returns false at this level, and
  /// SqlDataProvider wraps a SqlDataApi and reads languages and version numbers from
  /// VersionedFields. Its nested FieldSharingConverter dispatches on the field's current sharing to
  /// one of six abstract moves, passing ID.Null as the item, which DeleteFields treats as every
  /// item. CallContext carries nothing here, unlike Sitecore's, which holds the call's state.
  /// </summary>
  public class CallContext
  {
  }

  public abstract class DataProvider
  {
    // A provider that can't change a field's sharing changes nothing.
    public virtual bool ChangeFieldSharing(TemplateField fieldDefinition, TemplateFieldSharing sharing, CallContext context)
    {
      return false;
    }
  }
}

namespace Sitecore.Data.DataProviders.Sql
{
  public abstract class SqlDataProvider : DataProvider
  {
    protected SqlDataProvider(SqlDataApi api)
    {
      Api = api;
    }

    public SqlDataApi Api { get; }

    // The languages in which items have versions.
    protected LanguageCollection GetLanguages()
    {
      LanguageCollection languages = new LanguageCollection();
      foreach (object name in Api.Select("select distinct {0}Language{1} from {0}VersionedFields{1}"))
      {
        languages.Add(new Language(Convert.ToString(name)));
      }
      return languages;
    }

    // The version numbers that exist.
    protected List<Version> GetVersions()
    {
      List<Version> versions = new List<Version>();
      foreach (object number in Api.Select("select distinct {0}Version{1} from {0}VersionedFields{1}"))
      {
        versions.Add(new Version(Convert.ToInt32(number)));
      }
      return versions;
    }

    // Moves a field's values to the table of its new sharing; the moves are the subclass's.
    public abstract class FieldSharingConverter
    {
      private readonly SqlDataProvider owner;

      protected FieldSharingConverter(SqlDataProvider owner)
      {
        this.owner = owner;
      }

      public bool MakeShared(TemplateField field)
      {
        switch (field.Sharing)
        {
          case TemplateFieldSharing.Versioned:
            return MoveDataToSharedFromVersioned(field.ID, ID.Null);
          case TemplateFieldSharing.Unversioned:
            return MoveDataToSharedFromUnversioned(field.ID, ID.Null);
          default:
            return false;
        }
      }

      public bool MakeUnversioned(TemplateField field)
      {
        switch (field.Sharing)
        {
          case TemplateFieldSharing.Versioned:
            return MoveDataToUnversionedFromVersioned(field.ID, ID.Null);
          case TemplateFieldSharing.Shared:
            return MoveDataToUnversionedFromShared(field.ID, ID.Null);
          default:
            return false;
        }
      }

      public bool MakeVersioned(TemplateField field)
      {
        switch (field.Sharing)
        {
          case TemplateFieldSharing.Unversioned:
            return MoveDataToVersionedFromUnversioned(field.ID, ID.Null);
          case TemplateFieldSharing.Shared:
            return MoveDataToVersionedFromShared(field.ID, ID.Null);
          default:
            return false;
        }
      }

      protected abstract bool MoveDataToSharedFromUnversioned(ID fieldId, ID itemId);

      protected abstract bool MoveDataToSharedFromVersioned(ID fieldId, ID itemId);

      protected abstract bool MoveDataToUnversionedFromShared(ID fieldId, ID itemId);

      protected abstract bool MoveDataToUnversionedFromVersioned(ID fieldId, ID itemId);

      protected abstract bool MoveDataToVersionedFromShared(ID fieldId, ID itemId);

      protected abstract bool MoveDataToVersionedFromUnversioned(ID fieldId, ID itemId);

      protected void DeleteSharedFields(ID fieldId, ID itemId)
      {
        DeleteFields("SharedFields", fieldId, itemId);
      }

      protected void DeleteUnversionedFields(ID fieldId, ID itemId)
      {
        DeleteFields("UnversionedFields", fieldId, itemId);
      }

      protected void DeleteVersionedFields(ID fieldId, ID itemId)
      {
        DeleteFields("VersionedFields", fieldId, itemId);
      }

      // The field's rows in the table: of every item when itemId is ID.Null, else of that item.
      private void DeleteFields(string table, ID fieldId, ID itemId)
      {
        owner.Api.Execute("delete from {0}" + table + "{1} where {0}FieldId{1} = {2}fieldId{3} and ({2}itemId{3} = {2}nullId{3} or {0}ItemId{1} = {2}itemId{3})", "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);
      }
    }
  }
}

namespace Sitecore.Data.SqlServer
{
  public class SqlServerDataProvider : SqlDataProvider
  {
    public SqlServerDataProvider(string connectionString)
      : base(new SqlDataApi(connectionString))
    {
    }
  }
}
