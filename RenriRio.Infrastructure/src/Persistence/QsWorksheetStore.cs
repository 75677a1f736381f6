/*
 * Keeps a flattened, ordered copy of a tender breakdown in a SQLite file and serves it to the
 * worksheet one window of rows at a time. BuildAsync rewrites the whole `rows` table together with
 * the `ancestors` and `package_members` links that tie headings to families. FilterAsync then
 * fills `visible`, which maps contiguous 0-based slots to row ordinals. FindPositionAsync and
 * ReadAsync only read `visible`, so they reflect the last committed filter, and UpdateItemsAsync
 * changes item rows without recomputing slots. Every call opens its own connection, and the schema
 * exists only after the first build.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Persistence;

public sealed class QsWorksheetStore(string path)
{
    public string PathOnDisk => path;
    SqliteConnection Open()
    {
        // Creates the folder that holds the database file so SQLite can create the file there. The
        // builder produces the connection string, so the path is not spliced into it by hand.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        SqliteConnection connection = new(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        connection.Open();
        return connection;
    }
    /// <summary>
    /// Builds without a main-package mapping, so families keep their given order and no workbook
    /// headings are written.
    /// </summary>
    public Task BuildAsync(IReadOnlyList<TenderFamilyGroup> families, CancellationToken token, SourcePartition? partition = null, string? sourceTitle = null) =>
        BuildAsync(families, token, partition, sourceTitle, null);
    public Task BuildAsync(
        IReadOnlyList<TenderFamilyGroup> families,
        CancellationToken token,
        SourcePartition? partition,
        string? sourceTitle,
        IReadOnlyDictionary<string, string>? mainPackages)
    {
        // If the token is already cancelled, Task.Run never starts the work. Any later exception
        // disposes the transaction without a commit, which rolls back the DELETEs and leaves the
        // previous worksheet in place.
        return Task.Run(() =>
        {
            using SqliteConnection connection = Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The tables are created on first use and emptied on every build. `visible` is
                // cleared together with `rows` so no slot is left pointing at an ordinal that is
                // about to be reused.
                command.CommandText = """
                CREATE TABLE IF NOT EXISTS rows(ordinal INTEGER PRIMARY KEY,kind INTEGER NOT NULL,item_id TEXT NOT NULL,family TEXT NOT NULL,number TEXT NOT NULL,title TEXT NOT NULL,description TEXT NOT NULL,search TEXT NOT NULL,system TEXT NOT NULL,section TEXT NOT NULL,locations TEXT NOT NULL,building TEXT NOT NULL,unit TEXT NOT NULL,rfq INTEGER NOT NULL,stage INTEGER NOT NULL,pricing TEXT NOT NULL,addons INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_worksheet_family ON rows(family,kind);
                CREATE INDEX IF NOT EXISTS ix_worksheet_item ON rows(item_id);
                CREATE TABLE IF NOT EXISTS visible(slot INTEGER PRIMARY KEY,ordinal INTEGER NOT NULL);
                CREATE TABLE IF NOT EXISTS ancestors(ancestor TEXT NOT NULL,family TEXT NOT NULL,PRIMARY KEY(ancestor,family));
                CREATE TABLE IF NOT EXISTS package_members(package TEXT NOT NULL,family TEXT NOT NULL,PRIMARY KEY(package,family));
                -- Filtering asks for package membership by family for each visible row.
                -- The primary key starts with package and cannot serve that lookup.
                CREATE INDEX IF NOT EXISTS ix_worksheet_package_family ON package_members(family,package);
                DELETE FROM ancestors;
                DELETE FROM package_members;
                DELETE FROM visible; DELETE FROM rows;
                """;
                command.ExecuteNonQuery();
            }
            using SqliteCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // The parameters are positional. Insert assigns them by index, so the name list, this
            // VALUES order and the values array in Insert must all stay in the same order.
            insert.CommandText = "INSERT INTO rows VALUES($o,$k,$i,$f,$n,$t,$d,$s,$system,$section,$locations,$building,$unit,$rfq,$stage,$pricing,$addons)";
            foreach (string name in new[] { "o", "k", "i", "f", "n", "t", "d", "s", "system", "section", "locations", "building", "unit", "rfq", "stage", "pricing", "addons" })
            {
                insert.Parameters.AddWithValue("$" + name, "");
            }
            // This counter is shared by all inserted rows and is advanced only inside Insert, so
            // `ordinal` is the display order. A section key built from it before its Insert
            // matches that row's own ordinal: at ordinal 12 the file heading gets key "F12" and is
            // stored as row 12.
            int ordinal = 0;
            // Records which package heading keys ("P" and "H") have already been written, so each
            // heading appears once, at the first family that needs it.
            HashSet<string> packageSections = new(StringComparer.Ordinal);
            (string Package, string File)? workbookSection = null;
            string? workbookSectionKey = null, worksheetSection = null, worksheetSectionKey = null;
            using SqliteCommand ancestorLink = connection.CreateCommand();
            ancestorLink.Transaction = transaction;
            ancestorLink.CommandText = "INSERT OR IGNORE INTO ancestors VALUES($a,$f)";
            SqliteParameter ancestorParam = ancestorLink.Parameters.AddWithValue("$a", "");
            SqliteParameter familyParam = ancestorLink.Parameters.AddWithValue("$f", "");
            // Reuses one command and two parameters for every ancestor link instead of building a
            // command per call.
            void Link(string ancestor, string family)
            {
                ancestorParam.Value = ancestor;
                familyParam.Value = family;
                ancestorLink.ExecuteNonQuery();
            }
            // When a mapping is given, families are regrouped by their mapped workbook, compared
            // without case, and unmapped families fall under "". GroupBy keeps the first-seen
            // order of the groups and the order inside each one, so families A(w1), B(unmapped),
            // C(w1) come out as A, C, B. This makes families of one workbook adjacent.
            foreach (TenderFamilyGroup group in mainPackages is null || mainPackages.Count == 0
                ? families.AsEnumerable()
                : families
                    .GroupBy(family => mainPackages.GetValueOrDefault(
                        family.Items.Count > 0 ? BreakdownPackagePresentation.Resolve(family.Items[0]).Key : family.PresentationPackageId) ?? "",
                        StringComparer.OrdinalIgnoreCase)
                    .SelectMany(group => group))
            {
                string key = QsAnalysisMatcher.Hash(group.Key);
                // A family with no items takes its package from its own presentation fields.
                BreakdownPackageSection package = group.Items.Count > 0
                    ? BreakdownPackagePresentation.Resolve(group.Items[0])
                    : new(group.PresentationPackageId, group.Package, "");
                // Throwing here rolls back the whole build, because the transaction is never
                // committed.
                if (group.Items.Any(i => BreakdownPackagePresentation.Resolve(i).Key != package.Key))
                {
                    throw new InvalidDataException("A Breakdown family crosses package boundaries.");
                }
                // The "H" key is the family value of the package heading row, and it links that
                // heading to its families.
                string sourceKey = "H" + QsAnalysisMatcher.Hash(package.Key);
                string? workbook = mainPackages?.GetValueOrDefault(package.Key);
                if (workbook is not null)
                {
                    // The workbook name is upper-cased before hashing, so it matches the
                    // case-insensitive grouping above.
                    string workbookPackage = "P" + QsAnalysisMatcher.Hash(workbook.ToUpperInvariant());
                    if (packageSections.Add(workbookPackage))
                    {
                        // The heading title is the last '/' segment, so "A/B/C" is shown as "C".
                        Insert(4, Guid.Empty, workbookPackage, "", workbook.Split('/')[^1], "");
                    }
                    Link(workbookPackage, key);
                    using SqliteCommand update = connection.CreateCommand();
                    update.Transaction = transaction;
                    // Both the family and its package heading join the workbook package. Closing
                    // that workbook therefore hides the family's rows and also the "H" heading
                    // under it.
                    update.CommandText = "INSERT OR IGNORE INTO package_members VALUES($p,$f),($p,$h)";
                    update.Parameters.AddWithValue("$p", workbookPackage);
                    update.Parameters.AddWithValue("$f", key);
                    update.Parameters.AddWithValue("$h", sourceKey);
                    update.ExecuteNonQuery();
                }
                using (SqliteCommand packageOrigins = connection.CreateCommand())
                {
                    packageOrigins.Transaction = transaction;
                    // The package heading counts as an ancestor of the family and as a package
                    // holding it. Closing the "H" key hides the family but, because the heading is
                    // not a member of itself, not the heading.
                    packageOrigins.CommandText = "INSERT OR IGNORE INTO ancestors VALUES($a,$f); INSERT OR IGNORE INTO package_members VALUES($a,$f)";
                    packageOrigins.Parameters.AddWithValue("$a", sourceKey);
                    packageOrigins.Parameters.AddWithValue("$f", key);
                    packageOrigins.ExecuteNonQuery();
                }
                if (packageSections.Add(sourceKey))
                {
                    Insert(4, Guid.Empty, sourceKey, "", package.Title, "");
                }
                // A worksheet section only has meaning for one canonical source
                // sheet. Mixed families do not get a possibly misleading label.
                BoqItem? first = group.Items.FirstOrDefault();
                // File and sheet headings are written only when every item and every source
                // occurrence comes from the first item's file and sheet, and no item is a unique
                // package pricing item.
                if (first is not null
                    && !string.IsNullOrWhiteSpace(first.SourceFile)
                    && group.Items.All(item => !item.IsUniquePackagePricingItem
                        && StringComparer.OrdinalIgnoreCase.Equals(item.SourceFile, first.SourceFile)
                        && StringComparer.OrdinalIgnoreCase.Equals(item.SourceSheet, first.SourceSheet)
                        && item.SourceOccurrences.All(source => StringComparer.OrdinalIgnoreCase.Equals(source.SourceFile, first.SourceFile)
                            && StringComparer.OrdinalIgnoreCase.Equals(source.SourceSheet, first.SourceSheet))))
                {
                    // A new file heading starts when there is no current run, the package changed,
                    // or the file changed, compared without case.
                    if (workbookSection is not { } current
                        || current.Package != sourceKey
                        || !StringComparer.OrdinalIgnoreCase.Equals(current.File, first.SourceFile))
                    {
                        workbookSection = (sourceKey, first.SourceFile);
                        // The sheet tracking is cleared so that a new file always starts its own
                        // sheet heading, even if the sheet name repeats.
                        worksheetSection = workbookSectionKey = worksheetSectionKey = null;
                        string file = string.IsNullOrWhiteSpace(first.SourceRelativePath)
                            ? Path.GetFileName(first.SourceFile)
                            : first.SourceRelativePath;
                        workbookSectionKey = "F" + ordinal.ToString(CultureInfo.InvariantCulture);
                        Insert(5, Guid.Empty, workbookSectionKey, "", file, "");
                    }
                    // The key is non-null here: it is set whenever `workbookSection` is set, and
                    // both are cleared together.
                    Link(workbookSectionKey!, key);
                    if (!string.IsNullOrWhiteSpace(first.SourceSheet))
                    {
                        // Adjacent families on the same sheet, compared without case, share one
                        // sheet heading.
                        if (!StringComparer.OrdinalIgnoreCase.Equals(worksheetSection, first.SourceSheet))
                        {
                            worksheetSection = first.SourceSheet;
                            worksheetSectionKey = "S" + ordinal.ToString(CultureInfo.InvariantCulture);
                            Insert(7, Guid.Empty, worksheetSectionKey, "", worksheetSection, "");
                        }
                        Link(worksheetSectionKey!, key);
                    }
                    else
                    {
                        // A family without a sheet name ends the sheet run, so the next named
                        // sheet gets a fresh heading.
                        worksheetSection = null;
                        worksheetSectionKey = null;
                    }
                }
                else
                {
                    // An ineligible family breaks both runs. The next eligible family gets new
                    // headings even if its file matches the earlier one.
                    workbookSection = null;
                    workbookSectionKey = worksheetSection = worksheetSectionKey = null;
                }
                Insert(1, Guid.Empty, key, group.Number, group.Title, "");
                // Item numbers continue across contexts. A family numbered "3" with two contexts
                // of two items each yields 3.1 to 3.4.
                int row = 0;
                // A family without contexts is treated as its own single context.
                foreach (TenderFamilyGroup context in group.Contexts.Count > 0 ? group.Contexts : [group])
                {
                    // A description row is written just before the items it introduces. The filter
                    // relies on this order to decide whether a description is shown.
                    if (context.Description.Length > 0)
                    {
                        Insert(2, Guid.Empty, key, group.Number, "", context.Description);
                    }
                    foreach (BoqItem item in context.Items)
                    {
                        Insert(0, item.Id, key, group.Number + "." + (++row).ToString(CultureInfo.InvariantCulture), "", "", item);
                    }
                }
            }
            // This commit comes only after every row is written, so readers never see a half-built
            // worksheet.
            transaction.Commit();
            void Insert(int kind, Guid id, string key, string number, string title, string description, BoqItem? item = null)
            {
                // Checked for every row. A throw leaves the transaction uncommitted.
                token.ThrowIfCancellationRequested();
                // Heading rows carry Guid.Empty and blank data columns. For items, `search` joins
                // the text fields with newlines, and `locations` is wrapped in pipes, for example
                // "|L1|L2|", so the filter can match whole entries.
                object[] values =
                [
                    ordinal++,kind,id.ToString(),key,number,title,description,
                    item is null ? "" : string.Join("\n",[item.ItemNumber,item.Division,item.Section,item.Group,item.GeneralDescription,
                        item.Description,item.TenderDescription,item.TenderNotes,item.Specification,item.Unit,item.System,item.SizeOrCapacity,
                        item.Supplier,item.DisplayLocation,item.DisplayBuildingType,item.SourceSheet,item.SourceRelativePath,item.WorkStageDisplay]),
                    item?.System??"",item?.Section??"",item is null?"":"|"+string.Join("|",EngineeringLocationBreakdown.FilterLocations(item))+"|",
                    item?.DisplayBuildingType??"",item?.Unit??"",item?.SelectedForRfq==true?1:0,(int)(item?.WorkStage??0),item?.TenderPricingStatus.ToString()??"",item?.PendingTenderAddOns??0
                ];
                for (int i = 0; i < values.Length; i++)
                {
                    insert.Parameters[i].Value = values[i];
                }
                insert.ExecuteNonQuery();
            }
        }, token);
    }
    /// <summary>
    /// Filters with no closed packages and no source-excluded items.
    /// </summary>
    public Task<int> FilterAsync(QsWorksheetFilter filter, IReadOnlySet<string> collapsed, CancellationToken token) =>
        FilterAsync(filter, collapsed, null, token, null);
    public Task<int> FilterAsync(
        QsWorksheetFilter filter,
        IReadOnlySet<string> collapsed,
        IReadOnlySet<string>? closedPackages,
        CancellationToken token,
        IReadOnlySet<Guid>? sourceExcludedItems = null)
    {
        // The temp tables exist only on this connection, so they are filled and queried inside the
        // same connection and transaction.
        return Task.Run(() =>
        {
            using SqliteConnection connection = Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            using (SqliteCommand state = connection.CreateCommand())
            {
                state.Transaction = transaction;
                // DELETE clears rows left in a temp table that already exists on this connection,
                // so only the current call's sets apply.
                state.CommandText = """
                CREATE TEMP TABLE IF NOT EXISTS collapsed_families(family TEXT PRIMARY KEY); CREATE TEMP TABLE IF NOT EXISTS closed_packages(package TEXT PRIMARY KEY); DELETE FROM collapsed_families; DELETE FROM closed_packages;
                """;
                state.ExecuteNonQuery();
                // One parameter serves both loops. The table name comes only from the fixed pair
                // below.
                state.Parameters.AddWithValue("$key", "");
                foreach ((string table, IReadOnlySet<string> values) in new (string Table, IReadOnlySet<string> Values)[]
                {
                    ("collapsed_families", collapsed), ("closed_packages", closedPackages ?? new HashSet<string>())
                })
                {
                    state.CommandText = "INSERT OR IGNORE INTO " + table + " VALUES($key)";
                    foreach (string value in values)
                    {
                        token.ThrowIfCancellationRequested();
                        state.Parameters[0].Value = value;
                        state.ExecuteNonQuery();
                    }
                }
            }
            // `matched` holds the item rows that pass every filter; a blank field, stage -1 or
            // pricing 'All' adds no constraint. `selected` then drops source-excluded items.
            // Family and description rows appear when their family has a selected item, or, in
            // unfiltered mode, when the family has no items. A description also needs a selected
            // item after it with no header or description row in between. Package headings test
            // `matched`, and any linked family in unfiltered mode. Collapsing hides only item
            // rows. ROW_NUMBER renumbers the kept rows from 0 in ordinal order.
            command.CommandText = """
            DELETE FROM visible;
            INSERT INTO visible
            WITH matched AS (SELECT ordinal,family,item_id FROM rows WHERE kind=0
                AND ($search='' OR instr(upper(search),upper($search))>0)
                AND ($system='' OR system=$system COLLATE NOCASE OR section=$system COLLATE NOCASE)
                AND ($location='' OR instr(upper(locations),'|'||upper($location)||'|')>0)
                AND ($building='' OR building=$building COLLATE NOCASE)
                AND ($unit='' OR unit=$unit COLLATE NOCASE)
                AND ($rfq='' OR ($rfq='Selected' AND rfq=1) OR ($rfq='Not Selected' AND rfq=0))
                AND ($stage=-1 OR stage=$stage)
                AND ($pricing='All' OR pricing=$pricing OR ($pricing='AddOns' AND addons>0))),
            selected AS (SELECT ordinal,family FROM matched WHERE NOT EXISTS(SELECT 1 FROM source_excluded x WHERE x.item_id=matched.item_id)),
            display AS (SELECT r.ordinal FROM rows r WHERE
                (r.kind IN(1,2,6) AND (EXISTS(SELECT 1 FROM selected s WHERE s.family=r.family) OR ($unfiltered=1 AND NOT EXISTS(SELECT 1 FROM rows i WHERE i.family=r.family AND i.kind=0)))
                 AND (r.kind<>2 OR EXISTS(SELECT 1 FROM selected s WHERE s.family=r.family AND s.ordinal>r.ordinal AND NOT EXISTS(SELECT 1 FROM rows context WHERE context.kind IN(1,2) AND context.ordinal>r.ordinal AND context.ordinal<s.ordinal)) OR ($unfiltered=1 AND NOT EXISTS(SELECT 1 FROM rows i WHERE i.family=r.family AND i.kind=0)))
                 AND NOT EXISTS(SELECT 1 FROM package_members p WHERE p.family=r.family AND p.package IN(SELECT package FROM closed_packages)))
                OR (r.kind=4 AND (EXISTS(SELECT 1 FROM ancestors a JOIN matched s ON a.family=s.family WHERE a.ancestor=r.family) OR ($unfiltered=1 AND EXISTS(SELECT 1 FROM ancestors a WHERE a.ancestor=r.family))) AND NOT EXISTS(SELECT 1 FROM package_members p JOIN closed_packages cp ON p.package=cp.package WHERE p.family=r.family))
                OR (r.kind IN(5,7) AND EXISTS(SELECT 1 FROM ancestors a JOIN selected s ON a.family=s.family WHERE a.ancestor=r.family) AND NOT EXISTS(SELECT 1 FROM ancestors a JOIN selected s ON a.family=s.family JOIN package_members p ON p.family=s.family WHERE a.ancestor=r.family AND p.package IN(SELECT package FROM closed_packages)))
                OR (r.kind=0 AND r.ordinal IN(SELECT ordinal FROM selected) AND r.family NOT IN(SELECT family FROM collapsed_families) AND NOT EXISTS(SELECT 1 FROM package_members p WHERE p.family=r.family AND p.package IN(SELECT package FROM closed_packages))))
            SELECT ROW_NUMBER() OVER(ORDER BY ordinal)-1,ordinal FROM display;
            SELECT COUNT(*) FROM visible;
            """;
            command.Parameters.AddWithValue("$search", filter.Search);
            command.Parameters.AddWithValue("$system", filter.System);
            command.Parameters.AddWithValue("$location", filter.Location);
            command.Parameters.AddWithValue("$building", filter.Building);
            command.Parameters.AddWithValue("$unit", filter.Unit);
            command.Parameters.AddWithValue("$rfq", filter.Rfq);
            // A missing stage becomes -1, which the SQL treats as any stage.
            command.Parameters.AddWithValue("$stage", filter.Stage ?? -1);
            command.Parameters.AddWithValue("$pricing", filter.Pricing);
            // This is 1 only when the filter compares equal to the blank one, and it lets headings
            // show even without matching items.
            command.Parameters.AddWithValue("$unfiltered", filter == new QsWorksheetFilter("", "", "", "", "", "", null, "All") ? 1 : 0);
            // The main SQL reads `source_excluded`, so the table has to exist and be filled on
            // this connection before ExecuteScalar runs.
            using (SqliteCommand tables = connection.CreateCommand())
            {
                tables.Transaction = transaction;
                tables.CommandText = "CREATE TEMP TABLE IF NOT EXISTS source_excluded(item_id TEXT PRIMARY KEY); DELETE FROM source_excluded;";
                tables.ExecuteNonQuery();
                tables.CommandText = "INSERT INTO source_excluded VALUES($id)";
                SqliteParameter id = tables.Parameters.AddWithValue("$id", "");
                foreach (Guid item in sourceExcludedItems ?? new HashSet<Guid>())
                {
                    token.ThrowIfCancellationRequested();
                    id.Value = item.ToString();
                    tables.ExecuteNonQuery();
                }
            }
            token.ThrowIfCancellationRequested();
            using CancellationTokenRegistration registration = token.Register(command.Cancel);
            // ExecuteScalar runs every statement. The count comes from the final SELECT, the only
            // one that returns rows.
            int count = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            token.ThrowIfCancellationRequested();
            // The commit makes the new slots visible to the separate connections used by
            // FindPositionAsync and ReadAsync.
            transaction.Commit();
            return count;
        }, token);
    }

    // Finding a pinned row is scalar and must never scan the visible window.
    public Task<int?> FindPositionAsync(Guid itemId, CancellationToken token = default)
    {
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            using SqliteConnection connection = Open();
            using SqliteCommand command = connection.CreateCommand();
            // Returns null when the item is filtered out, collapsed, in a closed package or
            // absent.
            command.CommandText = "SELECT v.slot FROM visible v JOIN rows r ON v.ordinal=r.ordinal WHERE r.item_id=$id AND r.kind=0 LIMIT 1";
            command.Parameters.AddWithValue("$id", itemId.ToString());
            // SQLite returns integers as long, so the slot is narrowed to int.
            return command.ExecuteScalar() is long slot ? (int?)slot : null;
        }, token);
    }

    // Editing changes a data row, while its persisted filter table stays in place.
    public Task UpdateItemsAsync(IReadOnlyList<BoqItem> items, CancellationToken token = default)
    {
        return Task.Run(() =>
        {
            using SqliteConnection connection = Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // Only the filterable columns change. Slots stay as they are until FilterAsync runs
            // again, and an unknown id updates nothing.
            command.CommandText = "UPDATE rows SET search=$search,system=$system,section=$section,locations=$locations,building=$building,unit=$unit,rfq=$rfq,stage=$stage,pricing=$pricing,addons=$addons WHERE kind=0 AND item_id=$id";
            // The parameters are assigned by index below, with the id last to match the WHERE
            // clause.
            foreach (string name in new[] { "search", "system", "section", "locations", "building", "unit", "rfq", "stage", "pricing", "addons", "id" })
            {
                command.Parameters.AddWithValue("$" + name, "");
            }
            foreach (BoqItem item in items)
            {
                token.ThrowIfCancellationRequested();
                // These are built the same way as in Insert, so search and location matching treat
                // edited rows like built ones.
                object[] values =
                [
                    string.Join("\n", [item.ItemNumber, item.Division, item.Section, item.Group, item.GeneralDescription, item.Description,
                        item.TenderDescription, item.TenderNotes, item.Specification, item.Unit, item.System, item.SizeOrCapacity,
                        item.Supplier, item.DisplayLocation, item.DisplayBuildingType, item.SourceSheet, item.SourceRelativePath, item.WorkStageDisplay]),
                    item.System, item.Section, "|" + string.Join("|", EngineeringLocationBreakdown.FilterLocations(item)) + "|",
                    item.DisplayBuildingType, item.Unit, item.SelectedForRfq ? 1 : 0, (int)item.WorkStage, item.TenderPricingStatus.ToString(),
                    item.PendingTenderAddOns, item.Id.ToString()
                ];
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters[i].Value = values[i];
                }
                command.ExecuteNonQuery();
            }
            token.ThrowIfCancellationRequested();
            transaction.Commit();
        }, token);
    }

    // Reads only the requested slot range. Callers never see SQLite types or
    // the complete quantity-take-off.
    public Task<List<QsWorksheetRecord>> ReadAsync(int offset, int count, CancellationToken token)
    {
        return Task.Run(() =>
        {
            // This throws inside Task.Run, so the caller sees a faulted task rather than a
            // synchronous exception. The offset is not checked; a range past the end just returns
            // fewer records.
            if (count is < 1 or > 300) throw new ArgumentOutOfRangeException(nameof(count));
            using SqliteConnection connection = Open();
            using SqliteCommand command = connection.CreateCommand();
            // The slot range is half-open: offset 100 with count 50 reads slots 100 to 149.
            command.CommandText = "SELECT v.slot,r.kind,r.item_id,r.family,r.number,r.title,r.description FROM visible v JOIN rows r ON r.ordinal=v.ordinal WHERE v.slot>=$offset AND v.slot<$end ORDER BY v.slot";
            command.Parameters.AddWithValue("$offset", offset);
            command.Parameters.AddWithValue("$end", offset + count);
            using CancellationTokenRegistration registration = token.Register(command.Cancel);
            using SqliteDataReader reader = command.ExecuteReader();
            List<QsWorksheetRecord> records = new(count);
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // Heading rows parse to Guid.Empty, because they were stored with it.
                records.Add(new(reader.GetInt32(0), reader.GetInt32(1), Guid.Parse(reader.GetString(2)),
                    reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6)));
            }
            return records;
        }, token);
    }
}
