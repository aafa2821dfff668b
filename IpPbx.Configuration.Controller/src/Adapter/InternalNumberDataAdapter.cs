using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Adapter
{
	/// <summary>
	/// The internal number data adapter.
	/// </summary>
	public class InternalNumberDataAdapter : Common.Controller
	{
		#region Constructors

		public InternalNumberDataAdapter()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InternalNumberDataAdapter"/> class.
		/// </summary>
		/// <param name="connectionString"></param>
		public InternalNumberDataAdapter(string connectionString) : base(connectionString)
		{
			ConnectionString = connectionString;
		}

		#endregion Constructors

		#region Methods (Public)

		public class UniqueInternalResultEntry
		{
			public string                   Number      { get; set; }
			public UniqueInternalSourceTable SourceTable { get; set; }
			public int                      SourceId    { get; set; }
			public string                   CountryCode { get; set; }
		}


		public int GetFreeInternalNumber()
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// Only numbers with the greatest digit count are considered. Example: for
					// "100", "101", "103" and "20", the result is 102, and "20" is ignored.
					SortedSet<int> numbers       = new SortedSet<int>();
					List<string>   lstNumbers    = context.InternalNumbers.Select(x => x.Number).ToList();

					int maxCountOfDigits = 0;

					foreach (var lstNumber in lstNumbers)
					{
						if (lstNumber.Length > maxCountOfDigits)
							maxCountOfDigits = lstNumber.Length;
					}

					foreach (var lstNumber in lstNumbers)
					{
						int currentNumber;

						// Numbers that don't parse as int, such as those with non-digit
						// characters, are skipped.
						if (lstNumber.Length == maxCountOfDigits && int.TryParse(lstNumber, out currentNumber))
							numbers.Add(currentNumber);
					}

					// With no parsable numbers the result is 0, which callers see as no
					// suggestion.
					if (numbers.Count == 0)
						return 0;

					// The first gap between the smallest and largest value is returned. Without a
					// gap, the value one past the largest is returned. That value can gain a
					// digit, for example 999 gives 1000.
					for (int i = numbers.First(); i <= numbers.Last(); ++i)
					{
						if (!numbers.Contains(i))
							return i;
					}

					return numbers.Last() + 1;
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		public enum UniqueInternalSourceTable
		{
			Internals,
			PAP,
			PortBundleAccessPrefix,
			EmergencyNumber,
			EmergencyNumberRangeMatch
		}

		public bool IsInternalNumberUnqiue(
			Dictionary<int, SortedList<string, UniqueInternalResultEntry>> uniqueInternalMap,
			string                                                         number,
			UniqueInternalSourceTable                                      table,
			int                                                            sourceId)
		{
			// Each key is a number length. A number shorter than the key collides with any longer
			// entry that starts with it; a number at least as long as the key collides with the
			// entry equal to its first key-length digits.
			foreach (var length in uniqueInternalMap.Keys)
			{
				// The number is a prefix candidate of longer entries, so every entry of this
				// length is scanned. Example: "40" against "401" matches on "40".
				if (number.Length < length)
				{
					var match = number.Substring(0, number.Length);

					foreach (var uniqueInternal in uniqueInternalMap[length])
					{
						// An entry never collides with itself, that is, one with the same source
						// table and source id.
						if (uniqueInternal.Value.Number.Substring(0, number.Length).Equals(match) &&
						    !(uniqueInternal.Value.SourceId == sourceId && uniqueInternal.Value.SourceTable == table))
						{
							return false;
						}
					}

					continue;
				}

				// Only the leading digits are looked up. Example: with key 3, "4015" is checked
				// against "401". The first matching length that is not the record itself or a shared
				// public access prefix decides the result.
				if (uniqueInternalMap[length].TryGetValue(number.Substring(0, length), out var result))
				{
					// The same record being saved again is not a collision.
					if (result.SourceTable == table && sourceId == result.SourceId)
							continue;

					// Two public access prefixes may share digits, matching how the map builder
					// merges duplicate prefixes.
					if (table == UniqueInternalSourceTable.PAP && result.SourceTable == UniqueInternalSourceTable.PAP)
						continue;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// This method returns a list with all numbers that collide with the number that is referenced in the method.
		/// </summary>
		/// <param name="uniqueInternalMap"></param>
		/// <param name="number"></param>
		/// <param name="table"></param>
		/// <param name="sourceId"></param>
		/// <returns></returns>
		public ICollection<UniqueInternalResultEntry> GetCollidingInternalNumbers(
			Dictionary<int, SortedList<string, UniqueInternalResultEntry>> uniqueInternalMap,
			string                                                         number,
			UniqueInternalSourceTable                                      table,
			int                                                            sourceId)
		{
			List<UniqueInternalResultEntry> result = new List<UniqueInternalResultEntry>();

			foreach (var length in uniqueInternalMap.Keys)
			{
				if (number.Length < length)
				{
					var match = number.Substring(0, number.Length);

					var collisions = uniqueInternalMap[length]
						.Values.Where(x =>
							x.Number.Substring(0, number.Length).Equals(match) && !(x.SourceId == sourceId && x.SourceTable == table)).ToList();

					// When a shorter number hits a longer emergency entry, the entry is marked as
					// a range match. This changes the shared entry object in the map, so the map
					// should not be reused afterwards.
					foreach (var r in collisions.Where(x => x.SourceTable == UniqueInternalSourceTable.EmergencyNumber))
					{
						r.SourceTable = UniqueInternalSourceTable.EmergencyNumberRangeMatch;
					}

					result.AddRange(collisions);
					continue;
				}

				// Unlike the uniqueness check, every length is visited, so all collisions are
				// collected and not just the first.
				if (!uniqueInternalMap[length].TryGetValue(number.Substring(0, length), out var collision)) 
					continue;

				//
				// Since it is possible that some of the emergency numbers are also included as a part of the locations full number (such as 112 in 112-1943123),
				// where the length of the whole number is longer than the IsEmergency records number, this mechanism allow the process of IsEmergency numbers
				// to use 401E instead of 401 if the matching IsEmergency in the list has a shorter length than the number itself.
				//

				if (collision.SourceTable == UniqueInternalSourceTable.EmergencyNumber && !(number.Length == length))
					collision.SourceTable = UniqueInternalSourceTable.EmergencyNumberRangeMatch;

				// Each length contributes at most one entry here, because each list holds one
				// entry per distinct number.
				result.Add(collision);
			}

			return result;
		}

		public bool IsInternalNumberUnqiue(string number, UniqueInternalSourceTable table, int sourceId)
		{
		    Dictionary<int, SortedList<string, UniqueInternalResultEntry>> uniqueInternalMap = GetInternalNumberMap();
		    return IsInternalNumberUnqiue(uniqueInternalMap, number, table, sourceId);
		}

		/// <summary>
		/// Determines the maximum length of internal number
		/// </summary>
		/// <returns>Maximum length as integer</returns>
		public int GetInternalNumberLength()
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// When there are no internal numbers, the default length is 3.
					if (!context.InternalNumbers.Any())
						return 3;

					return context.InternalNumbers.Select(x => x.Number.Length).Max(x => x);
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Creates a map of internal numbers (ordered by length)
		/// </summary>
		/// <returns></returns>
		public Dictionary<int, SortedList<string, UniqueInternalResultEntry>> GetInternalNumberMap()
		{
			Dictionary<int, SortedList<string, UniqueInternalResultEntry>> lengthMap = new Dictionary<int, SortedList<string, UniqueInternalResultEntry>>();

			try
			{
				using (IpPbxContext context = CreateContext())
				{
					List<UniqueInternalResultEntry> tmp = context.InternalNumbers.Select(x => new UniqueInternalResultEntry
					{
						Number      = x.Number,
						SourceId    = x.InternalNumberID,
						SourceTable = UniqueInternalSourceTable.Internals
					}).ToList();

					tmp.AddRange(context.PublicAccessPrefixes.Select(x => new UniqueInternalResultEntry
					{
						Number      = x.Prefix,
						SourceId    = x.PublicAccessPrefixID,
						SourceTable = UniqueInternalSourceTable.PAP
					}).ToList());

					tmp.AddRange(context.PortBundles.Where(x => !String.IsNullOrEmpty(x.AccessPrefix)).Select(x => new UniqueInternalResultEntry
					{
						Number = x.AccessPrefix,
						SourceId = x.PortBundleID,
						SourceTable = UniqueInternalSourceTable.PortBundleAccessPrefix
					}).ToList());

					// Only restricted numbers for country codes used by some location are loaded,
					// and only those whose Forbidden flag is true.
					List<String> countryCodes = context.Locations.Select(x => x.CountryCode).Distinct().ToList();

					tmp.AddRange(context.RestrictedInternalNumbers
						.Where(x => countryCodes.Contains(x.CountryCode) && x.Forbidden.HasValue && x.Forbidden == true)
						.Select(x =>
							new UniqueInternalResultEntry
							{
								Number      = x.Number,
								SourceId    = 0,
								SourceTable = UniqueInternalSourceTable.EmergencyNumber,
								CountryCode = x.CountryCode
							})
						.ToList());


					// The order of the AddRange calls matters. Entries added later overwrite the
					// SourceTable of an existing entry with the same number. Emergency entries
					// never overwrite, so an existing internal or prefix entry keeps its source.
					foreach (var item in tmp)
					{
						if (!lengthMap.ContainsKey(item.Number.Length))
						{
							lengthMap[item.Number.Length] = new SortedList<string, UniqueInternalResultEntry>();
						}

						// Duplicate public access prefixes are folded into the first one.
						if (lengthMap[item.Number.Length].TryGetValue(item.Number, out var result) &&
						    (result.SourceTable == UniqueInternalSourceTable.PAP &&
						     item.SourceTable    == UniqueInternalSourceTable.PAP))
						{
							continue;
						}

						if (lengthMap[item.Number.Length].ContainsKey(item.Number))
						{
							// This changes only the SourceTable of the existing entry. Its
							// SourceId and CountryCode stay from the first item, so the id no
							// longer matches the table.
							if (item.SourceTable != UniqueInternalSourceTable.EmergencyNumber)
								lengthMap[item.Number.Length][item.Number].SourceTable = item.SourceTable;

						}
						else
						{
							lengthMap[item.Number.Length].Add(item.Number, item);
						}
					}

					return lengthMap;
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Returns user information based on a given number
		/// </summary>
		/// <param name="number">given internal number</param>
		/// <param name="userId">user ID of given number</param>
		/// <param name="userName">user name of given number</param>
		/// <returns>true if match found, otherwise false</returns>
		public bool GetInternalNumberInfo(string number, out int userId, out string userName)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// The number is trimmed before comparison. Without a match or an assigned
					// user, userId is 0 and userName is empty.
					var internalNumber = context.InternalNumbers.FirstOrDefault(x => x.Number == number.Trim());
					if (internalNumber != null && internalNumber.UserID.HasValue)
					{
						userId = internalNumber.UserID.Value;
						// The name can still be null when no user row has that id.
						userName = context.Users
							.Where(x => x.UserID == internalNumber.UserID.Value)
							.Select(x => x.Name)
							.FirstOrDefault();
						return true;
					}
					else
					{
						userId = 0;
						userName = string.Empty;
						return false;
					}
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Returns if the phone number is an internal number
		/// </summary>
		/// <param name="number">dialed number</param>
		/// <returns>true if it is an internal number, otherwise false</returns>
		public bool IsInternalPhoneNumber(string number)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// Fax numbers are not treated as internal phone numbers.
					return context.InternalNumbers.Any(x => x.Number == number.Trim() && !x.IsFaxNumber);
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Gets the internal number model object for internal number given
		/// </summary>
		/// <param name="internalNumberId">internal number ID</param>
		/// <returns>internal number model object If internal number ID is valid, otherwise null</returns>
		public InternalNumber GetInternalNumber(int internalNumberId)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					return context.InternalNumbers.FirstOrDefault(x => x.InternalNumberID == internalNumberId);
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Adds internal number from wizard
		/// </summary>
		/// <param name="number">internal number object</param>
		/// <returns>object with ID that was just inserted</returns>
		public InternalNumber AddInternalNumber(InternalNumber number)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// Add returns the tracked entity. After SaveChanges its generated id is filled
					// in.
					number = context.InternalNumbers.Add(number);

					context.SaveChanges();
					return number;
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Gets internal number according to public number
		/// </summary>
		/// <param name="number">public number</param>
		/// <returns>corresponding internal number</returns>
		public InternalNumber GetInternalNumberByPublicNumber(string number)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					// FirstOrDefault gives 0 when no public number matches, so 0 means "not
					// found".
					int internalId = context.PublicNumbers.Where(x => x.Number == number).Select(x => x.InternalNumberID).FirstOrDefault();

					if (internalId == 0)
						return null;

					return context.InternalNumbers.FirstOrDefault(x => x.InternalNumberID == internalId);
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Gets internal number according to user id 
		/// </summary>
		/// <param name="userId">user id</param>
		/// <param name="faxNumbers"></param>
		/// <returns></returns>
		public ICollection<string> GetInternalNumbers(int userId, bool faxNumbers)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					return context.InternalNumbers.Where(x => x.UserID == userId && x.IsFaxNumber == faxNumbers).Select(x => x.Number).ToList();
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		public ICollection<string> GetIntrusionNumbers(int userId)
		{
			try
			{
				using (IpPbxContext dbContext = CreateContext())
				{

					// The filter by user is applied after the join, but it is still translated
					// into the single query.
					return dbContext.UserIntrusionNumbers.Join(dbContext.InternalNumbers, 
							userIntrusionNumber 
								=> userIntrusionNumber.InternalNumberId, internalNumber 
								=> internalNumber.InternalNumberID, (userIntrusionNumber, internalNumber) => 
								new { UserId = userIntrusionNumber.UserId, Number = internalNumber.Number}).Where(x => x.UserId == userId).Select(x => x.Number).ToList();
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		public ICollection<CallIntrusionInfo> GetIntrusionInfo(int userId)
		{
			try
			{
				using (IpPbxContext dbContext = CreateContext())
				{
					return dbContext.UserIntrusionNumbers.Join(dbContext.InternalNumbers,
							userIntrusionNumber
								=> userIntrusionNumber.InternalNumberId, internalNumber
								=> internalNumber.InternalNumberID, (userIntrusionNumber, internalNumber) =>
								new { UserId = userIntrusionNumber.UserId, Number = internalNumber.Number, NumberId = internalNumber.InternalNumberID, InternalNumberUserId = internalNumber.UserID })
						.Join(dbContext.Users, internalNumber => internalNumber.InternalNumberUserId, user => user.UserID, (internalNumber, user) => new {UserId = internalNumber.UserId, info = new CallIntrusionInfo{ Number = internalNumber.Number, NumberId = internalNumber.NumberId, UserName = user.Name}})
						.Where(x => x.UserId == userId).Select(x => x.info).ToList();
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		/// <summary>
		/// Adds public numbers for internal number assigned
		/// </summary>
		/// <param name="internalNumberId">internal number ID</param>
		/// <param name="publicNumber">public number</param>
		/// <returns>model object representing the public number inserted if success, otherwise returns null</returns>
		public PublicNumber AddPublicNumber(int internalNumberId, string publicNumber)
		{
			try
			{
				using (IpPbxContext context = CreateContext())
				{
					PublicNumber number = context.PublicNumbers.Add(new PublicNumber()
					{
						Hide = false,
						InternalNumberID = internalNumberId,
						Number = publicNumber
					});
					// null is returned only when SaveChanges reports no rows written. Database
					// errors still go through HandleException.
					return context.SaveChanges() > 0 ? number : null;
				}
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		public List<RestrictedInternalNumberUsageViewEntry> GetRestrictedInternalNumberUsageView()
		{
			List<RestrictedInternalNumberUsageViewEntry> result;

			try
			{
				long counter = 1;
				result = new List<RestrictedInternalNumberUsageViewEntry>();

				using (var context = CreateContext())
				{
					// This context only reads, so automatic change detection is turned off.
					context.Configuration.AutoDetectChangesEnabled = false;

					result.AddRange(context.RestrictedInternalUserDirectUsages.Select(x =>
						new RestrictedInternalNumberUsageViewEntry
						{
							UserDirectMatch           = x.UserDirectMatch,
							CountryCode               = x.CountryCode,
							RestrictedEmergencyNumber = x.RestrictedEmergencyNumber
						}).ToList());

					result.AddRange(context.RestrictedInternalGroupDirectUsages.Select(x =>
						new RestrictedInternalNumberUsageViewEntry
						{
							GroupMatch                = x.GroupMatch,
							CountryCode               = x.CountryCode,
							RestrictedEmergencyNumber = x.RestrictedEmergencyNumber
						}).ToList());

					result.AddRange(context.RestrictedInternalUserRangeUsages.Select(x =>
						new RestrictedInternalNumberUsageViewEntry
						{
							UserRangeMatch            = x.UserRangeMatch,
							CountryCode               = x.CountryCode,
							RestrictedEmergencyNumber = x.RestrictedEmergencyNumber,
							MatchingUserNumber        = x.MatchingUserNumber
						}).ToList());

					result.AddRange(context.RestrictedInternalGroupRangeUsages.Select(x =>
						new RestrictedInternalNumberUsageViewEntry
						{
							GroupRangeMatch           = x.GroupRangeMatch,
							CountryCode               = x.CountryCode,
							RestrictedEmergencyNumber = x.RestrictedEmergencyNumber,
							MatchingGroupNumber       = x.MatchingGroupNumber
						}).ToList());


					result.AddRange(context.RestrictedInternalPublicAccessPrefixUsages.Select(x =>
						new RestrictedInternalNumberUsageViewEntry
						{
							CountryCode               = x.CountryCode,
							RestrictedEmergencyNumber = x.RestrictedEmergencyNumber,
							LocationMatch             = x.LocationMatch
						}).ToList());
				}

				// Row numbers are assigned after all five sources are combined. They start at 1
				// and follow the order the sources are added.
				result.ForEach(x => x.RowNumber = counter++);

				return result;
			}
			catch (Exception x)
			{
				throw HandleException(x);
			}
		}

		#endregion Methods (Public)
	}
}
