/*
 * Entity linking a substituted number to an InternalNumber via InternalNumberID and its
 * navigation, with optional UserID and GroupID.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
	public class SubstitutedNumber
	{
		public int SubstitutedNumberID { get; set; }
		public int InternalNumberID { get; set; }
		public Nullable<int> UserID { get; set; }
		public Nullable<int> GroupID { get; set; }

		public virtual InternalNumber InternalNumber { get; set; }
	}
}
