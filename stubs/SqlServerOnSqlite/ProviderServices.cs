// Stand-in for SQL Server's Entity Framework provider (SqlProviderServices): wraps System.Data.SQLite's EF6 provider
// so that the SQL Server store types the maps name (rowversion, datetime2, datetimeoffset, varbinary, image, bigint,
// ...) are accepted, DateTimeOffset values are stored as text, an OUTER APPLY of one row becomes subqueries, and its
// commands run through the stand-in's Command. SQL generation stays SQLite's.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace SqlServerOnSqlite
{
    public sealed class ProviderServices : DbProviderServices
    {
        private static readonly DbProviderServices Inner = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
        public static readonly ProviderServices Instance = new ProviderServices();

        /// <summary>How DateTimeOffset values are stored (text, sortable while the offsets are equal).</summary>
        internal const string DateTimeOffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffffzzz";

        internal static string Format(DateTimeOffset value) => value.ToString(DateTimeOffsetFormat, CultureInfo.InvariantCulture);

        private static DbConnection Unwrap(DbConnection connection) => connection is Connection wrapper ? wrapper.Inner : connection;

        protected override string GetDbProviderManifestToken(DbConnection connection) => Inner.GetProviderManifestToken(Unwrap(connection));

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new Manifest(Inner.GetProviderManifest(manifestToken));

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            new CommandDefinition(Inner.CreateCommandDefinition(((Manifest)providerManifest).Inner, ApplyRewriter.Rewrite(DtoRewriter.Rewrite(commandTree))));

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value) =>
            Inner.SetParameterValue(parameter, parameterType, value is DateTimeOffset offset ? Format(offset) : value);

        /// <summary>
        /// Only the existence check is passed on: creating, scripting or deleting a database falls
        /// to DbProviderServices' own methods, which reject the call, where SqlProviderServices
        /// creates and drops SQL Server databases.
        /// </summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            Inner.DatabaseExists(Unwrap(connection), commandTimeout, storeItemCollection);

        /// <summary>
        /// Services are looked up in System.Data.SQLite's EF6 provider, not among those
        /// SqlProviderServices offers for SQL Server.
        /// </summary>
        public override object GetService(Type type, object key) => Inner.GetService(type, key);

        private sealed class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition inner;

            internal CommandDefinition(DbCommandDefinition inner)
            {
                this.inner = inner;
            }

            public override DbCommand CreateCommand() => new Command((SQLiteCommand)inner.CreateCommand());
        }
    }

    internal sealed class Manifest : DbXmlEnabledProviderManifest
    {
        internal readonly DbProviderManifest Inner;
        // The SQL Server type names SQLite's manifest lacks (Name, PrimitiveTypeKind, facets).
        const string Extra = @"
<Type Name='bigint' PrimitiveTypeKind='Int64'/>
<Type Name='rowversion' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength DefaultValue='8' Constant='true'/><FixedLength DefaultValue='true' Constant='true'/></FacetDescriptions></Type>
<Type Name='timestamp' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength DefaultValue='8' Constant='true'/><FixedLength DefaultValue='true' Constant='true'/></FacetDescriptions></Type>
<Type Name='varbinary(max)' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength DefaultValue='2147483647' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='nvarchar(max)' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='1073741823' Constant='true'/><Unicode DefaultValue='true' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='varchar(max)' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='2147483647' Constant='true'/><Unicode DefaultValue='false' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='varbinary' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength Minimum='1' Maximum='2147483647' DefaultValue='2147483647' Constant='false'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='binary' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength Minimum='1' Maximum='8000' DefaultValue='8000' Constant='false'/><FixedLength DefaultValue='true' Constant='true'/></FacetDescriptions></Type>
<Type Name='image' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength DefaultValue='2147483647' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='datetime2' PrimitiveTypeKind='DateTime'><FacetDescriptions><Precision Minimum='0' Maximum='7' DefaultValue='7' Constant='false'/></FacetDescriptions></Type>
<Type Name='smalldatetime' PrimitiveTypeKind='DateTime'><FacetDescriptions><Precision DefaultValue='0' Constant='true'/></FacetDescriptions></Type>
<Type Name='date' PrimitiveTypeKind='DateTime'><FacetDescriptions><Precision DefaultValue='0' Constant='true'/></FacetDescriptions></Type>
<Type Name='datetimeoffset' PrimitiveTypeKind='DateTimeOffset'><FacetDescriptions><Precision Minimum='0' Maximum='7' DefaultValue='7' Constant='false'/></FacetDescriptions></Type>
<Type Name='time' PrimitiveTypeKind='Time'><FacetDescriptions><Precision Minimum='0' Maximum='7' DefaultValue='7' Constant='false'/></FacetDescriptions></Type>
<Type Name='money' PrimitiveTypeKind='Decimal'><FacetDescriptions><Precision DefaultValue='19' Constant='true'/><Scale DefaultValue='4' Constant='true'/></FacetDescriptions></Type>
<Type Name='numeric' PrimitiveTypeKind='Decimal'><FacetDescriptions><Precision Minimum='1' Maximum='38' DefaultValue='18' Constant='false'/><Scale Minimum='0' Maximum='38' DefaultValue='0' Constant='false'/></FacetDescriptions></Type>
<Type Name='ntext' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='1073741823' Constant='true'/><Unicode DefaultValue='true' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='text' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='2147483647' Constant='true'/><Unicode DefaultValue='false' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>
<Type Name='xml' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='2147483647' Constant='true'/><Unicode DefaultValue='true' Constant='true'/><FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>";

        /// <summary>
        /// The rowversion and timestamp names give an 8-byte fixed binary column that nothing fills
        /// in, where SQL Server sets such a column itself on every insert and update.
        /// </summary>
        internal Manifest(DbProviderManifest inner) : base(Xml()) { Inner = inner; }

        static XmlReader Xml()
        {
            string xml;
            using (var s = typeof(SQLiteProviderFactory).Assembly.GetManifestResourceStream(
                       "System.Data.SQLite.SQLiteProviderServices.ProviderManifest.xml"))
            using (var r = new StreamReader(s)) xml = r.ReadToEnd();
            xml = xml.Replace("</Types>", Extra.Replace('\'', '"') + "</Types>");
            return XmlReader.Create(new StringReader(xml));
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var kind = ((PrimitiveType)storeType.EdmType).PrimitiveTypeKind;
            var edm = PrimitiveType.GetEdmPrimitiveType(kind);
            Facet f;
            int? maxLen = storeType.Facets.TryGetValue("MaxLength", false, out f) && f.Value is int ? (int?)f.Value : null;
            bool fixedLen = storeType.Facets.TryGetValue("FixedLength", false, out f) && f.Value is bool && (bool)f.Value;
            byte? prec = storeType.Facets.TryGetValue("Precision", false, out f) && f.Value is byte ? (byte?)f.Value : null;
            byte? scale = storeType.Facets.TryGetValue("Scale", false, out f) && f.Value is byte ? (byte?)f.Value : null;
            bool unicode = !storeType.Facets.TryGetValue("Unicode", false, out f) || !(f.Value is bool) || (bool)f.Value;
            switch (kind)
            {
                case PrimitiveTypeKind.String:
                    return maxLen.HasValue && maxLen.Value < 1073741823
                        ? TypeUsage.CreateStringTypeUsage(edm, unicode, fixedLen, maxLen.Value)
                        : TypeUsage.CreateStringTypeUsage(edm, unicode, fixedLen);
                case PrimitiveTypeKind.Binary:
                    return maxLen.HasValue && maxLen.Value < 1073741823
                        ? TypeUsage.CreateBinaryTypeUsage(edm, fixedLen, maxLen.Value)
                        : TypeUsage.CreateBinaryTypeUsage(edm, fixedLen);
                case PrimitiveTypeKind.Decimal:
                    return prec.HasValue && scale.HasValue ? TypeUsage.CreateDecimalTypeUsage(edm, prec.Value, scale.Value) : TypeUsage.CreateDecimalTypeUsage(edm);
                case PrimitiveTypeKind.DateTime: return TypeUsage.CreateDateTimeTypeUsage(edm, prec);
                case PrimitiveTypeKind.DateTimeOffset: return TypeUsage.CreateDateTimeOffsetTypeUsage(edm, prec);
                case PrimitiveTypeKind.Time: return TypeUsage.CreateTimeTypeUsage(edm, prec);
                default: return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            Facet f;
            bool unicode = !edmType.Facets.TryGetValue("Unicode", false, out f) || !(f.Value is bool) || (bool)f.Value;
            bool fixedLen = edmType.Facets.TryGetValue("FixedLength", false, out f) && f.Value is bool && (bool)f.Value;
            int? maxLen = edmType.Facets.TryGetValue("MaxLength", false, out f) && f.Value is int ? (int?)f.Value : null;
            byte? prec = edmType.Facets.TryGetValue("Precision", false, out f) && f.Value is byte ? (byte?)f.Value : null;
            byte? scale = edmType.Facets.TryGetValue("Scale", false, out f) && f.Value is byte ? (byte?)f.Value : null;
            string name;
            switch (kind)
            {
                case PrimitiveTypeKind.Boolean: name = "bit"; break;
                case PrimitiveTypeKind.Byte: name = "tinyint"; break;
                case PrimitiveTypeKind.Int16: name = "smallint"; break;
                case PrimitiveTypeKind.Int32: name = "int"; break;
                // Int64 maps to integer here and Double to real, where SqlProviderServices'
                // manifest gives bigint and float.
                case PrimitiveTypeKind.Int64: name = "integer"; break;
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double: name = "real"; break;
                case PrimitiveTypeKind.Decimal: name = "decimal"; break;
                case PrimitiveTypeKind.Guid: name = "uniqueidentifier"; break;
                case PrimitiveTypeKind.DateTime: name = "datetime"; break;
                case PrimitiveTypeKind.DateTimeOffset: name = "datetimeoffset"; break;
                case PrimitiveTypeKind.Time: name = "time"; break;
                // Binary maps to blob, with its length and fixedness dropped below, where SQL
                // Server's manifest picks binary(n), varbinary(n) or varbinary(max).
                case PrimitiveTypeKind.Binary: name = "blob"; break;
                case PrimitiveTypeKind.String: name = unicode ? (fixedLen ? "nchar" : "nvarchar") : (fixedLen ? "char" : "varchar"); break;
                default: throw new NotSupportedException("SQLite has no store type for " + kind);
            }
            var st = StoreTypeNameToStorePrimitiveType[name];
            switch (kind)
            {
                case PrimitiveTypeKind.String:
                    return maxLen.HasValue ? TypeUsage.CreateStringTypeUsage(st, unicode, fixedLen, maxLen.Value) : TypeUsage.CreateStringTypeUsage(st, unicode, fixedLen);
                case PrimitiveTypeKind.Binary: return TypeUsage.CreateBinaryTypeUsage(st, false);
                case PrimitiveTypeKind.Decimal:
                    return prec.HasValue && scale.HasValue ? TypeUsage.CreateDecimalTypeUsage(st, prec.Value, scale.Value) : TypeUsage.CreateDecimalTypeUsage(st);
                case PrimitiveTypeKind.DateTime: return TypeUsage.CreateDefaultTypeUsage(st);
                case PrimitiveTypeKind.DateTimeOffset: return TypeUsage.CreateDateTimeOffsetTypeUsage(st, prec);
                case PrimitiveTypeKind.Time: return TypeUsage.CreateTimeTypeUsage(st, prec);
                default: return TypeUsage.CreateDefaultTypeUsage(st);
            }
        }

        protected override XmlReader GetDbInformation(string informationType) { return Inner.GetInformation(informationType); }
        public override bool SupportsEscapingLikeArgument(out char escapeCharacter) { return Inner.SupportsEscapingLikeArgument(out escapeCharacter); }
        public override string EscapeLikeArgument(string argument) { return Inner.EscapeLikeArgument(argument); }
    }

    // System.Data.SQLite.EF6 has no parameter type for DateTimeOffset: parameters and constants of that type become
    // text (a CAST to DateTimeOffset, which the SQLite generator writes as the text alone).
    internal sealed class DtoRewriter : DefaultExpressionVisitor
    {
        static readonly TypeUsage Str = TypeUsage.CreateStringTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.String), true, false);
        static bool IsDto(TypeUsage t) { var p = t.EdmType as PrimitiveType; return p != null && p.PrimitiveTypeKind == PrimitiveTypeKind.DateTimeOffset; }

        public override DbExpression Visit(DbConstantExpression e)
        { return IsDto(e.ResultType) ? DbExpressionBuilder.CastTo(DbExpression.FromString(ProviderServices.Format((DateTimeOffset)e.Value)), e.ResultType) : (DbExpression)e; }
        public override DbExpression Visit(DbParameterReferenceExpression e)
        { return IsDto(e.ResultType) ? DbExpressionBuilder.CastTo(DbExpressionBuilder.Parameter(Str, e.ParameterName), e.ResultType) : (DbExpression)e; }

        static IList<DbModificationClause> Clauses(IList<DbModificationClause> cs)
        {
            return cs.Select(c =>
            {
                var sc = c as DbSetClause; var k = sc == null ? null : sc.Value as DbConstantExpression;
                return k != null && IsDto(k.ResultType)
                    ? DbExpressionBuilder.SetClause(sc.Property, DbExpression.FromString(ProviderServices.Format((DateTimeOffset)k.Value)))
                    : c;
            }).ToList();
        }

        public static DbCommandTree Rewrite(DbCommandTree tree)
        {
            var q = tree as DbQueryCommandTree;
            if (q != null)
                return tree.Parameters.Any(p => IsDto(p.Value)) || HasDtoConstant(q.Query)
                    ? new DbQueryCommandTree(q.MetadataWorkspace, q.DataSpace, q.Query.Accept(new DtoRewriter()), false, q.UseDatabaseNullSemantics)
                    : tree;
            var i = tree as DbInsertCommandTree;
            if (i != null) return new DbInsertCommandTree(i.MetadataWorkspace, i.DataSpace, i.Target, new System.Collections.ObjectModel.ReadOnlyCollection<DbModificationClause>(Clauses(i.SetClauses)), i.Returning);
            var u = tree as DbUpdateCommandTree;
            if (u != null) return new DbUpdateCommandTree(u.MetadataWorkspace, u.DataSpace, u.Target, u.Predicate, new System.Collections.ObjectModel.ReadOnlyCollection<DbModificationClause>(Clauses(u.SetClauses)), u.Returning);
            return tree;
        }

        static bool HasDtoConstant(DbExpression e)
        {
            var f = new Finder(); e.Accept(f); return f.Found;
        }
        sealed class Finder : BasicExpressionVisitor
        {
            public bool Found;
            public override void Visit(DbConstantExpression e) { if (IsDto(e.ResultType)) Found = true; }
        }
    }

    // SQLite has no APPLY (a join whose right side reads the left row), which SQL Server runs for a FirstOrDefault inside
    // a projection: an OUTER APPLY of at most one row under a projection becomes a projection of its input in which each
    // column of the applied row is a correlated subquery (SELECT column ... LIMIT 1), NULL where it finds no row.
    internal sealed class ApplyRewriter : DefaultExpressionVisitor
    {
        public static DbCommandTree Rewrite(DbCommandTree tree)
        {
            var q = tree as DbQueryCommandTree;
            if (q == null || !Finder.Has(q.Query))
                return tree;
            return new DbQueryCommandTree(q.MetadataWorkspace, q.DataSpace, q.Query.Accept(new ApplyRewriter()), false, q.UseDatabaseNullSemantics);
        }

        public override DbExpression Visit(DbProjectExpression expression)
        {
            var applies = new List<DbApplyExpression>();
            DbExpression input = expression.Input.Expression;
            for (var apply = input as DbApplyExpression; apply != null && OneRow(apply); apply = input as DbApplyExpression)
            {
                applies.Insert(0, apply);
                input = apply.Input.Expression;
            }
            if (applies.Count == 0)
                return base.Visit(expression);
            // The row each APPLY gives: its input's row (at the bottom the input's own variable) and the applied row.
            DbExpressionBinding bottom = applies[0].Input;
            Row row = new Row { Value = bottom.Variable };
            foreach (DbApplyExpression apply in applies)
            {
                DbExpression applied = Substitution.Run(apply.Apply.Expression, apply.Input.VariableName, row);
                if (applied == null)
                    return base.Visit(expression);
                row = new Row { Columns = { [apply.Input.VariableName] = row, [apply.Apply.VariableName] = new Row { Applied = applied } } };
            }
            DbExpression projection = Substitution.Run(expression.Projection, expression.Input.VariableName, row);
            return projection == null ? base.Visit(expression) : base.Visit(bottom.Project(projection));
        }

        private static bool OneRow(DbApplyExpression apply) =>
            apply.ExpressionKind == DbExpressionKind.OuterApply && OneRow(apply.Apply.Expression)
            && apply.Apply.VariableType.EdmType is RowType type && type.Properties.All(p => p.TypeUsage.EdmType is PrimitiveType);

        private static bool OneRow(DbExpression expression) =>
            expression is DbLimitExpression limit ? limit.Limit is DbConstantExpression count && Convert.ToInt64(count.Value) == 1
            : expression is DbProjectExpression project && OneRow(project.Input.Expression);

        /// <summary>What a variable of an APPLY's row stands for: an expression, a row of such, or a row read by a subquery.</summary>
        private sealed class Row
        {
            public DbExpression Value;
            public DbExpression Applied;
            public readonly Dictionary<string, Row> Columns = new Dictionary<string, Row>();

            /// <summary>The expression for a path of property names, or null where the path ends inside a row.</summary>
            public DbExpression Resolve(IEnumerable<string> path)
            {
                string[] names = path.ToArray();
                if (Value != null)
                    return names.Aggregate(Value, (e, name) => e.Property(name));
                if (Applied != null)
                {
                    if (names.Length != 1)
                        return null;
                    DbExpressionBinding column = Applied.Bind();
                    return column.Project(column.Variable.Property(names[0])).Limit(DbExpression.FromInt64(1)).Element();
                }
                return names.Length > 0 && Columns.TryGetValue(names[0], out Row next) ? next.Resolve(names.Skip(1)) : null;
            }
        }

        /// <summary>Replaces the paths from one variable by what they stand for; null where a use can't be replaced.</summary>
        private sealed class Substitution : DefaultExpressionVisitor
        {
            private readonly string variable;
            private readonly Row row;
            private bool failed;

            private Substitution(string variable, Row row)
            {
                this.variable = variable;
                this.row = row;
            }

            public static DbExpression Run(DbExpression expression, string variable, Row row)
            {
                var substitution = new Substitution(variable, row);
                DbExpression result = substitution.VisitExpression(expression);
                return substitution.failed ? null : result;
            }

            public override DbExpression Visit(DbPropertyExpression expression)
            {
                var path = new List<string>();
                DbExpression instance = expression;
                for (; instance is DbPropertyExpression property; instance = property.Instance)
                    path.Insert(0, property.Property.Name);
                if (!(instance is DbVariableReferenceExpression reference) || reference.VariableName != variable)
                    return base.Visit(expression);
                DbExpression resolved = row.Resolve(path);
                failed |= resolved == null;
                return resolved ?? expression;
            }

            public override DbExpression Visit(DbVariableReferenceExpression expression)
            {
                if (expression.VariableName != variable)
                    return base.Visit(expression);
                DbExpression resolved = row.Resolve(new string[0]);
                failed |= resolved == null;
                return resolved ?? expression;
            }
        }

        private sealed class Finder : BasicExpressionVisitor
        {
            private bool found;

            public static bool Has(DbExpression expression)
            {
                var finder = new Finder();
                expression.Accept(finder);
                return finder.found;
            }

            public override void Visit(DbApplyExpression expression) => found = true;
        }
    }
}
