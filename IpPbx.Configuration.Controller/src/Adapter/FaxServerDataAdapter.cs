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
   /// Managed data access to the fax server config.
   /// </summary>
   public class FaxServerDataAdapter : Common.Controller
   {
	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxServerDataAdapter"/> class.
	  /// </summary>
	  public FaxServerDataAdapter()
	  {
	  }

	  /// <summary>
	  /// Initializes a new instance of the <see cref="FaxServerDataAdapter"/> class.
	  /// </summary>
	  /// <param name="connectionString">The connection string.</param>
	  public FaxServerDataAdapter(string? connectionString) : base(connectionString) => ConnectionString = connectionString;


	  /// <summary>
	  /// Gets the fax channel enabled infos.
	  /// </summary>
	  public ICollection<FaxChannelEnabledInfo> GetFaxChannelEnabledInfos()
	  {
		 try
		 {
			using var context = CreateContext();
			// A channel counts as enabled if it can either send or receive.
			return context.FaxChannels.Select(x => new FaxChannelEnabledInfo
			{
			   FaxChannelId=x.ChannelId,
			   Enabled = x.ReceiveMode || x.SendMode
			}).ToList();
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
	  
	  /// <summary>
	  /// Gets the fax channel statistic info.
	  /// </summary>
	  public CurrentAvailableCount GetFaxChannelAvailableCount()
	  {
		 try
		 {
			using var context = CreateContext();
			// A channel with both modes set is counted in both totals.
			var info = new CurrentAvailableCount
			{
			   CurrentSend = context.FaxChannels.Count(x => x.SendMode),
			   CurrentReceive = context.FaxChannels.Count(x => x.ReceiveMode)
			};

			return info;
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Disables the amount of fax channels. Used to reduce usage to licensed amount.
	  /// </summary>
	  public ICollection<FaxChannel> DisableAmountOfFaxChannelsForReducingUsage(int amount)
	  {
		 try
		 {
			var faxChannels = new List<FaxChannel>();


			using (var context = CreateContext())
			{
			  // Send-only channels sort first (false before true), then unreserved ones, then the
			  // highest channel ids, so receiving and reserved channels are disabled last.
			  faxChannels = context.FaxChannels
				 .Where(x => x.SendMode || x.ReceiveMode)
				 .OrderBy(x => x.ReceiveMode)
				 .ThenBy(x => x.ReservationMode)
				 .ThenByDescending(x => x.ChannelId)
				 .Take(amount)
				 .ToList();

			 foreach (var faxChannel in faxChannels)
			 {
				faxChannel.ReceiveMode = false;
				faxChannel.SendMode = false;
			 }

			 // One SaveChanges writes all disabled channels together; the returned entities are
			 // detached once the context is disposed.
			 context.SaveChanges();
			}

			return faxChannels;

		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }

	  /// <summary>
	  /// Gets the fax channels count.
	  /// </summary>
	  public int GetFaxChannelsCount()
	  {
		 try
		 {
			using var context = CreateContext();
			var e = context.FaxChannels.Count();
			return e;
		 }
		 catch (Exception ex)
		 {
			throw HandleException(ex);
		 }
	  }
   }
}
