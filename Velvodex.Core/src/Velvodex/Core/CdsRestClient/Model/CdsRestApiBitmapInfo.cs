/*
 * COM-visible data holder describing a stored bitmap file; every field is nullable, so an absent
 * value stays null.
 */
using System;
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiBitmapInfo
	{
		public Guid? FileId { get; set; }
		public string FileName { get; set; }
		public DateTimeOffset? LastModificationTimeUtc { get; set; }
		public bool? Compressed { get; set; }
	}
}
