// Typed DataSet DataSetEditablePhoneBook: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetEditablePhoneBook : TypedDataSet
    {
        /// <summary>
        /// Creates the data set with its single EditablePhonebook table.
        /// </summary>
        public DataSetEditablePhoneBook() : base("DataSetEditablePhoneBook", new EditablePhonebookDataTable())
        {
        }

        /// <summary>
        /// The name here must match the table name given in EditablePhonebookDataTable's
        /// constructor.
        /// </summary>
        public EditablePhonebookDataTable EditablePhonebook => Table<EditablePhonebookDataTable>("EditablePhonebook");

        public class EditablePhonebookDataTable : TypedTable<EditablePhonebookRow>
        {
            /// <summary>
            /// EntryID is the column that FindByEntryID searches; the rest of the columns follow in
            /// the string.
            /// </summary>
            public EditablePhonebookDataTable() : base("EditablePhonebook", "EntryID", "EntryID:int+ Name:string Number:string SearchNumber:string Description:string Hide:bool!") { }
            /// <summary>
            /// EntryID is not among the arguments. The five values follow the column order Name,
            /// Number, SearchNumber, Description and Hide.
            /// </summary>
            public EditablePhonebookRow AddEditablePhonebookRow(string Name, string Number, string SearchNumber, string Description, bool Hide) => AddValues(Name, Number, SearchNumber, Description, Hide);
            public EditablePhonebookRow FindByEntryID(int entryID) => Find(entryID);
        }

        /// <summary>
        /// Every column of the table has a typed property, reading through F&lt;T&gt; and writing
        /// through the row indexer.
        /// </summary>
        public class EditablePhonebookRow : TypedRow
        {
            internal EditablePhonebookRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public string SearchNumber { get => F<string>("SearchNumber"); set => this["SearchNumber"] = value; }
            public string Description { get => F<string>("Description"); set => this["Description"] = value; }
            public bool Hide { get => F<bool>("Hide"); set => this["Hide"] = value; }
        }
    }
}
