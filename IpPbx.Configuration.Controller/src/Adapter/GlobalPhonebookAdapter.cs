using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Adapter
{
   /// <summary>
   /// Managed data access to the global globalphonebook.
   /// </summary>
   public class GlobalPhonebookAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="GlobalPhonebookAdapter"/> class.
	  /// </summary>
	  public GlobalPhonebookAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="GlobalPhonebookAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public GlobalPhonebookAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;

	  /// <summary>
	  /// Gets the global phonebook entries.
	  /// </summary>
	  public ICollection<GlobalPhonebookEntry> GetGlobalPhonebookEntries()
	  {
		 try
		 {
			using var context = CreateContext();
			return context.GlobalPhonebookEntries.ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Gets the global phonebook entries by user id.
	  /// </summary>
	  public ICollection<GlobalPhonebookEntry> GetGlobalPhonebookEntriesByUserId(int userId)
	  {
		 try
		 {
			using var context = CreateContext();
			return context.GlobalPhonebookEntries.Where(x => x.UserId == userId).ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Gets the global phonebook entries by group id.
	  /// </summary>
	  public ICollection<GlobalPhonebookEntry> GetGlobalPhonebookEntriesByGroupId(int groupId)
	  {
		 try
		 {
			using var context = CreateContext();
			return context.GlobalPhonebookEntries.Where(x => x.GroupId == groupId).ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Gets the editable phonebook entries.
	  /// </summary>
	  public ICollection<EditablePhonebookEntry> GetEditablePhonebookEntries()
	  {
		 try
		 {
			using var context = CreateContext();
			return context.EditablePhonebookEntries.Where(x => !x.Hide).ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  public ICollection<EditablePhonebookEntry> GetEditablePhonebookEntriesByEntryId(int entryId)
	  {
		 try
		 {
			using var context = CreateContext();
			// Hidden entries are excluded, so a hidden id gives an empty list.
			return context.EditablePhonebookEntries.Where(x => !x.Hide && x.EntryId==entryId).ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  public int GetEditablePhonebookIdByName(string name)
	  {
		 try
		 {
			using var context = CreateContext();
			// Returns 0 when no entry has that name; with duplicate names, whichever row the
			// database returns first wins.
			return context.EditablePhonebookEntries.Where(x => x.Name == name).Select(x => x.EntryId).FirstOrDefault();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
   }
}
