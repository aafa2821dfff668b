// Typed DataSet DataSetPublicNumbers: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPublicNumbers : TypedDataSet
    {
        public DataSetPublicNumbers() : base("DataSetPublicNumbers", new PublicNumbersDataTable(), new InternalNumbersDataTable())
        {
            // The parent is InternalNumbers and the child is PublicNumbers, joined on
            // InternalNumberID, so many public numbers can point at one internal number.
            Relate("FK_InternalNumbers_PublicNumbers", "InternalNumbers", "InternalNumberID", "PublicNumbers", "InternalNumberID");
        }

        public PublicNumbersDataTable PublicNumbers => Table<PublicNumbersDataTable>("PublicNumbers");

        public class PublicNumbersDataTable : TypedTable<PublicNumbersRow>
        {
            /// <summary>
            /// InternalNumberID has no '!' and IsInternalNumberIDNull tests it, so a public number
            /// may belong to no internal number and then has no parent under
            /// FK_InternalNumbers_PublicNumbers.
            /// </summary>
            public PublicNumbersDataTable() : base("PublicNumbers", "PublicNumberID", "PublicNumberID:int+ InternalNumberID:int Number:string! Hide:bool! IsTeamsNumber:bool!") { }
            public PublicNumbersRow FindByPublicNumberID(int publicNumberID) => Find(publicNumberID);
        }

        public class PublicNumbersRow : TypedRow
        {
            internal PublicNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int PublicNumberID { get => F<int>("PublicNumberID"); set => this["PublicNumberID"] = value; }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public bool IsInternalNumberIDNull() => IsNull("InternalNumberID");
        }

        public InternalNumbersDataTable InternalNumbers => Table<InternalNumbersDataTable>("InternalNumbers");

        public class InternalNumbersDataTable : TypedTable<InternalNumbersRow>
        {
            /// <summary>
            /// InternalNumberID carries '!' rather than the '+' that PublicNumberID has; UserID and
            /// GroupID both lack '!'.
            /// </summary>
            public InternalNumbersDataTable() : base("InternalNumbers", "InternalNumberID", "InternalNumberID:int! Number:string! UserID:int GroupID:int") { }
        }

        public class InternalNumbersRow : TypedRow
        {
            internal InternalNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
        }
    }
}
