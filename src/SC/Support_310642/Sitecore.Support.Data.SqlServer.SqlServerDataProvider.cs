/*
 * Changes how a template field's values are stored in a SQL Server database (shared, unversioned
 * per language, or versioned per language and version) by copying rows between the SharedFields,
 * UnversionedFields and VersionedFields tables. ChangeFieldSharing picks the target kind and hands
 * the work to a FieldSharingConverter bound to this provider. It clears all caches when the
 * converter reports a change. Each Move override follows the same order: remove the field's rows
 * from the two non-source tables, insert rows copied from the source table, then delete the source
 * rows. Where an item has several source rows to choose from, the one with the latest Updated
 * value wins.
 */
using Sitecore.Data;
using Sitecore.Data.DataProviders.Sql;
using Sitecore.Data.Templates;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;

namespace Sitecore.Support.Data.SqlServer
{
  /// <summary>
  /// Adds field-sharing conversion on top of the base SQL Server provider; connection handling and
  /// all other data access come from the base class.
  /// </summary>
  public class SqlServerDataProvider : Sitecore.Data.SqlServer.SqlServerDataProvider
  {
        /// <summary>
        /// Passes the connection string straight to the base provider and sets up no state of its
        /// own.
        /// </summary>
        public SqlServerDataProvider(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns true only when the converter reports a change. An unrecognised sharing value is
        /// logged as a warning and returns false, leaving the database and the caches untouched.
        /// </summary>
        public override bool ChangeFieldSharing(TemplateField fieldDefinition, TemplateFieldSharing sharing, Sitecore.Data.DataProviders.CallContext context)
        {
            bool changed;

            // A new converter is built on every call and bound to this provider, so its SQL runs
            // through this provider's Api.
            SqlServerDataProvider.FieldSharingConverter converter = GetFieldSharingConverter();

            switch (sharing)
            {
                case TemplateFieldSharing.Versioned:
                    changed = converter.MakeVersioned(fieldDefinition);
                    break;
                case TemplateFieldSharing.Unversioned:
                    changed = converter.MakeUnversioned(fieldDefinition);
                    break;
                case TemplateFieldSharing.Shared:
                    changed = converter.MakeShared(fieldDefinition);
                    break;
                default:
                    Sitecore.Diagnostics.Log.Warn("Unknown sharing type in ChangeFieldSharing: " + sharing, this);
                    return false;
            }
            // After a conversion, cached items and field values still reflect the old storage, so
            // every cache is cleared. When nothing changed, the caches are left as they are.
            if (changed)
            {
                Sitecore.Caching.CacheManager.ClearAllCaches();
            }
            return changed;
        }
        /// <summary>
        /// Protected factory that ties ChangeFieldSharing to the SQL Server converter below. It is
        /// not virtual, so derived providers cannot swap in another converter through it.
        /// </summary>
        protected SqlServerDataProvider.FieldSharingConverter GetFieldSharingConverter()
        {
            return new SqlServerDataProvider.FieldSharingConverter(this);
        }

        /// <summary>
        /// Replaces the base converter's six data-move steps with SQL Server statements. The Make*
        /// entry points that ChangeFieldSharing calls are inherited unchanged.
        /// </summary>
        public class FieldSharingConverter : SqlDataProvider.FieldSharingConverter
        {
            /// <summary>
            /// Typed reference to the provider, used to reach Api, GetLanguages and GetVersions;
            /// the base constructor receives the same object.
            /// </summary>
            private readonly SqlServerDataProvider _owner;

            public FieldSharingConverter(SqlServerDataProvider owner)
              : base(owner)
            {
                // This check runs after the base constructor, which has already been handed owner.
                Assert.ArgumentNotNull(owner, "owner");

                _owner = owner;
            }
            /// <summary>
            /// Removes the field's versioned and unversioned rows for every item that has a shared
            /// row for it, so the following move cannot leave the field stored in two tables. It
            /// takes no item ID, so it acts on all such items even when a move targets a single
            /// item.
            /// </summary>
            protected virtual void DeleteFieldsFromShared(ID fieldId)
            {
                // Parameters follow the SQL text as name/value pairs; "fieldId" feeds both the
                // subquery and the outer filter.
                _owner.Api.Execute("delete from {0}VersionedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}SharedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
                _owner.Api.Execute("delete from {0}UnversionedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}SharedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
            }
            /// <summary>
            /// Counterpart for an unversioned source: clears versioned and shared rows of the field
            /// for items that have an unversioned row for it.
            /// </summary>
            protected virtual void DeleteFieldsFromUnversioned(ID fieldId)
            {
                _owner.Api.Execute("delete from {0}VersionedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}UnversionedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
                _owner.Api.Execute("delete from {0}SharedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}UnversionedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
            }
            /// <summary>
            /// Counterpart for a versioned source: clears shared and unversioned rows of the field
            /// for items that have a versioned row for it.
            /// </summary>
            protected virtual void DeleteFieldsFromVersioned(ID fieldId)
            {
                _owner.Api.Execute("delete from {0}SharedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}VersionedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
                _owner.Api.Execute("delete from {0}UnversionedFields{1} where {0}ItemId{1} in (select {0}ItemId{1} from {0}VersionedFields{1} where {0}FieldId{1} = {2}fieldId{3}) and {0}FieldId{1} = {2}fieldId{3}", "fieldId", fieldId);
            }
            /// <summary>
            /// Shared storage keeps one value per item, but the unversioned table can hold one per
            /// language, so only the most recently updated row per item is copied. For example, an
            /// item whose German row was updated after its English row ends up with the German
            /// value; the English value is lost when the unversioned rows are deleted.
            /// </summary>
            protected override bool MoveDataToSharedFromUnversioned(ID fieldId, ID itemId)
            {
                DeleteFieldsFromUnversioned(fieldId);

                // Passing ID.Null as itemId converts the field on every item; any other itemId
                // limits the copy to that one item.
                _owner.Api.Execute(@" INSERT INTO {0}SharedFields{1}(
                                 {0}ItemId{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                               )
                               SELECT {0}ItemId{1}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                               FROM {0}UnversionedFields{1} f
                               WHERE {0}FieldId{1} = {2}fieldId{3}
                               AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
                               AND {0}Id{1} IN (
                                 SELECT TOP 1 {0}Id{1}
                                 FROM {0}UnversionedFields{1}
                                 WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                 AND {0}FieldId{1} = {2}fieldId{3}
                                 ORDER BY {0}Updated{1} DESC
                               )", "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);

                // The source rows are deleted only after the insert, so the values already exist
                // in SharedFields when they are removed here.
                DeleteUnversionedFields(fieldId, itemId);

                // Reports success whether or not any rows matched.
                return true;
            }
            /// <summary>
            /// Works like the unversioned case, but the candidates span every language and version
            /// of the item. The row with the latest Updated value wins regardless of its version
            /// number.
            /// </summary>
            protected override bool MoveDataToSharedFromVersioned(ID fieldId, ID itemId)
            {
                DeleteFieldsFromVersioned(fieldId);

                _owner.Api.Execute(@"INSERT INTO {0}SharedFields{1}(
                 {0}ItemId{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
            )
            SELECT {0}ItemId{1}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
            FROM {0}VersionedFields{1} f
            WHERE {0}FieldId{1} = {2}fieldId{3}
            AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
            AND {0}Id{1} IN ( SELECT TOP 1 {0}Id{1}
                              FROM {0}VersionedFields{1}
                              WHERE {0}ItemId{1} = f.{0}ItemId{1}
                              AND {0}FieldId{1} = {2}fieldId{3}
                              ORDER BY {0}Updated{1} DESC
                             )", "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);

                DeleteVersionedFields(fieldId, itemId);

                return true;
            }

            /// <summary>
            /// Copies the shared value into one unversioned row per language, but only for
            /// languages in which the item already has at least one row in VersionedFields. With
            /// languages en and de and content only in en, just an en row is created.
            /// </summary>
            protected override bool MoveDataToUnversionedFromShared(ID fieldId, ID itemId)
            {
                DeleteFieldsFromShared(fieldId);

                // Each language needs its own insert, because the language comes in as a parameter
                // rather than from a column of SharedFields.
                Sitecore.Collections.LanguageCollection languages = _owner.GetLanguages();

                string sql = @"INSERT INTO {0}UnversionedFields{1}(
                                      {0}ItemId{1}, {0}Language{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                    )
                                    SELECT {0}ItemId{1}, {2}language{3}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                    FROM {0}SharedFields{1} f
                                    WHERE {0}FieldId{1} = {2}fieldId{3}
                                    AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
                                    AND {0}Id{1} IN (
                                      SELECT TOP 1 {0}Id{1}
                                      FROM {0}SharedFields{1}
                                      WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                      AND {0}FieldId{1} = {2}fieldId{3}
                                      ORDER BY {0}Updated{1} DESC
                                    )
                                    AND EXISTS(
                                      SELECT {0}Id{1}
                                      FROM {0}VersionedFields{1}
                                      WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                      AND {0}Language{1} = {2}language{3}
                                   )";
                foreach (Sitecore.Globalization.Language language in languages)
                {
                    _owner.Api.Execute(sql, "language", language, "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);
                }

                // Shared rows are removed only after every language has been processed, since each
                // per-language insert reads from them.
                DeleteSharedFields(fieldId, itemId);


                return true;
            }
            /// <summary>
            /// For each language, copies the item's most recently updated versioned row in that
            /// language. If version 2 was saved after version 3, the value of version 2 is kept. No
            /// EXISTS check is needed, because a source row in that language already shows the item
            /// has content there.
            /// </summary>
            protected override bool MoveDataToUnversionedFromVersioned(ID fieldId, ID itemId)
            {
                DeleteFieldsFromVersioned(fieldId);

                Sitecore.Collections.LanguageCollection languages = _owner.GetLanguages();

                string sql = @" INSERT INTO {0}UnversionedFields{1}(
                                       {0}ItemId{1}, {0}Language{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                      )
                                      SELECT {0}ItemId{1}, {2}language{3}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                      FROM {0}VersionedFields{1} f
                                      WHERE {0}FieldId{1} = {2}fieldId{3}
                                      AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
                                      AND {0}Id{1} IN (
                                        SELECT TOP 1 {0}Id{1}
                                        FROM {0}VersionedFields{1}
                                        WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                        AND {0}Language{1} = {2}language{3}
                                        AND {0}FieldId{1} = {2}fieldId{3}
                                        ORDER BY {0}Updated{1} DESC
                                    )";
                // When the item has no versioned row in the current language, the TOP 1 subquery
                // is empty and nothing is inserted for it.
                foreach (Sitecore.Globalization.Language language in languages)
                {
                    _owner.Api.Execute(sql, "language", language, "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);
                }

                // The versioned rows are deleted only after all languages have read from them.
                DeleteVersionedFields(fieldId, itemId);

                return true;
            }

            /// <summary>
            /// Writes the shared value into every language and version pair in which the item
            /// already has versioned rows, so no new versions are created.
            /// </summary>
            protected override bool MoveDataToVersionedFromShared(ID fieldId, ID itemId)
            {
                DeleteFieldsFromShared(fieldId);

                Sitecore.Collections.LanguageCollection languages = _owner.GetLanguages();
                // GetVersions supplies the version numbers tried in every language; pairs that the
                // item lacks are filtered out by the EXISTS clause.
                List<Sitecore.Data.Version> versions = _owner.GetVersions();

                string sql = @" INSERT INTO {0}VersionedFields{1}(
                                    {0}ItemId{1}, {0}Language{1}, {0}Version{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                  )
                                  SELECT {0}ItemId{1}, {2}language{3}, {2}version{3}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                  FROM {0}SharedFields{1} f
                                  WHERE f.{0}FieldId{1} = {2}fieldId{3}
                                  AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
                                  AND {0}Id{1} IN (
                                    SELECT TOP 1 {0}Id{1}
                                    FROM {0}SharedFields{1}
                                    WHERE {0}ItemId{1} = f.{0}ItemId{1} 
                                    AND {0}FieldId{1} = {2}fieldId{3} 
                                    ORDER BY {0}Updated{1} DESC
                                  )
                                  AND EXISTS(
                                    SELECT {0}Id{1}
                                    FROM {0}VersionedFields{1}
                                    WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                    AND {0}Language{1} = {2}language{3}
                                    AND {0}Version{1} = {2}version{3}
                                 )";

                // Runs one statement per language and version pair: 3 languages and 4 versions
                // mean 12 executions, many of which insert nothing for a given item.
                foreach (Sitecore.Globalization.Language language in languages)
                {
                    foreach (Sitecore.Data.Version version in versions)
                    {
                        _owner.Api.Execute(sql, "language", language, "version", version, "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);
                    }
                }

                DeleteSharedFields(fieldId, itemId);

                return true;
            }
            /// <summary>
            /// For each language, takes the latest unversioned row in that language and copies it
            /// into each existing version of the item in the same language. An item with versions 1
            /// and 2 in English receives the English unversioned value in both.
            /// </summary>
            protected override bool MoveDataToVersionedFromUnversioned(ID fieldId, ID itemId)
            {
                DeleteFieldsFromUnversioned(fieldId);

                Sitecore.Collections.LanguageCollection languages = _owner.GetLanguages();
                List<Sitecore.Data.Version> versions = _owner.GetVersions();

                string sql = @" INSERT INTO {0}VersionedFields{1}(
                                    {0}ItemId{1}, {0}Language{1}, {0}Version{1}, {0}FieldId{1}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                  )
                                  SELECT {0}ItemId{1}, {2}language{3}, {2}version{3}, {2}fieldId{3}, {0}Value{1}, {0}Created{1}, {0}Updated{1}
                                  FROM {0}UnversionedFields{1} f
                                  WHERE {0}FieldId{1} = {2}fieldId{3}
                                  AND ({2}itemId{3} = {2}nullId{3} OR {0}itemId{1} = {2}itemId{3})
                                  AND {0}Id{1} IN (
                                    SELECT TOP 1 {0}Id{1}
                                    FROM {0}UnversionedFields{1}
                                    WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                    AND {0}Language{1} = {2}language{3}
                                    AND {0}FieldId{1} = {2}fieldId{3}
                                    ORDER BY {0}Updated{1} DESC
                                  )
                                  AND EXISTS(
                                    SELECT {0}Id{1}
                                    FROM {0}VersionedFields{1}
                                    WHERE {0}ItemId{1} = f.{0}ItemId{1}
                                    AND {0}Language{1} = {2}language{3}
                                    AND {0}Version{1} = {2}version{3}
                                 )";

                // The language narrows both the TOP 1 source row and the EXISTS check, so one
                // language's value never lands in another language's versions.
                foreach (Sitecore.Globalization.Language language in languages)
                {
                    foreach (Sitecore.Data.Version version in versions)
                    {
                        _owner.Api.Execute(sql, "language", language, "version", version, "fieldId", fieldId, "itemId", itemId, "nullId", ID.Null);
                    }
                }

                // The unversioned rows are deleted only after every language and version pair has
                // read from them.
                DeleteUnversionedFields(fieldId, itemId);

                return true;
            }
      }
  }
}
