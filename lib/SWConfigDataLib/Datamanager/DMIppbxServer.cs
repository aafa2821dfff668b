using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SWConfigDataLib.Config;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>A value list of the PBX server: an id column and a display column.</summary>
    public class ValueList : DataTable
    {
        public ValueList(string name) : base(name) { }
    }

    /// <summary>
    /// What the PBX server asks the configuration database while it handles calls: who owns a number,
    /// which port a call leaves by and with which numbers, whether a calling right allows a call, the
    /// phonebook, ports and login state.
    /// </summary>
    public class DMIppbxServer : DMBase
    {
        [Flags]
        public enum ValueLists { None = 0, Locations = 1, PortBundles = 2, Users = 4, Groups = 8 }

        /// <summary>A number and its owner, as the number lookups compare them.</summary>
        private class Owned
        {
            public short OwnerType;
            public int OwnerID;
            public string Name;
            public string Number;
            public bool IsInternal;
            public bool IsFaxNumber;
            public bool Hide;
            public int SiteID;
            public string Kind;
        }

        private const string Ports = "SELECT p.[PortID], p.[PortBundleID], p.[Name], p.[Host], p.[Enabled], p.[MaxCalls], p.[MaxIncommingCalls], p.[MaxOutgoingCalls], "
            + "b.[Name] AS [PortBundleName], b.[PortBundleType], b.[LocationID], b.[ProfileID], b.[AccessPrefix], p.[Description] FROM [Port] p JOIN [PortBundle] b ON b.[PortBundleID] = p.[PortBundleID]";

        public DMIppbxServer() { }

        public DMIppbxServer(SDBConnection connection, bool unused = false) : base(connection) { }

        public DateTime GetNowUTC() => Scalar<DateTime>(DBConfig.UtcNowSql);

        /// <summary>Marks every user as logged out; the PBX server calls it when it (re)starts.</summary>
        public void initDatabase() => Exec("UPDATE [Users] SET [LoginTime] = NULL");

        public bool setLoginTime(int UserID, DateTime LoginTimeUTC) => Exec("UPDATE [Users] SET [LoginTime] = @p1 WHERE [UserID] = @p0", UserID, LoginTimeUTC) > 0;

        public DateTime getLoginTime(int UserID) => Scalar<DateTime>("SELECT [LoginTime] FROM [Users] WHERE [UserID] = @p0", UserID);

        public bool setAutoLoginPhone(int UserID, string AutoLoginPhone) => Exec("UPDATE [Users] SET [AutoLoginPhone] = @p1 WHERE [UserID] = @p0", UserID, AutoLoginPhone) > 0;

        /// <summary>The current schema version and its date, and how many older versions the database went through.</summary>
        public void GetSchemaVersion(out string SchemaVer, out string SchemaDate, out int OldVersions)
        {
            DataTable versions = Query("SELECT [Version], [DacPackVersion], [DateTime] FROM [SchemaVersion] ORDER BY [Version] DESC");
            SchemaVer = versions.Rows.Count == 0 ? string.Empty : versions.Rows[0][0].ToString();
            SchemaDate = versions.Rows.Count == 0 ? string.Empty : To<DateTime>(versions.Rows[0][2]).ToString("s");
            OldVersions = Math.Max(0, versions.Rows.Count - 1);
        }

        public ValueList[] getValueLists(ValueLists lists) =>
            ValueLists(lists,
                    List(ValueLists.Locations, "SELECT [LocationID], [Name] FROM [Locations]"),
                    List(ValueLists.PortBundles, "SELECT [PortBundleID], [Name] FROM [PortBundle]"),
                    List(ValueLists.Users, "SELECT [UserID], [Name] FROM [Users]"),
                    List(ValueLists.Groups, "SELECT [GroupID], [Name] FROM [Groups]"))
                .Tables.Cast<DataTable>().Select(t =>
                {
                    var list = new ValueList(t.TableName);
                    list.Merge(t);
                    return list;
                }).ToArray();

        /// <summary>
        /// Turns a number dialed at the location into the canonical form "+country area number": an
        /// international prefix becomes "+", a long distance prefix "+country", a local number gets
        /// "+country area"; a public access prefix in front is removed first.
        /// </summary>
        public string MakeNumberCanonical(string number, int LocationID)
        {
            if (string.IsNullOrEmpty(number) || number.StartsWith("+"))
                return number;
            DataTable location = Query("SELECT [InternationalCallPrefix], [LongDistCallPrefix], [CountryCode], [AreaCode], [DefaultPublicAccessPrefix] FROM [Locations] WHERE [LocationID] = @p0", LocationID);
            if (location.Rows.Count == 0)
                return number;
            DataRow l = location.Rows[0];
            string Field(int i) => l[i] as string ?? string.Empty;
            var prefixes = Column<string>("SELECT [Prefix] FROM [PublicAccessPrefix] WHERE [LocationID] = @p0", LocationID);
            prefixes.Add(Field(4));
            string accessPrefix = prefixes.Where(p => p.Length > 0 && number.StartsWith(p, StringComparison.Ordinal)).OrderByDescending(p => p.Length).FirstOrDefault();
            if (accessPrefix == null)
                return number;
            string n = number.Substring(accessPrefix.Length);
            if (Field(0).Length > 0 && n.StartsWith(Field(0), StringComparison.Ordinal))
                return "+" + n.Substring(Field(0).Length);
            if (Field(1).Length > 0 && n.StartsWith(Field(1), StringComparison.Ordinal))
                return "+" + Field(2) + n.Substring(Field(1).Length);
            return "+" + Field(2) + Field(3) + n;
        }

        /// <summary>The numbers the lookups search, by kind: internal, public, mobile (users' mobile phones), external (other sites).</summary>
        private List<Owned> Numbers(bool publicNumbers, bool internalNumbers, bool mobileNumbers, bool externalNumbers)
        {
            int localSite = Scalar<int>("SELECT MIN([ConnectedIpPbxID]) FROM [ConnectedSites] WHERE [IsLocalSite] = 1");
            var result = new List<Owned>();
            void Add(string kind, string sql, bool isInternal)
            {
                foreach (DataRow r in Query(sql).Rows)
                    result.Add(new Owned
                    {
                        Kind = kind, OwnerType = Convert.ToInt16(r[0]), OwnerID = (int)r[1], Name = r[2] as string, Number = (string)r[3],
                        IsFaxNumber = To<bool>(r[4]), Hide = To<bool>(r[5]), SiteID = r.Table.Columns.Count > 6 ? (int)r[6] : localSite, IsInternal = isInternal,
                    });
            }
            const string owner = "CASE WHEN n.[UserID] IS NULL THEN 1 ELSE 0 END, COALESCE(n.[UserID], n.[GroupID]), COALESCE(u.[Name], g.[Name])";
            const string owners = " LEFT JOIN [Users] u ON u.[UserID] = n.[UserID] LEFT JOIN [Groups] g ON g.[GroupID] = n.[GroupID]";
            if (internalNumbers)
                Add("internal", "SELECT " + owner + ", n.[Number], n.[IsFaxNumber], n.[Hide] FROM [InternalNumbers] n" + owners, true);
            if (publicNumbers)
                Add("public", "SELECT " + owner + ", p.[Number], n.[IsFaxNumber], p.[Hide] FROM [PublicNumbers] p JOIN [InternalNumbers] n ON n.[InternalNumberID] = p.[InternalNumberID]" + owners, false);
            if (mobileNumbers)
                Add("mobile", "SELECT 0, [UserID], [Name], [NumberMobilePhone], 0, 0 FROM [Users] WHERE [NumberMobilePhone] IS NOT NULL AND [NumberMobilePhone] <> ''", false);
            if (externalNumbers)
                Add("external", "SELECT e.[OwnerType], e.[OwnerID], COALESCE(u.[Name], g.[Name]), e.[Number], e.[IsFaxNumber], e.[Hide], e.[ConnectedIpPbxID] FROM [ExternalNumbers] e "
                    + "LEFT JOIN [ExternalUsers] u ON e.[OwnerType] = 0 AND u.[ConnectedIpPbxID] = e.[ConnectedIpPbxID] AND u.[UserID] = e.[OwnerID] "
                    + "LEFT JOIN [ExternalGroup] g ON e.[OwnerType] = 1 AND g.[ConnectedIpPbxID] = e.[ConnectedIpPbxID] AND g.[GroupID] = e.[OwnerID]", true);
            return result;
        }

        private static void AddOwner(DataTable table, Owned o, params object[] extra)
        {
            DataRow row = table.NewRow();
            foreach (var pair in new (string, object)[] { ("OwnerType", o.OwnerType), ("OwnerID", o.OwnerID), ("Name", (object)o.Name ?? DBNull.Value), ("Number", o.Number),
                         ("IsInternal", o.IsInternal), ("IsFaxNumber", o.IsFaxNumber), ("Hide", o.Hide), ("SiteID", o.SiteID) })
                if (table.Columns.Contains(pair.Item1))
                    row[pair.Item1] = pair.Item2;
            for (int i = 0; i < extra.Length; i += 2)
                row[(string)extra[i]] = extra[i + 1];
            table.Rows.Add(row);
        }

        /// <summary>
        /// The owners of the dialed number: internal numbers of this site and numbers of other sites that
        /// equal it, and trunk bundles whose access prefix starts it. possibleEntries counts the numbers
        /// that the dialed digits start (more digits may follow), possiblePrefixes the longer access
        /// prefixes; with returnAllPossible those numbers are listed too.
        /// </summary>
        public void fillDataSetWithMatchingRoutedNumbers(ref DataSetIppbxServer ds, int callingPartyID, CallingPartyType callingPartyType, string number,
            string numberServerRepresentation, string callingPartyNumber, DateTime dateTime, bool returnAllPossible,
            out int PossibleMatchingEntries, out int PossibleMatchingPrefixes, out string resultingNumber)
        {
            List<Owned> candidates = Numbers(false, true, false, true);
            foreach (Owned o in candidates.Where(o => o.Number == number || (returnAllPossible && o.Number.StartsWith(number, StringComparison.Ordinal))))
                AddOwner(ds.RoutedNumbers, o, "MatchLength", number.Length);
            PossibleMatchingEntries = candidates.Count(o => o.Number.Length > number.Length && o.Number.StartsWith(number, StringComparison.Ordinal));
            DataTable bundles = Query("SELECT b.[AccessPrefix], MIN(p.[PortID]), b.[PortBundleID], b.[Name] FROM [PortBundle] b JOIN [Port] p ON p.[PortBundleID] = b.[PortBundleID] "
                + "WHERE b.[AccessPrefix] IS NOT NULL AND b.[AccessPrefix] <> '' AND p.[Enabled] = 1 GROUP BY b.[AccessPrefix], b.[PortBundleID], b.[Name]");
            foreach (DataRow b in bundles.Rows.Cast<DataRow>().Where(b => number.StartsWith((string)b[0], StringComparison.Ordinal)))
                AddOwner(ds.RoutedNumbers, new Owned { OwnerType = (short)CallingPartyType.Port, OwnerID = (int)b[2], Name = (string)b[3], Number = (string)b[0] },
                    "PortID", b[1], "MatchLength", ((string)b[0]).Length);
            PossibleMatchingPrefixes = bundles.Rows.Cast<DataRow>().Count(b => ((string)b[0]).Length > number.Length && ((string)b[0]).StartsWith(number, StringComparison.Ordinal));
            resultingNumber = number;
        }

        /// <summary>
        /// The owners whose numbers of the asked kinds equal the number; PossibleHits counts them, and
        /// IsNumberConfiguredOnTrunk tells whether a trunk port's number range covers the number.
        /// </summary>
        public void fillDataSetWithNumberOwnerList(ref DataSetIppbxServer ds, int callingPartyID, CallingPartyType callingPartyType, string number,
            bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers, bool includeExternalNumbers,
            out int PossibleHits, out bool IsNumberConfiguredOnTrunk)
        {
            List<Owned> owners = Numbers(includePublicNumbers, includeInternalNumbers, includeMobilePhoneNumbers, includeExternalNumbers).Where(o => o.Number == number).ToList();
            foreach (Owned o in owners)
                AddOwner(ds.NumberOwnerList, o);
            PossibleHits = owners.Count;
            IsNumberConfiguredOnTrunk = new DMPublicNumbers(this).CheckNewPublicNumber(number, out bool _);
        }

        /// <summary>The users that own the number (of the asked kinds).</summary>
        public List<int> GetSimpleNumberOwnerList(string number, bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers) =>
            Numbers(includePublicNumbers, includeInternalNumbers, includeMobilePhoneNumbers, false)
                .Where(o => o.Number == number && o.OwnerType == (short)OwnerType.DMOwnerkUser).Select(o => o.OwnerID).Distinct().ToList();

        /// <summary>How many numbers of each kind start with the digits, and whether one equals them.</summary>
        public void fillDataSetWithNumberPossibleHits(ref DataSetIppbxServer ds, string number, bool searchPublicNumbers, bool searchInternalNumbers,
            bool searchMobileNumbers, bool searchExternalNumbers)
        {
            List<Owned> hits = Numbers(searchPublicNumbers, searchInternalNumbers, searchMobileNumbers, searchExternalNumbers)
                .Where(o => o.Number.StartsWith(number, StringComparison.Ordinal)).ToList();
            int Count(string kind) => hits.Count(o => o.Kind == kind);
            ds.NumberPossibleHits.AddNumberPossibleHitsRow(Count("public"), Count("internal"), Count("mobile"), Count("external"), hits.Any(o => o.Number == number));
        }

        /// <summary>The owners of the numbers that match the LIKE pattern (hidden ones only when asked).</summary>
        public void fillDataSetWithNamesFromNumber(ref DataSetIppbxServer ds, string numberFilter, bool showHidden, int UserID)
        {
            var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(numberFilter ?? "%").Replace("%", ".*").Replace("_", ".") + "$");
            foreach (Owned o in Numbers(true, true, false, true).Where(o => (showHidden || !o.Hide) && pattern.IsMatch(o.Number)))
                AddOwner(ds.NamesByNumber, o);
        }

        /// <summary>The users and groups of all sites with their numbers, and the editable phonebook entries, whose name matches the LIKE pattern.</summary>
        public void fillDataSetWithPBXPhonebook(ref DataSetIppbxServer ds, string nameFilter, bool showHidden)
        {
            var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(string.IsNullOrEmpty(nameFilter) ? "%" : nameFilter).Replace("%", ".*").Replace("_", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (Owned o in Numbers(true, true, false, true).Where(o => o.Name != null && (showHidden || !o.Hide) && pattern.IsMatch(o.Name)))
                AddOwner(ds.PBXPhonebook, o);
            foreach (DataRow e in Query("SELECT [EntryID], [Name], [Number], [Hide], [Description] FROM [EditablePhonebook]").Rows)
                if ((showHidden || !To<bool>(e[3])) && pattern.IsMatch(e[1] as string ?? string.Empty))
                    AddOwner(ds.PBXPhonebook, new Owned { OwnerType = -1, OwnerID = (int)e[0], Name = (string)e[1], Number = e[2] as string ?? string.Empty, Hide = To<bool>(e[3]) },
                        "Comment", e[4]);
            ds.PBXPhonebook.AcceptChanges();
        }

        private const string UserNumbers = "SELECT n.[UserID], n.[Number] AS [InternalNumber], p.[Number] AS [PublicNumber] FROM [InternalNumbers] n "
            + "JOIN [PublicNumbers] p ON p.[InternalNumberID] = n.[InternalNumberID] WHERE n.[UserID] IS NOT NULL";

        /// <summary>The user's internal numbers with the public numbers that route to them.</summary>
        public void fillDataSetWithNumberMappingByUserID(ref DataSetIppbxServer ds, int UserID) =>
            Fill(ds.NumberMapping, "SELECT n.[UserID], n.[Number] AS [InternalNumber], p.[Number] AS [PublicNumber] FROM [InternalNumbers] n "
                + "LEFT JOIN [PublicNumbers] p ON p.[InternalNumberID] = n.[InternalNumberID] WHERE n.[UserID] = @p0", UserID);

        /// <summary>Every user's public numbers (with the internal number they route to) and internal numbers.</summary>
        public void FillDataSetWithUserPublicNumbers(DataSetIppbxServer ds)
        {
            Fill(ds.UserPublicNumbers, UserNumbers);
            Fill(ds.UserInternalNumbers, "SELECT [UserID], [Number] AS [InternalNumber] FROM [InternalNumbers] WHERE [UserID] IS NOT NULL");
        }

        public void fillDataSetWithAlluserNTAccounts(ref DataSetIppbxServer ds) =>
            Fill(ds.UserNTAccounts, "SELECT a.[EntryID], a.[UserID], a.[NTAccount], u.[Name] AS [UserName] FROM [UserNTAccounts] a JOIN [Users] u ON u.[UserID] = a.[UserID]");

        public void fillDataSetWithPorts(ref DataSetIppbxServer ds) => FillPorts(ds, Ports);

        public void fillDataSetWithPortsByPortID(ref DataSetIppbxServer ds, int PortID) => FillPorts(ds, Ports + " WHERE p.[PortID] = @p0", PortID);

        public void fillDataSetWithPortsByName(ref DataSetIppbxServer ds, string Name) => FillPorts(ds, Ports + " WHERE p.[Name] = @p0", Name);

        public void fillDataSetWithPortsBySIPUserID(ref DataSetIppbxServer ds, string SIPUserID) => FillPortsByParameter(ds, "SIPUserID", SIPUserID);

        public void fillDataSetWithPortsBySIPUserName(ref DataSetIppbxServer ds, string SIPUserName) => FillPortsByParameter(ds, "SIPUserName", SIPUserName);

        private void FillPortsByParameter(DataSetIppbxServer ds, string parameter, string value) =>
            FillPorts(ds, Ports + " WHERE p.[PortID] IN (SELECT [PortID] FROM [PortParameters] WHERE [Name] = @p0 AND [ValueString] = @p1)", parameter, value);

        /// <summary>Fills the ports a query selects, with their parameters.</summary>
        private void FillPorts(DataSetIppbxServer ds, string sql, params object[] args)
        {
            Fill(ds.Ports, sql, args);
            FillChildren(ds.PortParameters, "PortID", Keys(ds.Ports, "PortID"));
        }

        /// <summary>The ports whose number ranges cover the public number.</summary>
        public void fillDataSetWithPortsByMatchingPublicNumber(ref DataSetIppbxServer ds, string PublicNumber)
        {
            foreach (DataRow r in Query("SELECT [PortID], [CountryCode], [AreaCode], [HeadNumber], [TailNumberStart], [TailNumberEnd] FROM [PortNumberRanges]").Rows)
                if (NumberRange.Covers(PublicNumber, r[1] as string, r[2] as string, r[3] as string, r[4] as string, r[5] as string) && ds.Ports.FindByPortID((int)r[0]) == null)
                    FillPorts(ds, Ports + " WHERE p.[PortID] = @p0", r[0]);
        }

        public void fillDataSetWithPortSelection(ref DataSetIppbxServer ds, int PortBundleID, int CallingPartyID, CallingPartyType callingPartyType, string CallingNumber, string CalledParty) =>
            SelectPorts(ds, PortBundleID, CallingNumber, CalledParty);

        public void fillDataSetWithPortSelectionEx(ref DataSetIppbxServer ds, int PortBundleID, int OriginatingPartyID, CallingPartyType originatingPartyType, string OriginatingNumber,
            int RedirectingPartyID, string RedirectingNumber, string CalledParty, string NetworkSrcNumber) =>
            SelectPorts(ds, PortBundleID, string.IsNullOrEmpty(NetworkSrcNumber) ? OriginatingNumber : NetworkSrcNumber, CalledParty);

        /// <summary>
        /// The enabled ports of the bundle, in port order, with the calling and called number after the
        /// bundle's line-out replacements (replace an equal number, prefix or remove a leading one).
        /// </summary>
        private void SelectPorts(DataSetIppbxServer ds, int PortBundleID, string callingNumber, string calledNumber)
        {
            DataTable replacements = Query("SELECT [Number], [ReplacementType], [PartyType], [Replacement] FROM [PortBundleLineOutNumRepls] WHERE [PortBundleID] = @p0", PortBundleID);
            string Replace(string value, PartyType party)
            {
                foreach (DataRow r in replacements.Rows.Cast<DataRow>().Where(r => (int)r[2] == (int)party).OrderByDescending(r => ((string)r[0]).Length))
                {
                    string match = (string)r[0], with = r[3] as string ?? string.Empty;
                    switch ((ReplacementType)(int)r[1])
                    {
                        case ReplacementType.Replace when value == match: return with;
                        case ReplacementType.Prefix when value.StartsWith(match, StringComparison.Ordinal): return with + value.Substring(match.Length);
                        case ReplacementType.Remove when value.StartsWith(match, StringComparison.Ordinal): return value.Substring(match.Length);
                    }
                }
                return value;
            }
            int priority = 0;
            foreach (DataRow p in Query("SELECT [PortID], [PortBundleID], [Name], [Host] FROM [Port] WHERE [PortBundleID] = @p0 AND [Enabled] = 1 ORDER BY [PortID]", PortBundleID).Rows)
                ds.PortSelection.Rows.Add(p[0], p[1], p[2], p[3], Replace(callingNumber ?? string.Empty, PartyType.Calling), Replace(calledNumber ?? string.Empty, PartyType.Called), priority++);
            ds.PortSelection.AcceptChanges();
        }

        /// <summary>
        /// The public number of the user's internal number that the port (or a port of the bundle) can
        /// send: one in the port's number ranges, else the first one; empty when there is none.
        /// </summary>
        public string GetMatchingPublicNumber(int UserID, int PortID, int PortBundleID, string InternalNumber)
        {
            List<string> numbers = Column<string>("SELECT p.[Number] FROM [PublicNumbers] p JOIN [InternalNumbers] n ON n.[InternalNumberID] = p.[InternalNumberID] "
                + "WHERE n.[Number] = @p0 AND (@p1 <= 0 OR n.[UserID] = @p1) ORDER BY p.[PublicNumberID]", InternalNumber, UserID);
            DataTable ranges = Query("SELECT r.[CountryCode], r.[AreaCode], r.[HeadNumber], r.[TailNumberStart], r.[TailNumberEnd] FROM [PortNumberRanges] r JOIN [Port] p ON p.[PortID] = r.[PortID] "
                + "WHERE p.[PortID] = @p0 OR p.[PortBundleID] = @p1", PortID, PortBundleID);
            return numbers.FirstOrDefault(n => ranges.Rows.Cast<DataRow>().Any(r => NumberRange.Covers(n, r[0] as string, r[1] as string, r[2] as string, r[3] as string, r[4] as string)))
                ?? numbers.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>No time-dependent routing is stored, so the routing never changes by time.</summary>
        public DateTime GetNextRoutingChangeTime(DateTime now, int PortID = 0) => DateTime.MaxValue;

        /// <summary>
        /// Whether the calling party's calling rights profile allows the call: the profile item whose
        /// called party pattern (a number prefix, '*' or '%' at the end) is the longest match for the
        /// number, with the public access prefix if it names one, decides; no match allows the call.
        /// </summary>
        public bool IsCallAllowed(int callingPartyID, CallingPartyType callingPartyType, string number, string publicAccessPrefix)
        {
            string sql;
            switch (callingPartyType)
            {
                case CallingPartyType.User: sql = "SELECT [ProfileID] FROM [Users] WHERE [UserID] = @p0"; break;
                case CallingPartyType.Group: sql = "SELECT [ProfileID] FROM [Groups] WHERE [GroupID] = @p0"; break;
                case CallingPartyType.Port: sql = "SELECT b.[ProfileID] FROM [Port] p JOIN [PortBundle] b ON b.[PortBundleID] = p.[PortBundleID] WHERE p.[PortID] = @p0"; break;
                default: return true;
            }
            int profile = Scalar<int>(sql, callingPartyID);
            DataRow rule = Query("SELECT [CalledParty], [Deny], [PublicAccessPrefix] FROM [ProfileItem] WHERE [ProfileID] = @p0", profile).Rows.Cast<DataRow>()
                .Where(r => string.IsNullOrEmpty(r[2] as string) || r[2] as string == publicAccessPrefix)
                .Select(r => new { Row = r, Prefix = ((string)r[0]).TrimEnd('*', '%') })
                .Where(r => ((string)r.Row[0]).Length > r.Prefix.Length ? number.StartsWith(r.Prefix, StringComparison.Ordinal) : number == r.Prefix)
                .OrderByDescending(r => r.Prefix.Length).Select(r => r.Row).FirstOrDefault();
            return rule == null || !To<bool>(rule[1]);
        }

        /// <summary>The IDs of the users whose names match the LIKE pattern and who own a file of the name and category.</summary>
        public int[] GetUsersByNameAndExistingFile(string nameFilter, string FileName, string FileCategory, bool includeHiddenFiles, bool includePrivateFiles) =>
            Column<int>("SELECT u.[UserID] FROM [Users] u WHERE u.[Name] LIKE @p0 AND EXISTS (SELECT 1 FROM [Files] f WHERE f.[UserID] = u.[UserID] AND f.[Name] = @p1 "
                + "AND f.[Category] = @p2 AND (@p3 = 1 OR f.[Hidden] = 0) AND (@p4 = 1 OR f.[Private] = 0))", nameFilter, FileName, FileCategory, includeHiddenFiles, includePrivateFiles).ToArray();

        /// <summary>The users the user signals to with signal relations of the type (only those of this site when asked).</summary>
        public int[] GetUsersSignalRelationDestinations(int UserID, Enum signalType, bool onlyLocal) =>
            Column<int>("SELECT [SignalToUserId] FROM [SignalRelations] WHERE [UserId] = @p0 AND [Type] = @p1 AND [SignalToUserId] IS NOT NULL AND (@p2 = 0 OR [SignalToSiteId] = [SiteId])",
                UserID, Convert.ToInt32(signalType), onlyLocal).ToArray();

        /// <summary>The users that signal to the user with signal relations of the type (only those of this site when asked).</summary>
        public int[] GetUsersSignalRelationSenders(int UserID, Enum signalType, bool onlyLocal) =>
            Column<int>("SELECT [UserId] FROM [SignalRelations] WHERE [SignalToUserId] = @p0 AND [Type] = @p1 AND [UserId] IS NOT NULL AND (@p2 = 0 OR [SignalToSiteId] = [SiteId])",
                UserID, Convert.ToInt32(signalType), onlyLocal).ToArray();
    }
}
