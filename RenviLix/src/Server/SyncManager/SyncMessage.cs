/*
 * Carries one site's configuration snapshot, or a request to delete a site, between synchronised
 * sites, and applies a received snapshot to the local database. A sender builds the message from
 * local rows with CreateFullSyncMessage or CreateDeleteMessage, and Serialize compresses the
 * payload into aCompressedPart before writing the whole object as XML with the shared serializers
 * in SyncManager. A receiver calls Deserialize, which restores the payload, and then Process.
 * Process records the route, merges users, groups, e-mail addresses, numbers, memberships and
 * signal relations into the sender's external tables with a keep-or-delete pass, appends this site
 * to the history and queues follow-up broadcasts.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using Xceed.Compression ;

using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.Sync;
using SWConfigDataLib.Datamanager.SignalRelations ;

using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Globalization;

using RenviLix.Server.PhonebookManager;
using RenviLix.ChangeManagement;


namespace RenviLix.Server.SyncManager
{
	/// <summary>
	/// The sync message received from the other side and processed at my side
	/// </summary>
	public class SyncMessage
	{
		/// <summary>
		/// Trace object class variable
		/// </summary>
		private static STraceInfo ClassTrace = new STraceInfo( TraceModules.SyncManager, typeof ( SyncMessage ) ) ;


		/// <summary>
		/// Included site which is the enqueuer.
		/// </summary>
		public SyncServerItem SenderSide ;

		/// <summary>
		/// Timestamp of create
		/// </summary>
		public long lTimestamp ;

		/// <summary>
		/// Contains the compressed binary Stream with the Full SyncMessage payload
		/// </summary>
		public byte[] aCompressedPart ;

		/// <summary>
		/// The full sync message for bFullSync = true
		/// </summary>
		[XmlIgnore]
		internal FullSyncMessagePayLoad m_FullPayLoad ;

		/// <summary>
		/// The update sync message for bFullSync = false
		/// </summary>
		[XmlIgnore]
		internal UpdateSyncMessagePayLoad m_UpdatePayLoad ;

		/// <summary>
		/// At right side the sender site, left the nearest site
		/// </summary>
		public SyncServerItem[] aSiteHistory ;

		/// <summary>
		/// The message information is complete
		/// </summary>
		public bool bFullSync ;

		/// <summary>
		/// If a current sync reply is requested
		/// </summary>
		public bool bRequestFullSync ;

		/// <summary>
		/// Request site deletion
		/// </summary>
		public bool bRequestDelete ;

		/// <summary>
		/// Has public numbers
		/// </summary>
		public bool bIncludesPublicNumbers ;

		/// <summary>
		/// Has internal numbers
		/// </summary>
		public bool bIncludesInternalNumbers ;

		/// <summary>
		/// Constructor
		/// </summary>
		public SyncMessage() 
		{
			// Only the compressed bytes and the delete flag are set here. The other flags keep
			// their default of false and both payloads stay null until a factory method or
			// Deserialize fills them.
			aCompressedPart = null ;
			bRequestDelete = false ;
		}

		/// <summary>
		/// Compress the payLoad data
		/// </summary>
		private void Compress()
		{
			// Writes the payload chosen by bFullSync as XML through a compressing stream into
			// memory. The payload fields are marked XmlIgnore, so these bytes are the only way the
			// payload travels inside the outer message.
			MemoryStream memoryStream ;
			Stream      compressedOut ;
			XmlWriter s ;

			// 10000 bytes is only the starting capacity; the stream grows as compressed data is
			// written.
			memoryStream = new MemoryStream ( 10000 ) ;
			compressedOut = new CompressedStream(memoryStream) ;
			s = XmlWriter.Create ( compressedOut ) ;
			// The same flag picks the serializer again in Decompress, so bFullSync must keep its
			// value between compressing and decompressing, or the receiver deserializes into the
			// wrong payload type.
			if ( bFullSync )
                SyncManager.ms_MessageFullPayLoadXmlSerializer.Serialize(s, m_FullPayLoad);
            else
                SyncManager.ms_MessageUpdatePayLoadXmlSerializer.Serialize(s, m_UpdatePayLoad);
            // The XML writer is closed before the compressing stream and both before the buffer is
            // read, so buffered XML and pending compressed data have reached the memory stream
            // when GetBuffer is called.
            s.Close() ;
			compressedOut.Close() ;
			// The memory stream's underlying array is stored in the public field that the outer
			// serializer writes. The trace size uses integer division, so 2500 bytes is reported
			// as 2 kb.
			aCompressedPart = memoryStream.GetBuffer() ;
			ClassTrace.TraceInfo( 
				"Compress",
				"SyncMessage payload compressed size is {0} kb",
				aCompressedPart.Length / 1024 ) ;
		}

		/// <summary>
		/// Decompress the payLoad data
		/// </summary>
		private void Decompress()
		{
			// Reverses Compress. It reads aCompressedPart through a decompressing stream and
			// rebuilds the payload object selected by bFullSync, a value that arrived in the outer
			// XML.
			XmlTextReader reader ;

			reader = new XmlTextReader(
				new CompressedStream(
				new MemoryStream(aCompressedPart)));
			// With no resolver set, the reader does not fetch external DTDs or entities referenced
			// from the decompressed XML.
			reader.XmlResolver = null ;
			if ( bFullSync )
                m_FullPayLoad = (FullSyncMessagePayLoad)SyncManager.ms_MessageFullPayLoadXmlSerializer.Deserialize(reader);
			else
                m_UpdatePayLoad = (UpdateSyncMessagePayLoad)SyncManager.ms_MessageUpdatePayLoadXmlSerializer.Deserialize(reader);
            // After decoding, only the object form of the payload is kept. A later Serialize call
            // recompresses it from the payload object.
            aCompressedPart = null ;
		}

		/// <summary>
		/// Serialize the message in xml internal format
		/// </summary>
		/// <returns> The serialized string</returns>
		internal string Serialize()
		{
			// Produces the wire form of the whole message: payload compressed into
			// aCompressedPart, then every public field of this object written as XML into a
			// string.
			StringBuilder stringBuilder ;
			XmlWriter writer ;

			// Compress must come first because the outer serializer ignores the payload fields and
			// writes only aCompressedPart. Without this call a full message would be sent without
			// its data, or with stale bytes.
			Compress();
			// 100000 characters is an initial capacity for the builder, not a limit on message
			// size.
			stringBuilder = new StringBuilder ( 100000 ) ;
			writer = XmlWriter.Create ( stringBuilder ) ;
            // The shared message serializer writes the public fields: sender, timestamp, flags,
            // site history and the compressed bytes.
            SyncManager.ms_MessageXmlSerializer.Serialize(writer, this);
			writer.Close() ;
			return ( stringBuilder.ToString() ) ;
		}

		/// <summary>
		/// Deserialize the message from xml internal format
		/// </summary>
		/// <param name="serialized">The serialized message in xml internal format</param>
		/// <returns> The unserialized message</returns>
		internal static SyncMessage Deserialize ( string serialized )
		{
			// Turns the XML string made by Serialize back into a message with its payload already
			// decompressed, ready for Process or Verbose.
			XmlNamespaceManager nsmgr;
			XmlParserContext context;
			XmlTextReader reader;
			object objResult ; 

			// The parser context carries a namespace manager with one registered prefix, and the
			// reader parses the string as an element fragment within that context.
			nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("bk", "urn:sample");
			context = new XmlParserContext(null, nsmgr,
				null, XmlSpace.None);

			reader = new XmlTextReader(serialized,
				XmlNodeType.Element,
				context);
			// External resource resolution is switched off for the outer XML as well, matching
			// Decompress.
			reader.XmlResolver = null ;
			objResult = SyncManager.ms_MessageXmlSerializer.Deserialize(
				reader);
			// Anything other than a SyncMessage from the serializer ends in an exception. A valid
			// message is decompressed before it is returned, so callers never see the compressed
			// form.
			if ( objResult is SyncMessage )
			{
				((SyncMessage) objResult).Decompress();
				return ((SyncMessage) objResult) ;
			}
			else
				throw new Exception ( "Deserialize failed" ) ;
		}

		/// <summary>
		/// Returns the content of the message in human readable format
		/// </summary>
		/// <returns>Message as string</returns>
		internal string Verbose()
		{
			// Builds a multi-line, tab-indented text of the message for tracing. It relies on
			// SenderSide and aSiteHistory being set on every message type.
			StringBuilder s ;

			s = new StringBuilder ( 1000 ) ;
			// For example, a sender whose master server is srvA and whose GUID maps to local id 3
			// prints "Sender: srvA(3:<guid>)".
			s.AppendFormat (
				"Sender: {0}({1}:{2})\n", 
				SenderSide.MasterServer, 
				SyncManager.GetLocalSiteID ( SenderSide.IpPbxSiteID ),
				SenderSide.IpPbxSiteID ) ;

			// A delete request prints only its type line before the history, so its empty payload
			// is never counted.
			if ( ! bRequestDelete )
			{
				s.AppendFormat ( 
					"Type: SyncMessage\n" );
				s.AppendFormat ( 
					"\tFullSync: {0}\n", 
					bFullSync );
				s.AppendFormat ( 
					"\tIncludesPublicNumbers: {0}\n", 
					bIncludesPublicNumbers ) ;
				s.AppendFormat ( 
					"\tIncludesInternalNumbers: {0}\n", 
					bIncludesInternalNumbers) ;
				s.AppendFormat ( 
					"\tRequestFullSync: {0}\n", 
					bRequestFullSync ) ;
				// The counts read m_FullPayLoad, so every message that is not a delete request
				// needs a full payload with non-null user, group and relation lists.
				s.AppendFormat ( 
					"\tNumber of users: {0}\n", 
					m_FullPayLoad.UserItems.Length) ;
				s.AppendFormat ( 
					"\tNumber of groups: {0}\n", 
					m_FullPayLoad.GroupItems.Length) ;
				s.AppendFormat ( 
					"\tNumber of relations: {0}\n", 
					m_FullPayLoad.RelationItems.Length) ;
				s.AppendFormat (
					"\tNumber of user email addresses: {0}\n", 
					m_FullPayLoad.UserEmailAddresses != null ? m_FullPayLoad.UserEmailAddresses.Length : 0 ) ;
                if (m_FullPayLoad.AvatarBitmaps != null)
                {
                    s.AppendFormat(
                        "\tNumber of bitmaps: {0}\n",
                        m_FullPayLoad.AvatarBitmaps.Length);
                }
                else
                {
                    s.AppendFormat(
                        "\tNumber of bitmaps: Off\n");
                }
			}
			else
			{
				s.AppendFormat ( 
					"Type: SyncDelete\n" );
			}
			// History entries are numbered from 1 in array order. Because each forwarding site
			// appends itself, the last numbered line is the site this message came from most
			// recently.
			s.AppendFormat ( "History: \n" ) ;
			int i = 1 ;
			foreach ( SyncServerItem syncServerItem in aSiteHistory )
			{
				s.AppendFormat ( "\t{0}: {1}({2})\n", i++, syncServerItem.MasterServer, syncServerItem.IpPbxSiteID ) ;
			}

			return ( s.ToString() ) ;
		}

		/// <summary>
		/// Createdelete for specified element
		/// </summary>
		public static SyncMessage CreateDeleteMessage()
		{
			// Builds a message asking every receiver to remove this site. It has no history and an
			// empty full payload, and lTimestamp is left at its default of zero.
			DataSetSyncManager dataSetSyncManager ;
			DMSyncManager dm ;
			SyncMessage syncMessage ;

			dataSetSyncManager = new DataSetSyncManager();
			dm = new DMSyncManager();
			syncMessage = new SyncMessage();

			// Create message
			syncMessage.bFullSync = true;
			// bFullSync is set so that receivers route the message through ProcessFullSync, which
			// is where bRequestDelete is checked. bRequestFullSync is false, so a receiver queues
			// no reply broadcast for it.
			syncMessage.bRequestDelete = true;
			syncMessage.bRequestFullSync = false;

			// Get loaded items
			dm.fillDataSetWithConnectedSites(
				dataSetSyncManager, 
				SyncManager.iSideID, 
				false, 
				false,
				false) ;
			// Only the row flagged as the local site becomes the sender. If several rows carry the
			// flag the last one wins, and if none does SenderSide stays null.
			foreach (
				DataSetSyncManager.ConnectedSitesRow rowConnected in 
				dataSetSyncManager.ConnectedSites )
			{
				if ( rowConnected.IsLocalSite )
				{
					syncMessage.SenderSide = 
						new SyncServerItem (rowConnected);
				}
			}
			// An empty history marks this site as the origin; each site that processes the message
			// appends itself.
			syncMessage.aSiteHistory = new SyncServerItem[0];

			// Set payload
			syncMessage.m_FullPayLoad = new FullSyncMessagePayLoad();

			// The full payload is created with its default constructor, so Compress has an object
			// to serialize even though the message carries no data.
			return ( syncMessage ) ;
		}
		
		/// <summary>
		/// Create a full sync message from database contents
		/// </summary>
		/// <param name="bRequestSyncFromRemoteSide">If sync arrives a reply is requested</param>
		/// <returns>New full sync message</returns>
		public static SyncMessage CreateFullSyncMessage( 
			bool bRequestSyncFromRemoteSide, 
			bool bInternalNumbers,
			bool bPublicNumbers,
			int iPortID,
			bool bAvatars )
		{
			// Collects this site's own users, groups, numbers and relations for the given port
			// into a data set and wraps them in a new full sync message stamped with a fresh
			// timestamp.
			DataSetSyncManager dataSetSyncManager ;
			DMSyncManager dm ;
			SyncMessage syncMessage ;
			
			dataSetSyncManager = new DataSetSyncManager();
			dm = new DMSyncManager();

			// Local items are loaded for the requested port. Site rows and signal relations are
			// then added to the same data set, which also supplies the ConnectedSites rows
			// searched below.
			dm.FillDataSetWithLocalItems( dataSetSyncManager, iPortID, false ) ;
			dm.fillDataSetWithSiteAndSignalRelations( dataSetSyncManager, 0, false );

            syncMessage = new SyncMessage();

			// Create message
			syncMessage.bFullSync = true;
			// The include flags tell receivers which kinds of numbers this snapshot carries.
			// bRequestFullSync makes the receiver broadcast its own full sync back after
			// processing.
			syncMessage.bIncludesInternalNumbers = bInternalNumbers;
			syncMessage.bIncludesPublicNumbers = bPublicNumbers;
			syncMessage.bRequestFullSync = bRequestSyncFromRemoteSide ;
			// Receivers compare this value with the last timestamp they accepted from this sender,
			// and with the timestamps stored on the sender's external rows, to decide whether the
			// message is new and whether rows are overwritten.
			syncMessage.lTimestamp = SyncManager.GetTimestamp();
			
			// Get loaded items
			foreach (
				DataSetSyncManager.ConnectedSitesRow rowConnected in 
				dataSetSyncManager.ConnectedSites )
			{
				// Same selection as in CreateDeleteMessage: the last row flagged as local becomes
				// SenderSide.
				if ( rowConnected.IsLocalSite )
				{
					syncMessage.SenderSide = 
						new SyncServerItem ( rowConnected ) ;
				}
			}
			// The history starts empty because this site is the origin of the message.
			syncMessage.aSiteHistory = new SyncServerItem[0];

			// Set payload
			syncMessage.m_FullPayLoad = new 
				FullSyncMessagePayLoad ( 
				dataSetSyncManager,
				bInternalNumbers,
				bPublicNumbers,
				bAvatars ) ;

			// The payload constructor receives the loaded data set together with the number and
			// avatar flags, which decide what it includes.
			return ( syncMessage ) ;
		}

		/// <summary>
		/// Process the sync message
		/// </summary>
		/// <param name="iPortID">The communication port wher the message was received</param>
		/// <param name="callbackAddress">Sender address</param>
		public void Process ( int iPortID, IPAddress callbackAddress )
		{
			// Only full sync messages are merged. On success over a port whose connection type is
			// 1, the message is queued to be routed on to other sites; by then ProcessFullSync has
			// already appended this site to aSiteHistory, so the forwarded copy names it.
			if ( bFullSync )
			{
				if ( ProcessFullSync ( iPortID, callbackAddress) )
				{
					ClassTrace.TraceInfo ( "Process", "Succeeded" ) ;
					// The route action also gets the local id of the sender site along with the
					// receiving port.
					if ( IsTightConnection(iPortID) )
					{
						SyncManager.AddAction (
							new SyncManager.RouteBroadcastSyncMessageAction ( 
								this, 
								iPortID, 
								SyncManager.GetLocalSiteID ( SenderSide.IpPbxSiteID ) ) ) ;
					}
				}
				else
				{
					ClassTrace.TraceInfo ( "Process", "Failed" ) ;
				}

				// A reply is queued whenever the sender asked for one, even when processing failed
				// or the message was dropped as old. false means the reply itself does not ask for
				// another reply.
				if ( bRequestFullSync )
				{
					SyncManager.AddAction ( new SyncManager.BroadcastSyncMessageAction ( false ) ) ;
				}
			}
			else
			{
				// Update messages go to ProcessUpdateSync and its result is not used.
				ProcessUpdateSync( iPortID ) ;
			}
			return ;
		}

		/// <summary>
		/// This function checks or adds the nightbourhood and processes the routing information
		/// </summary>
		/// <param name="iPortID" />
		/// <param name="callbackAddress" />
		/// <returns> the nightbourgoodsite id</returns>
		private int processRoutingInfo ( int iPortID, IPAddress callbackAddress )
		{
			// Records, through SyncManager.CheckOrAddSite, both the neighbour that passed this
			// message on and the original sender, and returns the sender's local site id. The
			// neighbour id stays 0 when the history is empty, meaning the sender itself delivered
			// the message.
			int nightBourSiteID = 0;
			if ( aSiteHistory.Length >0 )
			{
				ClassTrace.TraceInfo ( 
					"ProcessFullSync", 
					string.Format(
						"Check or add nearby site with callback {0}", 
						callbackAddress ) );
				// The last history entry is taken as the neighbour because each processing site
				// appends itself at the end.
				SyncServerItem nightboursyncServerItem = 
					aSiteHistory [aSiteHistory.Length -1 ] ;
				nightBourSiteID = SyncManager.GetLocalSiteID ( 
					nightboursyncServerItem.IpPbxSiteID );
				// The neighbour is registered with 1 as its fifth argument and with the same
				// callback address as the sender.
				SyncManager.CheckOrAddSite ( 
					nightboursyncServerItem, 
					lTimestamp, 
					iPortID, 
					nightBourSiteID,
					1,
					callbackAddress);
			}

			ClassTrace.TraceInfo ( 
				"ProcessFullSync", 
				string.Format(
				"Check or add sender site with callback {0}", 
				callbackAddress ) );
			// The sender gets the history length plus one in the same position. For example, a
			// history of two sites gives 3, and an empty history gives 1 with neighbour id 0.
			int senderSiteID = SyncManager.CheckOrAddSite ( 
				SenderSide, 
				lTimestamp, 
				iPortID, 
				nightBourSiteID,
				aSiteHistory.Length + 1 ,
				callbackAddress ) ;

			return ( senderSiteID );
		}

		/// <summary>
		/// Process the full sync message
		/// </summary>
		/// <param name="iPortID">The communication port where the message was received</param>
		/// <param name="callbackAddress">the ip address last site</param>
		/// <returns>Success of failure of the operation</returns>
		private bool ProcessFullSync( int iPortID, IPAddress callbackAddress)
		{
			// Merges the sender's full snapshot into its external tables. Every existing row is
			// loaded and put into a "to delete" dictionary; each item in the message either
			// updates its row and removes it from that dictionary, or adds a new row; whatever is
			// left is deleted. All changes are saved with one UpdateDataSet call, and the return
			// value reports success.
			bool bRetVal = true ;

			// bSiteIsNew and asLeastOneNumberUsedLocally decide after the save which follow-up
			// broadcast, if any, is queued.
			bool bSiteIsNew = false ;
			bool asLeastOneNumberUsedLocally = false ;
			
			try
			{
				// first validate the lists
				if ( ClassTrace.TraceSwitch.TraceVerbose )
				{
					// The counts are traced only when verbose tracing is on. They read the payload
					// lists, which must be non-null.
					ClassTrace.TraceVerbose ( 
						"ProcessFullSync", 
						"Users: {0}, Groups: {1}, Relations: {2}", 
						m_FullPayLoad.UserItems.Length,
						m_FullPayLoad.GroupItems.Length,
						m_FullPayLoad.RelationItems.Length ) ;
				}

				// The standby server is printed only when its name is non-empty, so StandbyServer
				// must not be null here.
				if ( SenderSide.StandbyServer.Length > 0 )
				{
					ClassTrace.TraceInfo ( 
						"ProcessFullSync", 
						"Message TS={0}, Sender={1}({2})({3})", 
						lTimestamp,
						SenderSide.MasterServer,
						SenderSide.StandbyServer,
						SenderSide.IpPbxSiteID ) ;
				}
				else
				{
					ClassTrace.TraceInfo ( 
						"ProcessFullSync", 
						"Message TS={0}, Sender={1}({2})", 
						lTimestamp,
						SenderSide.MasterServer,
						SenderSide.IpPbxSiteID ) ;
				}

				Guid guidLocalSideID = SyncManager.gSideID ;

				// Check if comes from my side
				if ( guidLocalSideID.Equals ( SenderSide.IpPbxSiteID ) )
				{
					// A message that originated here has travelled back. It is dropped without
					// routing updates or history change.
					ClassTrace.TraceWarning ( 
						"ProcessFullSync", 
						"Message is from this site and will be dropped." ) ;
					return false ;
				}

				// Check if I'm present within the siteHistory
				foreach ( SyncServerItem syncServerItem in aSiteHistory )
				{
					// If this site is already in the history, the message has passed here before.
					// Routing info is still recorded so the route through this neighbour is known,
					// but no data is merged.
					if ( guidLocalSideID.Equals ( syncServerItem.IpPbxSiteID ) )
					{
						ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Message is old and will be dropped." ) ;
						processRoutingInfo ( iPortID, callbackAddress ) ;
						return false ;
					}
				}

				// Check the senderside
				if ( ! SyncManager.IsNewMessage ( 
					SenderSide.IpPbxSiteID, 
					lTimestamp ) )
				{
					// A message not newer than the last one accepted from this sender is handled
					// the same way: routing is recorded and the data is ignored.
					ClassTrace.TraceInfo ( 
						"ProcessFullSync", 
						"This message is old and will be dropped." ) ;
					processRoutingInfo ( iPortID, callbackAddress ) ;
					return false ;
				}

				// --------------------------------------
				if ( bRequestDelete )
				{
					// A delete request removes the sender site by queueing an action instead of
					// editing tables here. Routing info is not recorded for it.
					ClassTrace.TraceInfo ( 
						"ProcessFullSync", 
						"Message is a delete request" ) ;
					try
					{
						// Any exception from looking up the local id or queueing the action is
						// only traced, so an unknown sender still lets the request be forwarded.
						SyncManager.AddAction ( 
							new SyncManager.RemoveSiteAction ( 
							SyncManager.GetLocalSiteID ( 
							SenderSide.IpPbxSiteID ) )) ;
					}
					catch
					{
						ClassTrace.TraceInfo (
							"ProcessFullSync", 
							"Unknwon site can not be deleted." ) ;
					}

					// The early returns above skip the history append at the end of the method, so
					// the delete path appends this site itself before returning true for
					// forwarding.
					List<SyncServerItem> deleteHistory = new List<SyncServerItem>( aSiteHistory ) ;
					deleteHistory.Add ( SyncManager.GetThisSite() );
					aSiteHistory = deleteHistory.ToArray();

					return ( true ) ;
				}

				// This message comes from someone else. Update the data base
				ClassTrace.TraceInfo (
					"ProcessFullSync", 
					"Start updating external data from {0}",
					SenderSide.MasterServer ) ;

				// From here on, any exception is caught by the outer catch, which logs it and
				// returns false.
				DataSetSyncManager dataSetSyncManager = new DataSetSyncManager();
				DMSyncManager dm = new DMSyncManager();

				// If the site is unknown a sync reply will be requested
				bSiteIsNew = ! SyncManager.IsKnownSiteID (
					SenderSide.IpPbxSiteID ) ;

				// Check for nearby site
				int iSenderSiteID = processRoutingInfo ( 
					iPortID, 
					callbackAddress ) ;

				// Get ALL loaded items
				ClassTrace.TraceInfo ( 
					"ProcessFullSync", 
					"Loading configuration for site {0}", 
					iSenderSiteID ) ;
				// Loads the sender site's row together with its external users, groups, numbers,
				// e-mails and memberships into one data set, keyed by the id returned from the
				// routing step.
				dm.fillDataSetWithConnectedSites(
					dataSetSyncManager, 
					iSenderSiteID, 
					true, 
					true,
					true) ;
				// The first site row is assumed to be the sender's; every row added below is
				// linked to it.
				DataSetSyncManager.ConnectedSitesRow siteRow = 
					dataSetSyncManager.ConnectedSites [0] ;

				// for easier access use dictionaries
				Dictionary < int, DataSetSyncManager.ExternalUsersRow > 
					dExternalUsers = 
					new Dictionary<int, DataSetSyncManager.ExternalUsersRow>( 
					dataSetSyncManager.ExternalUsers.Count + 100 ) ;
				// Each kind of external row gets two dictionaries: a lookup of what already exists
				// and a "to delete" set. Items found in the message are removed from the "to
				// delete" set, and whatever is left at the end of the merge is deleted.
				Dictionary < int, DataSetSyncManager.ExternalGroupRow > 
					dExternalGroups = 
					new Dictionary<int, DataSetSyncManager.ExternalGroupRow>(
					dataSetSyncManager.ExternalGroup.Count + 100 ) ;
				Dictionary < int, Dictionary < int, DataSetSyncManager.ExternalMembershipRow > >
					dExternalMembersPairs = 
					new Dictionary<int, Dictionary<int, DataSetSyncManager.ExternalMembershipRow>>();
				// E-mail keys are trimmed addresses compared with the default case-sensitive
				// comparer. Numbers below use a case-insensitive comparer.
				Dictionary < string, DataSetSyncManager.ExternalUserEmailAddressesRow >
					dExternalEMailsStartValue = new Dictionary<string, 
					DataSetSyncManager.ExternalUserEmailAddressesRow >(
					dataSetSyncManager.ExternalUserEmailAddresses.Count + 100 ) ;
				Dictionary < string, DataSetSyncManager.ExternalUserEmailAddressesRow >
					dExternalEMailsToDelete = new Dictionary<string, 
					DataSetSyncManager.ExternalUserEmailAddressesRow >(
					dataSetSyncManager.ExternalUserEmailAddresses.Count + 100 ) ;

				// for easier access use dictionaries
				Dictionary < int, DataSetSyncManager.ExternalUsersRow > 
					dExternalUserIDsToDelete = 
					new Dictionary<int, DataSetSyncManager.ExternalUsersRow>(
					dataSetSyncManager.ExternalUsers.Count + 100 ) ;
				// The extra capacity of 100 or 200 entries only avoids resizing as rows are looked
				// up; it does not limit the row count.
				Dictionary < int, DataSetSyncManager.ExternalGroupRow > 
					dExternalGroupIDsToDelete = 
					new Dictionary<int, DataSetSyncManager.ExternalGroupRow>(
					dataSetSyncManager.ExternalGroup.Count + 100 ) ;

				Dictionary < string, DataSetSyncManager.ExternalNumbersRow > 
					dExternalNumbersStartValue = new 
					Dictionary<string, DataSetSyncManager.ExternalNumbersRow>( 
					dataSetSyncManager.ExternalNumbers.Count + 200, 
					StringComparer.InvariantCultureIgnoreCase ) ;
				Dictionary < string, DataSetSyncManager.ExternalNumbersRow > 
					dExternalNumbersToDelete = new 
					Dictionary<string, DataSetSyncManager.ExternalNumbersRow>( 
					dataSetSyncManager.ExternalNumbers.Count + 200, 
					StringComparer.InvariantCultureIgnoreCase ) ;

				foreach (
					DataSetSyncManager.ExternalUsersRow externalUsersRow in  
					dataSetSyncManager.ExternalUsers )
				{
					// Dictionary.Add throws on a repeated key, so two rows with the same id would
					// end the whole merge in the outer catch.
					dExternalUsers.Add ( externalUsersRow.UserID, externalUsersRow ) ;
					dExternalUserIDsToDelete.Add ( externalUsersRow.UserID, externalUsersRow ) ;
				}

				foreach (
					DataSetSyncManager.ExternalGroupRow extrnalGroupRow in  
					dataSetSyncManager.ExternalGroup )
				{
					dExternalGroups.Add ( extrnalGroupRow.GroupID, extrnalGroupRow ) ;
					dExternalGroupIDsToDelete.Add ( extrnalGroupRow.GroupID, extrnalGroupRow ) ;
				}

				foreach ( DataSetSyncManager.ExternalUserEmailAddressesRow 
					      externalUserEmailRow in  
						  dataSetSyncManager.ExternalUserEmailAddresses )
				{
					// Keys are trimmed so that incoming addresses, which are trimmed before
					// lookup, match stored ones with surrounding spaces.
					dExternalEMailsStartValue.Add ( 
						externalUserEmailRow.Address.Trim(), 
						externalUserEmailRow ) ;
					dExternalEMailsToDelete.Add ( 
						externalUserEmailRow.Address.Trim(), 
						externalUserEmailRow ) ;
				}

				foreach ( 
					DataSetSyncManager.ExternalMembershipRow 
					externalMembershipRow in  
					dataSetSyncManager.ExternalMembership )
				{
					// Memberships are grouped as group id to user id to row, so a group's current
					// members can be matched and the unmatched ones deleted.
					if ( ! dExternalMembersPairs.ContainsKey ( externalMembershipRow.GroupID ) )
					{
						dExternalMembersPairs.Add ( 
							externalMembershipRow.GroupID, 
							new Dictionary<int, DataSetSyncManager.ExternalMembershipRow>() ) ;
					}
					dExternalMembersPairs[externalMembershipRow.GroupID].Add ( 
						externalMembershipRow.UserID, externalMembershipRow ) ;
				}

				foreach ( DataSetSyncManager.ExternalNumbersRow 
					      externalNumbersRow in  
						  dataSetSyncManager.ExternalNumbers )
				{
					dExternalNumbersStartValue.Add ( 
						externalNumbersRow.Number, 
						externalNumbersRow ) ;
					dExternalNumbersToDelete.Add ( 
						externalNumbersRow.Number,  
						externalNumbersRow ) ;
				}

				// Build a lookup table for all relationships
				Dictionary < Guid, DataSetSyncManager.SignalRelationsRow > 
					dRelationsStartValue = new Dictionary< Guid, 
					DataSetSyncManager.SignalRelationsRow>( 
					dataSetSyncManager.SignalRelations.Count + 20 ) ;
				// Relations are indexed by their global id. Rows without one are left out and can
				// never be updated or removed by id from a message.
				foreach ( 
					DataSetSyncManager.SignalRelationsRow relationRow in  
					dataSetSyncManager.SignalRelations )
				{
					if ( !relationRow.IsGlobalIDNull() )
					{
						dRelationsStartValue.Add ( relationRow.GlobalID, relationRow ) ;
					}
				}
				ClassTrace.TraceVerbose ( 
					"ProcessFullSync", 
					"{0} Existing relations loaded.", 
					dRelationsStartValue.Count ) ;
				
				// Get ALL existing Names
				ClassTrace.TraceInfo ( 
					"ProcessFullSync", 
					"Loading global name and number lists" ) ;
				// The global lists cover names, e-mails and numbers of all sites, including this
				// one. They drive the uniqueness checks for incoming names, addresses and numbers.
				dm.FillDataSetWithGlobalLists (
					dataSetSyncManager,
					false ) ;

				// Name lookups ignore case, so "Sales" and "sales" count as the same name.
				Dictionary < string, DataSetSyncManager.GlobalUserListRow > 
					dGlobalUserNameList = 
					new Dictionary<string, DataSetSyncManager.GlobalUserListRow>( 
					dataSetSyncManager.GlobalUserList.Count , 
					StringComparer.InvariantCultureIgnoreCase ) ;
				Dictionary < string, DataSetSyncManager.GlobalGroupListRow > 
					dGlobalGroupNameList = 
					new Dictionary<string, DataSetSyncManager.GlobalGroupListRow>( 
					dataSetSyncManager.GlobalGroupList.Count , 
					StringComparer.InvariantCultureIgnoreCase ) ;
				// This may rename conflicting external entries in the database and reload the
				// global lists, so it runs before the number dictionaries below are built from the
				// data set.
				FillUserAndGroupDicts ( dm, dataSetSyncManager, 
					ref dGlobalUserNameList, ref dGlobalGroupNameList ) ;

				Dictionary < string, DataSetSyncManager.GlobalUserEmailAddressListRow >
					dGlobalUserEMailList = 
					new Dictionary<string, DataSetSyncManager.GlobalUserEmailAddressListRow >( 
					dataSetSyncManager.GlobalUserEmailAddressList.Count , 
					StringComparer.InvariantCultureIgnoreCase ) ;
				foreach ( 
					DataSetSyncManager.GlobalUserEmailAddressListRow 
					emailList in  
					dataSetSyncManager.GlobalUserEmailAddressList )
				{
					ClassTrace.TraceVerbose ( 
						"ProcessFullSync", 
						"Existing user email {0}", 
						emailList.Address ) ;
					// Addresses are trimmed so they match the trimmed incoming addresses; a
					// repeated address throws and aborts the merge.
					dGlobalUserEMailList.Add ( emailList.Address.Trim(), emailList ) ;
				}

				// Unlike the external number dictionaries, this lookup uses the default
				// case-sensitive comparer.
				Dictionary < string, DataSetSyncManager.GlobalNumberListRow > 
					dGlobalNumberList = 
					new Dictionary<string, DataSetSyncManager.GlobalNumberListRow>( 
					dataSetSyncManager.GlobalNumberList.Count ) ;

				// These index the sender site's own numbers by owner, so that deleting an external
				// user or group can release its numbers from the global lookup.
				Dictionary < int, List<DataSetSyncManager.GlobalNumberListRow> > 
					dGlobalNumbersUsers = 
					new Dictionary<int, List<DataSetSyncManager.GlobalNumberListRow>>( 1000 ) ;
				Dictionary < int, List<DataSetSyncManager.GlobalNumberListRow> > 
					dGlobalNumbersGroups = 
					new Dictionary<int, List<DataSetSyncManager.GlobalNumberListRow>>( 100 ) ;
				foreach ( 
					DataSetSyncManager.GlobalNumberListRow 
					numberlistRow in  
					dataSetSyncManager.GlobalNumberList )
				{
					// The first row for a number is the one kept. A later row with the same number
					// is skipped, whether or not its Locally flag is set.
					if ( dGlobalNumberList.ContainsKey ( numberlistRow.Number ) )
					{
						if ( ! numberlistRow.Locally )
						{
							continue ;
						}
					}
					else
					{
						dGlobalNumberList.Add ( numberlistRow.Number, numberlistRow ) ;
						// Only numbers owned by the sender site are indexed by owner. Numbers of
						// other sites never get released by deletions in this merge.
						if ( numberlistRow.SiteID == iSenderSiteID && 
							 numberlistRow.OwnerType == 
							 (short) OwnerType.DMOwnerkUser )
						{
							if ( ! dGlobalNumbersUsers.ContainsKey ( numberlistRow.OwnerID ) )
							{
								dGlobalNumbersUsers.Add ( 
									numberlistRow.OwnerID, 
									new List<DataSetSyncManager.GlobalNumberListRow>() ) ;
							}
							dGlobalNumbersUsers[numberlistRow.OwnerID].Add ( numberlistRow ) ;
						}
						if ( numberlistRow.SiteID == iSenderSiteID && 
							 numberlistRow.OwnerType == 
							 (short) OwnerType.DMOwnerkGroup )
						{
							if ( ! dGlobalNumbersGroups.ContainsKey ( numberlistRow.OwnerID ) )
							{
								dGlobalNumbersGroups.Add ( 
									numberlistRow.OwnerID, 
									new List<DataSetSyncManager.GlobalNumberListRow>() ) ;
							}
							dGlobalNumbersGroups[numberlistRow.OwnerID].Add ( numberlistRow ) ;
						}
					}
				} 

				// The summary is built only when verbose tracing is on, so the string work costs
				// nothing otherwise.
				if ( ClassTrace.TraceSwitch.TraceVerbose )
				{
					ClassTrace.TraceVerbose ( 
						"ProcessFullSync", 
						"Existing Data summary:" ) ;
					StringBuilder sb = new StringBuilder ( 1000 ) ;
					sb.AppendLine ( string.Format ( 
						"GlobalUsers: {0}", 
						dGlobalUserNameList.Count ) ) ;
					sb.AppendLine ( string.Format ( 
						"GlobalUserEmailAddresses: {0}", 
						dGlobalUserEMailList.Count ) ) ;
					sb.AppendLine ( string.Format ( 
						"GlobalGroups: {0}", 
						dGlobalGroupNameList.Count ) ) ;
					sb.AppendLine ( string.Format ( 
						"GlobalNumbers: {0}", 
						dGlobalNumberList.Count ) ) ;
					sb.AppendLine ( string.Format ( 
						"Users in message: {0}", 
						m_FullPayLoad.UserItems.Length ) ) ;
					sb.AppendLine ( string.Format ( 
						"Groups in message: {0}", 
						m_FullPayLoad.GroupItems.Length ) );
					sb.AppendLine ( string.Format ( 
						"Relations in message: {0}", 
						m_FullPayLoad.RelationItems.Length ) ) ;
					sb.AppendLine ( string.Format ( 
						"Removed Relations in message: {0}",
						m_FullPayLoad.RemovedRelationItems.Length ) ) ;
					STrace.WriteBlock ( 
						ClassTrace, 
						TraceLevel.Verbose, 
						sb.ToString() ) ;
				}

				//******************************************
				#region Update users
				foreach ( SyncUserItem externalUserItem in m_FullPayLoad.UserItems )
				{
					// A user id not yet stored for this site is new. It gets a name that is unique
					// across all sites or is skipped when none can be made.
					if ( ! dExternalUsers.ContainsKey ( externalUserItem.UserID ) )
					{
						// new user
						ClassTrace.TraceInfo (
							"ProcessFullSync",
							"User '{0}' is unknown and will be added as external user.",
							externalUserItem.Name ) ;

						string newUserName ;
						newUserName = GetUniqueUserName ( 
							SenderSide, iSenderSiteID, 
							externalUserItem, 
							dGlobalUserNameList  ) ;

						if ( newUserName != null )
						{
							// New users are not put into dExternalUsers or the delete set, so they
							// survive the deletion pass below.
							dataSetSyncManager.ExternalUsers.AddExternalUsersRow ( 
								siteRow, 
								externalUserItem.UserID, 
								newUserName,
								lTimestamp,
								externalUserItem.Comment,
								externalUserItem.EMailAddr,
							    externalUserItem.LoginDeviceType,
							    externalUserItem.ChatUserId);
						}
					}
					else
					{
						ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"User '{0}' is already known.",
							externalUserItem.Name ) ;
						// Known users change only when their stored timestamp is older than the
						// message. For example, stored 100 and message 120 updates the fields;
						// stored 120 and message 120 changes nothing. In both cases the user is
						// kept.
						if ( dExternalUsers[externalUserItem.UserID].TimeStamp < lTimestamp )
						{
							string newUserName ;
							// Renaming can change an existing user's name if another site has
							// taken it since the last sync. When no unique name is found, none of
							// the fields are updated.
							newUserName = GetUniqueUserName(SenderSide, iSenderSiteID, externalUserItem, dGlobalUserNameList) ;
							if(newUserName != null)
							{
								// Each field is written only when it is null or differs, so
								// unchanged rows stay Unchanged and do not count as modified rows
								// when saving.
								if ( dExternalUsers[externalUserItem.UserID].IsCommentNull() || 
									 dExternalUsers[externalUserItem.UserID].Comment != 
									 externalUserItem.Comment )
								{
									dExternalUsers[externalUserItem.UserID].Comment = 
										externalUserItem.Comment ;
								}

								if (dExternalUsers[externalUserItem.UserID].Name != newUserName )
								{
									dExternalUsers[externalUserItem.UserID].Name = newUserName;
								}

								if ( dExternalUsers[externalUserItem.UserID].IsEMailAddrNull() || 
									dExternalUsers[externalUserItem.UserID].EMailAddr != externalUserItem.EMailAddr )
								{
									dExternalUsers[externalUserItem.UserID].EMailAddr = externalUserItem.EMailAddr ;
								}

								if ( dExternalUsers[externalUserItem.UserID].IsChatUserIdNull() ||
									 dExternalUsers[externalUserItem.UserID].ChatUserId != externalUserItem.ChatUserId )
								{
									dExternalUsers[ externalUserItem.UserID ].ChatUserId = externalUserItem.ChatUserId;
								}

								if ( dExternalUsers[externalUserItem.UserID].IsLoginDeviceTypeNull() || 
									  dExternalUsers[externalUserItem.UserID].LoginDeviceType != externalUserItem.LoginDeviceType )
								{
									dExternalUsers[externalUserItem.UserID].LoginDeviceType = externalUserItem.LoginDeviceType ;
								}
							}
						}
						// The user is marked as still present even when its fields were not
						// updated, so only users missing from the message are deleted.
						dExternalUserIDsToDelete.Remove ( externalUserItem.UserID ) ;
					}
				} // foreach UserItems
				ClassTrace.TraceVerbose ( 
					"ProcessFullSync", 
					"Adding new users done" ) ;

				#endregion

				//******************************************
				#region Update User email addresses

				if ( m_FullPayLoad.UserEmailAddresses != null )
				{
					ClassTrace.TraceInfo (
						"ProcessFullSync", 
						"Processing {0} UserEmail addresses...",
						m_FullPayLoad.UserEmailAddresses.Length ) ;

					foreach (
						SyncUserEmailAddress externalEMailItem in 
						m_FullPayLoad.UserEmailAddresses )
					{
						// The address is trimmed in place on the payload item so every lookup
						// below uses the same key.
						externalEMailItem.Address = externalEMailItem.Address.Trim() ;

						// An address already registered to a different site is not imported. It is
						// logged as a warning and the message goes on with the next address.
						if ( dGlobalUserEMailList.ContainsKey (  externalEMailItem.Address ) &&
							 dGlobalUserEMailList[ externalEMailItem.Address ].SiteID != iSenderSiteID )
						{
							//Eventlog: EMail duplication detected
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_EXTERNAL_EMAIL_DUPLICATION_SKIPPED,
								dGlobalUserEMailList[externalEMailItem.Address].Address);	
									
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"UserEmail address '{0}' is already known from another side.", 
								externalEMailItem.Address ) ;
						}
						else
						{
							// Lookup uses the state loaded at the start, so an address not held by
							// the sender site before is added as a new row with the message
							// timestamp.
							if ( ! dExternalEMailsStartValue.ContainsKey ( externalEMailItem.Address ) )
							{
								ClassTrace.TraceInfo (
									"ProcessFullSync",
									"UserEmail address '{0}' is unknown and will be added as external user email.",
									externalEMailItem.Address ) ;
								dataSetSyncManager.ExternalUserEmailAddresses.AddExternalUserEmailAddressesRow ( 
									siteRow, 
									externalEMailItem.UserID, 
									externalEMailItem.Address,
									(short) externalEMailItem.AddressType,
									lTimestamp);
							}
							else
							{
								// An existing address is updated only if the message is newer, and
								// its timestamp is then moved to the message timestamp. It is kept
								// either way.
								if ( dExternalEMailsStartValue[externalEMailItem.Address].TimeStamp < lTimestamp )
								{
									ClassTrace.TraceInfo ( 
										"ProcessFullSync", 
										"UserEmailAddress '{0}' is already known.", 
										externalEMailItem.Address ) ;
									if ( dExternalEMailsStartValue[externalEMailItem.Address].OwnerID != 
										externalEMailItem.UserID )
									{
										dExternalEMailsStartValue[externalEMailItem.Address].OwnerID = 
											externalEMailItem.UserID ;
									}
									if ( dExternalEMailsStartValue[externalEMailItem.Address].Type != 
										(short) externalEMailItem.AddressType )
									{
										dExternalEMailsStartValue[externalEMailItem.Address].Type = 
											(short) externalEMailItem.AddressType ;
									}
									dExternalEMailsStartValue[externalEMailItem.Address].TimeStamp = 
										lTimestamp ;
								}
								dExternalEMailsToDelete.Remove ( externalEMailItem.Address ) ;
							}
						}
					} // SyncEMailItem
					// The sweep runs only when the message carries an address list, so a payload
					// without one leaves the stored addresses untouched.
					foreach ( 
						DataSetSyncManager.ExternalUserEmailAddressesRow 
						eMailRow in  
						dExternalEMailsToDelete.Values )
					{
						eMailRow.Delete();
					}
					ClassTrace.TraceVerbose ( 
						"ProcessFullSync", 
						"Adding, deleting updating user email addresses done");
				}
				#endregion

				//******************************************
				#region Update Group

				foreach ( SyncGroupItem externalGroupItem in m_FullPayLoad.GroupItems )
				{
					ClassTrace.TraceInfo ( 
						"ProcessFullSync", 
						"Checking Group {0}", 
						externalGroupItem.Name ) ;
					// Group names go through the same uniqueness check as user names, but are not
					// trimmed first.
					if ( ! dExternalGroups.ContainsKey ( externalGroupItem.GroupID ) )
					{
						ClassTrace.TraceInfo (
							"ProcessFullSync", 
							"Group is unknown and will be added as external group." ) ;
						string newGroupName = GetUniqueGroupName ( 
							SenderSide, 
							iSenderSiteID, 
							externalGroupItem, 
							dGlobalGroupNameList  ) ;
						if ( newGroupName != null )
						{
							DataSetSyncManager.ExternalGroupRow eGroupRow ;
							// New groups are added to dExternalGroups but not to the delete set,
							// so they survive the deletion pass.
							eGroupRow = dataSetSyncManager.ExternalGroup.AddExternalGroupRow ( 
								siteRow, 
								newGroupName, 
								lTimestamp,
								externalGroupItem.GroupID,
								externalGroupItem.Description);
							dExternalGroups.Add ( eGroupRow.GroupID, eGroupRow ) ;
						}
					}
					else
					{
						ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Group is already known." ) ;
						// An existing group is renamed only when the message is newer and a unique
						// name was found. A null name leaves the old name in place.
						if ( dExternalGroups[externalGroupItem.GroupID].Timestamp < lTimestamp )
						{
							string newGroupName = GetUniqueGroupName ( 
								SenderSide, 
								iSenderSiteID, 
								externalGroupItem, 
								dGlobalGroupNameList  ) ;
							ClassTrace.TraceVerbose(
								"ProcessFullSync", 
								"Modified Name: {0}",
								newGroupName ) ;
							if ( newGroupName != null &&
								dExternalGroups[externalGroupItem.GroupID].Name != newGroupName )
							{
								dExternalGroups[externalGroupItem.GroupID].Name = newGroupName ;
							}
						}
						// Known groups are removed from the delete set whatever their timestamp.
						dExternalGroupIDsToDelete.Remove ( externalGroupItem.GroupID ) ;
					}
					ClassTrace.TraceVerbose(
						"ProcessFullSync", 
						"Checking Group {0} done",
						externalGroupItem.Name ) ;
				} //SyncGroupItem
				ClassTrace.TraceVerbose ( 
					"ProcessFullSync", 
					"Adding new groups done");
				#endregion

				//******************************************
				#region Delete User and Groups
				foreach (
					DataSetSyncManager.ExternalUsersRow externalUsersRow in 
					dExternalUserIDsToDelete.Values )
				{
					// Delete user - cascaded delete of mumbers and numbers
					ClassTrace.TraceInfo (
						"ProcessFullSync",
						"Deleting user {0}", 
						externalUsersRow.Name ) ;

					// Before a user is deleted its numbers are dropped from the global lookup, so
					// the same numbers can be accepted for another owner of the sender site later
					// in this merge.
					if ( dGlobalNumbersUsers.ContainsKey ( externalUsersRow.UserID ) )
					{
						foreach ( 
							DataSetSyncManager.GlobalNumberListRow numberlistRow in 
							dGlobalNumbersUsers [ externalUsersRow.UserID ] )
						{
							dGlobalNumberList.Remove ( numberlistRow.Number ) ;
						}
						dGlobalNumbersUsers [ externalUsersRow.UserID ].Clear() ;
						dGlobalNumbersUsers.Remove ( externalUsersRow.UserID ) ;
					}

					// Delete only marks the row; the database change happens at UpdateDataSet.
					externalUsersRow.Delete();
				}

				foreach (
					DataSetSyncManager.ExternalGroupRow extrernalGroupRow in 
					dExternalGroupIDsToDelete.Values )
				{
					ClassTrace.TraceInfo (
						"ProcessFullSync",
						"Deleting group {0}", 
						extrernalGroupRow.Name ) ;

					// Delete group
					if ( dGlobalNumbersGroups.ContainsKey ( extrernalGroupRow.GroupID ) )
					{
						// A deleted group's numbers are released from the global lookup in the
						// same way.
						foreach ( 
							DataSetSyncManager.GlobalNumberListRow numberlistRow in 
							dGlobalNumbersGroups [ extrernalGroupRow.GroupID ] )
						{
							dGlobalNumberList.Remove ( numberlistRow.Number ) ;
						}
						dGlobalNumbersGroups [ extrernalGroupRow.GroupID ].Clear() ;
						dGlobalNumbersGroups.Remove ( extrernalGroupRow.GroupID ) ;
					}

					// Delete membership links
					if ( dExternalMembersPairs.ContainsKey ( extrernalGroupRow.GroupID ) )
					{
						// Membership rows of a deleted group are deleted explicitly, and the
						// group's entry is removed so the membership loop below never touches them
						// again.
						foreach ( 
							DataSetSyncManager.ExternalMembershipRow memberrow in 
							dExternalMembersPairs[extrernalGroupRow.GroupID].Values )
						{
							memberrow.Delete();
						}
						dExternalMembersPairs[extrernalGroupRow.GroupID].Clear();
						dExternalMembersPairs.Remove(extrernalGroupRow.GroupID) ;
					}

					extrernalGroupRow.Delete();
				}
				// Clearing the sets does not undo the deletions; the rows stay marked for deletion
				// until the save.
				dExternalUserIDsToDelete.Clear() ;
				dExternalGroupIDsToDelete.Clear() ;
				ClassTrace.TraceVerbose ( 
					"ProcessFullSync", 
					"Deleting old users and groups done" ) ;
				#endregion

				//******************************************
				ClassTrace.TraceInfo ( "ProcessFullSync", "Updating user numbers" ) ;
				// The postfix lookup is built after deletions so that released numbers no longer
				// count as taken.
				InvariantPostFixNumberList postFixNumberList = new 
					InvariantPostFixNumberList ( 
					dGlobalNumberList.Keys.ToArray<string>() );
				foreach ( SyncUserItem externalUserItem in m_FullPayLoad.UserItems )
				{
					foreach ( string userNumber in externalUserItem.Numbers )
					{
						// The number returned here is the key used to check the global list. The
						// raw number is still used for the sender's own rows.
						string postFixInvariantNumber = 
                            postFixNumberList.FirstMatchOrSearchNumber ( userNumber );
                        ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Checking number {0}, postfix invariant number is {1}",
							userNumber,
							postFixInvariantNumber ) ;
						// A number owned by another site is not imported for this user and is
						// logged as a conflict. A number already owned by the sender site goes on
						// to the checks below.
						if ( dGlobalNumberList.ContainsKey ( postFixInvariantNumber ) &&
							 dGlobalNumberList[postFixInvariantNumber].SiteID != iSenderSiteID )
						{
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"The number {0} of user {1} is not unique and will not be imported from sync message",
								userNumber,
								externalUserItem.Name ) ;
							//Eventlog not unique number translation - items can not be committed
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
								userNumber,
                                string.Format("{0}({1})", 
								externalUserItem.Name, 
								SenderSide.MasterServer ) );
						}
						else
						{
							// A number the sender site did not hold before, or already matched
							// earlier in this merge, is added as a new user number. The two final
							// flags are false, false here; the hidden list passes false, true and
							// the fax list true, false.
							if ( ! dExternalNumbersToDelete.ContainsKey ( userNumber ) )
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding new number {0} to user {1}",
									userNumber,
									externalUserItem.Name ) ;
								dataSetSyncManager.ExternalNumbers.AddExternalNumbersRow ( 
									siteRow, 
									(short) OwnerType.DMOwnerkUser, 
									externalUserItem.UserID, false, userNumber, 
									false, false ) ;
							}
							else
							{
								// If the stored row belongs to this same user, the hidden and fax
								// flags are cleared to match a plain number, and the row is kept.
								if ( dExternalNumbersToDelete[userNumber].OwnerType == 
									 (short) OwnerType.DMOwnerkUser &&
									 dExternalNumbersToDelete[userNumber].OwnerID == 
									 externalUserItem.UserID )
								{
									if ( dExternalNumbersToDelete[userNumber].Hide )
									{
										dExternalNumbersToDelete[userNumber].Hide 
											= false ;
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Remove Hide flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
									}
									if ( dExternalNumbersToDelete[userNumber].IsFaxNumber )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Removing IsFaxNumber flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
										dExternalNumbersToDelete[userNumber].IsFaxNumber =	false ;
									}
									dExternalNumbersToDelete.Remove ( userNumber ) ;
								}
								else
								{
									// The row belongs to another owner of the sender site, so it
									// is left alone and a follow-up full sync with reply is
									// requested. For example, number 200 moving from user 5 to
									// user 7: if user 5 no longer lists it, the row is deleted
									// below and the follow-up sync can add it for user 7.
									asLeastOneNumberUsedLocally = true ;
								}
							}
						}
					} // Number loop

					// Add the hidden numbers extension
					foreach ( string userNumber in externalUserItem.HiddenNumbers )
					{
						// Hidden numbers go through the same conflict and ownership checks as
						// plain numbers, but the matching row ends up with Hide set and
						// IsFaxNumber cleared.
						string postFixInvariantNumber = 
							postFixNumberList.FirstMatchOrSearchNumber ( userNumber );
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Checking for hidden number {0}, postfix invariant number is {1}",
							userNumber,
							postFixInvariantNumber ) ;
						if ( dGlobalNumberList.ContainsKey ( postFixInvariantNumber ) &&
							 dGlobalNumberList[postFixInvariantNumber].SiteID != iSenderSiteID )
						{
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"The number {0} of user {1} is not unique and will not be imported from sync message",
								userNumber,
								externalUserItem.Name ) ;
							//Eventlog not unique number translation - items can not be committed
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
								userNumber,
                                string.Format("{0}({1})", 
								externalUserItem.Name, 
								SenderSide.MasterServer ) );
						}
						else
						{
							if ( ! dExternalNumbersToDelete.ContainsKey ( userNumber ) )
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding new hidden number {0} to user {1}",
									userNumber,
									externalUserItem.Name ) ;
								dataSetSyncManager.ExternalNumbers.AddExternalNumbersRow (
									siteRow, 
									(short) OwnerType.DMOwnerkUser, 
									externalUserItem.UserID, false, userNumber, 
									false, true ) ;
							}
							else
							{
								if ( dExternalNumbersToDelete[userNumber].OwnerType == 
									(short) OwnerType.DMOwnerkUser &&
									dExternalNumbersToDelete[userNumber].OwnerID == 
									externalUserItem.UserID )
								{
									// Hide is set only when it is not already set, keeping the row
									// Unchanged when nothing differs.
									if ( ! dExternalNumbersToDelete[userNumber].Hide )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Set Hide flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
										dExternalNumbersToDelete[userNumber].Hide 
											= true ;
									}
									if ( dExternalNumbersToDelete[userNumber].IsFaxNumber )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Removing IsFaxNumber flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
										dExternalNumbersToDelete[userNumber].IsFaxNumber =	false ;
									}
									dExternalNumbersToDelete.Remove ( userNumber ) ;
								}
								else
								{
									asLeastOneNumberUsedLocally = true ;
								}
							}
						}
					} // Number loop

					// Fax numbers
					// Add the fax numbers extension
					foreach ( string userNumber in externalUserItem.FaxNumbers )
					{
						// Fax numbers use the same checks; the matching row ends up with
						// IsFaxNumber set and Hide cleared.
						string postFixInvariantNumber = 
							postFixNumberList.FirstMatchOrSearchNumber ( userNumber );
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Checking for fax number {0}, postfix invariant number is {1}",
							userNumber,
							postFixInvariantNumber ) ;
						if ( dGlobalNumberList.ContainsKey ( postFixInvariantNumber ) &&
							 dGlobalNumberList[postFixInvariantNumber].SiteID != iSenderSiteID )
						{
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"The fax number {0} of user {1} is not unique and will not be imported from sync message",
								userNumber,
								externalUserItem.Name ) ;
							//Eventlog not unique number translation - items can not be committed
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
								userNumber,
                                string.Format("{0}({1})", 
								externalUserItem.Name, 
								SenderSide.MasterServer ) );
						}
						else
						{
							if ( ! dExternalNumbersToDelete.ContainsKey ( userNumber ) )
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding new fax number {0} to user {1}",
									userNumber,
									externalUserItem.Name ) ;
								dataSetSyncManager.ExternalNumbers.AddExternalNumbersRow ( 
									siteRow, 
									(short)OwnerType.DMOwnerkUser, 
									externalUserItem.UserID, false, userNumber, 
									true, false ) ;
							}
							else
							{
								if ( dExternalNumbersToDelete[userNumber].OwnerType == 
									(short) OwnerType.DMOwnerkUser &&
									dExternalNumbersToDelete[userNumber].OwnerID == 
									externalUserItem.UserID )
								{
									if ( dExternalNumbersToDelete[userNumber].Hide )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Remove Hide flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
										dExternalNumbersToDelete[userNumber].Hide = false ;
									}
									// Setting the fax flag only when it is missing keeps rows that
									// are already correct unmodified.
									if ( ! dExternalNumbersToDelete[userNumber].IsFaxNumber )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Set IsFaxNumber flag for number {0} to user {1}",
											userNumber,
											externalUserItem.Name ) ;
										dExternalNumbersToDelete[userNumber].IsFaxNumber =	true ;
									}
									dExternalNumbersToDelete.Remove ( userNumber ) ;
								}
								else
								{
									asLeastOneNumberUsedLocally = true ;
								}
							}
						}
					} // Number loop
				} // User loop

				//******************************************
				ClassTrace.TraceInfo ( "ProcessFullSync", "Updating group numbers and members" ) ;

				// Group numbers follow the user number rules with group ownership. Group rows have
				// only their Hide flag adjusted; IsFaxNumber is not touched here.
				foreach ( SyncGroupItem externalGroupItem in m_FullPayLoad.GroupItems )
				{
					ClassTrace.TraceVerbose ( 
						"ProcessFullSync", 
						"Sync Numbers of Group {0}", 
						externalGroupItem.Name ) ;
					foreach ( 
						string groupNumber in externalGroupItem.Numbers )
					{

						string postFixInvariantNumber = 
							postFixNumberList.FirstMatchOrSearchNumber ( groupNumber );
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Checking for group number {0}, postfix invariant number is {1}",
							groupNumber,
							postFixInvariantNumber ) ;
						if ( dGlobalNumberList.ContainsKey ( postFixInvariantNumber ) &&
							 dGlobalNumberList[postFixInvariantNumber].SiteID != iSenderSiteID )
						{
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"The number {0} of group {1} is not unique and will not be imported from sync message",
								groupNumber,
								externalGroupItem.Name ) ;
							//Eventlog not unique number translation - items can not be committed
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
								groupNumber,
                                string.Format("{0}({1})", 
								externalGroupItem.Name, 
								SenderSide.MasterServer ) );
						}
						else
						{
							if ( ! dExternalNumbersToDelete.ContainsKey ( groupNumber ) )
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding new number {0} to group {1}",
									groupNumber,
									externalGroupItem.Name ) ;
								dataSetSyncManager.ExternalNumbers.AddExternalNumbersRow ( 
									siteRow, 
									(short) OwnerType.DMOwnerkGroup, 
									externalGroupItem.GroupID, false, groupNumber, 
									false, false ) ;
							}
							else
							{
								if ( dExternalNumbersToDelete[groupNumber].OwnerType == 
									(short) OwnerType.DMOwnerkGroup &&
									dExternalNumbersToDelete[groupNumber].OwnerID == 
									externalGroupItem.GroupID )
								{
									if ( dExternalNumbersToDelete[groupNumber].Hide )
									{
										dExternalNumbersToDelete[groupNumber].Hide 
											= false ;
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Remove Hide flag for number {0} of group {1}",
											groupNumber,
											externalGroupItem.Name ) ;
									}
									// The arguments are group name then number, matching the {1}
									// and {0} order of the format string.
									ClassTrace.TraceVerbose (
										"ProcessFullSync",
										"Number {1} of Group {0} already known.",
										externalGroupItem.Name, 
										groupNumber ) ;
									dExternalNumbersToDelete.Remove ( groupNumber ) ;
								}
								else
								{
									// As for users, a number held by a different owner of the
									// sender site triggers the follow-up full sync with reply.
									asLeastOneNumberUsedLocally = true ;
								}
							}
						}
					}

					// Aeusserste numbers 
					foreach ( 
						string groupNumber in externalGroupItem.HiddenNumbers )
					{
						// Hidden group numbers set Hide on a matching row or are added with the
						// hidden flag set.
						string postFixInvariantNumber = 
							postFixNumberList.FirstMatchOrSearchNumber ( groupNumber );
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Checking for hidden group number {0}, postfix invariant number is {1}",
							groupNumber,
							postFixInvariantNumber ) ;
						if ( dGlobalNumberList.ContainsKey ( postFixInvariantNumber ) &&
							 dGlobalNumberList[postFixInvariantNumber].SiteID != iSenderSiteID )
						{
							ClassTrace.TraceWarning ( 
								"ProcessFullSync", 
								"The number {0} of group {1} is not unique and will not be imported from sync message",
								groupNumber,
								externalGroupItem.Name ) ;
							//Eventlog not unique number translation - items can not be committed
							SEventLog.Log(
								SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
								System.Diagnostics.EventLogEntryType.Warning,
								EventCategoryConfigDataStore.MessageIDs.
								PROCESS_SYNC_MESSAGE_NUMBER_CONFLICT_EXISTING_PUBLIC_NUMBER_SKIPPED,
								groupNumber,
                                string.Format("{0}({1})", 
								externalGroupItem.Name, 
								SenderSide.MasterServer ) );
						}
						else
						{
							if ( ! dExternalNumbersToDelete.ContainsKey ( groupNumber ) )
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding new number {0} to group {1}",
									groupNumber,
									externalGroupItem.Name ) ;
								dataSetSyncManager.ExternalNumbers.AddExternalNumbersRow ( 
									siteRow, 
									(short) OwnerType.DMOwnerkGroup, 
									externalGroupItem.GroupID, false, groupNumber, 
									false, true ) ;
							}
							else
							{
								if ( dExternalNumbersToDelete[groupNumber].OwnerType == 
									(short) OwnerType.DMOwnerkGroup &&
									dExternalNumbersToDelete[groupNumber].OwnerID == 
									externalGroupItem.GroupID )
								{
									if ( ! dExternalNumbersToDelete[groupNumber].Hide )
									{
										ClassTrace.TraceVerbose (
											"ProcessFullSync",
											"Set Hide flag for number {0} to group {1}",
											groupNumber,
											externalGroupItem.Name ) ;
										dExternalNumbersToDelete[groupNumber].Hide 
											= true ;
									}
									ClassTrace.TraceVerbose (
										"ProcessFullSync",
										"Number {1} of Group {0} already known.",
										externalGroupItem.Name, 
										groupNumber ) ;
									dExternalNumbersToDelete.Remove ( groupNumber ) ;
								}
								else
								{
									asLeastOneNumberUsedLocally = true ;
								}
							}
						}
					} // Number loop

					// Add the members link
					foreach (
						int userID in externalGroupItem.Members )
					{
						// Each listed member either matches an existing membership, which is then
						// removed from the pending set, or gets a new membership row. Whatever
						// stays in the pending set afterwards is deleted.
						ClassTrace.TraceVerbose (
							"ProcessFullSync",
							"Check member {1} of group {0}",
							externalGroupItem.Name, 
							userID ) ;
						if ( dExternalMembersPairs.ContainsKey ( externalGroupItem.GroupID ) )
						{
							if ( dExternalMembersPairs[externalGroupItem.GroupID].ContainsKey ( userID ) )
							{
								dExternalMembersPairs[externalGroupItem.GroupID].Remove ( userID ) ;
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Member {1} of group {0} already known",
									externalGroupItem.Name, 
									userID ) ;
							}
							else
							{
								ClassTrace.TraceVerbose (
									"ProcessFullSync",
									"Adding member to group {0}",
									externalGroupItem.Name ) ;
								dataSetSyncManager.ExternalMembership.AddExternalMembershipRow(
									siteRow, 
									userID, 
									externalGroupItem.GroupID ) ;
							}
						}
						else
						{
							// Without any stored memberships for the group, every listed member is
							// added.
							dataSetSyncManager.ExternalMembership.AddExternalMembershipRow(
								siteRow, 
								userID, 
								externalGroupItem.GroupID ) ;
						}
					}
					// This deletes only members of groups that appear in the message; groups
					// missing from it were handled in the deletion pass.
					if ( dExternalMembersPairs.ContainsKey ( externalGroupItem.GroupID ) )
					{
						ClassTrace.TraceVerbose (
							"ProcessFullSync",
							"Deleting old members from group {0}",
							externalGroupItem.Name ) ;
						foreach ( 
							DataSetSyncManager.ExternalMembershipRow memberrow in 
							dExternalMembersPairs[externalGroupItem.GroupID].Values )
						{
							ClassTrace.TraceVerbose (
								"ProcessFullSync",
								"Deleting member from group {0}",
								externalGroupItem.Name ) ;
							memberrow.Delete();
						}
					}
				}

				//******************************************
				ClassTrace.TraceInfo ( "ProcessFullSync", "Deleting numbers" ) ;
				// Numbers the sender no longer lists, or that are held by another owner, are
				// deleted here after all owners have been processed.
				foreach ( 
					DataSetSyncManager.ExternalNumbersRow ExternalNumbersRow in  
					dExternalNumbersToDelete.Values )
				{
					// Rows that are detached or already marked deleted are skipped.
					if (ExternalNumbersRow.RowState != DataRowState.Detached &&
						ExternalNumbersRow.RowState != DataRowState.Deleted)
					{
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Delete number {0}",
							ExternalNumbersRow.Number ) ;
						ExternalNumbersRow.Delete();
					}
				}

				//******************************************
				ClassTrace.TraceInfo (
					"ProcessFullSync",
					"Signal Relations ({0} items and {1} removed ids",
					m_FullPayLoad.RelationItems.Length,
					m_FullPayLoad.RemovedRelationItems.Length ) ;
				foreach ( SyncRelationItem relationItem in m_FullPayLoad.RelationItems )
				{
					// A relation is imported only when both its sending and receiving sites are
					// known locally; otherwise it is skipped with a warning.
					if ( ! SyncManager.IsKnownSiteID ( relationItem.gSenderSiteID ) ||
						 ! SyncManager.IsKnownSiteID ( relationItem.gReceiverSiteID ) )
					{
						ClassTrace.TraceWarning ( 
							"ProcessFullSync", 
							"Message contains Signal Relations with unknown peer site" );
					}
					else
					{
						DataSetSyncManager.SignalRelationsRow signalRowToUpdate ;
						// A relation with a known global id is updated field by field, and only
						// where a value differs, so an identical relation keeps RowState
						// Unchanged.
						if ( dRelationsStartValue.ContainsKey ( relationItem.gGlobalID ) )
						{
							signalRowToUpdate = dRelationsStartValue[relationItem.gGlobalID] ;
							if ( signalRowToUpdate.SiteId != 
								SyncManager.GetLocalSiteID ( relationItem.gSenderSiteID ) )
							{
								signalRowToUpdate.SiteId = 
									SyncManager.GetLocalSiteID ( relationItem.gSenderSiteID ) ;
							}
							if ( signalRowToUpdate.SignalToSiteId != 
								SyncManager.GetLocalSiteID ( relationItem.gReceiverSiteID ) )
							{
								signalRowToUpdate.SignalToSiteId = 
									SyncManager.GetLocalSiteID ( relationItem.gReceiverSiteID ) ;
							}
							if ( signalRowToUpdate.Type != (int) relationItem.eType )
							{
								signalRowToUpdate.Type = (int) relationItem.eType ;
							}
						}
						else
						{
							// A new row starts detached from the table; it is added only after the
							// duplicate check below.
							signalRowToUpdate = dataSetSyncManager.SignalRelations.NewSignalRelationsRow();
							signalRowToUpdate.GlobalID = relationItem.gGlobalID;
							signalRowToUpdate.SiteId = 
								SyncManager.GetLocalSiteID ( relationItem.gSenderSiteID ) ;
							signalRowToUpdate.SignalToSiteId = 
								SyncManager.GetLocalSiteID ( relationItem.gReceiverSiteID ) ;
							signalRowToUpdate.Type = (int) relationItem.eType ;
						}
						// Exactly one of user id and group id is set on each side: the one chosen
						// by the owner type, with the other set to null.
						if ( relationItem.eSenderType == OwnerType.DMOwnerkGroup )
						{
							if ( signalRowToUpdate.IsGroupIdNull() || 
								 signalRowToUpdate.GroupId != relationItem.iSenderID )
							{
								signalRowToUpdate.GroupId = relationItem.iSenderID ;
							}
							if ( ! signalRowToUpdate.IsUserIdNull() )
							{
								signalRowToUpdate.SetUserIdNull();
							}
						}
						else
						{
							if ( signalRowToUpdate.IsUserIdNull() || 
								 signalRowToUpdate.UserId != relationItem.iSenderID )
							{
								signalRowToUpdate.UserId = relationItem.iSenderID ;
							}
							if ( ! signalRowToUpdate.IsGroupIdNull() )
							{
								signalRowToUpdate.SetGroupIdNull();
							}
						}
						if ( relationItem.eReceiverType == OwnerType.DMOwnerkGroup )
						{
							if ( signalRowToUpdate.IsSignalToGroupIdNull() || 
								 signalRowToUpdate.SignalToGroupId != 
								 relationItem.iReceiverID )
							{
								signalRowToUpdate.SignalToGroupId = 
									relationItem.iReceiverID ;
							}
							if ( ! signalRowToUpdate.IsSignalToUserIdNull() )
							{
								signalRowToUpdate.SetSignalToUserIdNull();
							}
						}
						else
						{
							if ( signalRowToUpdate.IsSignalToUserIdNull() || 
								 signalRowToUpdate.SignalToUserId != relationItem.iReceiverID )
							{
								signalRowToUpdate.SignalToUserId = 
									relationItem.iReceiverID ;
							}
							if ( ! signalRowToUpdate.IsSignalToGroupIdNull() )
							{
								signalRowToUpdate.SetSignalToGroupIdNull();
							}
						}
						if ( ! dRelationsStartValue.ContainsKey ( relationItem.gGlobalID ) )
						{
							// Check for duplicate relations
							try
							{
								// A new global id may still describe a relation already stored
								// under another id. All four ids, with null read as 0, plus both
								// site ids and the type must match for the relation to count as a
								// duplicate.
								bool bDuplicateFound = false ;
								
								int iNewSignalToGroupID, iNewSignalToUserID ;
								int iNewUserID, iNewGroupID ;
								GetSignalRowIntValues (
									signalRowToUpdate,
									out iNewSignalToGroupID,
									out iNewSignalToUserID,
									out iNewUserID,
									out iNewGroupID ) ;
								
								foreach ( 
									DataSetSyncManager.SignalRelationsRow relationRow in 
									dataSetSyncManager.SignalRelations )
								{
									int iSignalToGroupID, iSignalToUserID ;
									int iUserID, iGroupID ;
												
									GetSignalRowIntValues (
										relationRow,
										out iSignalToGroupID,
										out iSignalToUserID,
										out iUserID,
										out iGroupID ) ;

									if ( iNewSignalToGroupID.Equals ( iSignalToGroupID ) &&
										iNewSignalToUserID.Equals ( iSignalToUserID ) &&
										iNewUserID.Equals ( iUserID ) &&
										iNewGroupID.Equals ( iGroupID ) )
									{
										// Values are identical
										if ( relationRow.SiteId.Equals ( 
											signalRowToUpdate.SiteId ) &&
											relationRow.SignalToSiteId.Equals ( 
											signalRowToUpdate.SignalToSiteId ) &&
											relationRow.Type.Equals ( 
											signalRowToUpdate.Type ) )
										{
											bDuplicateFound = true ;
											break ;
										}
									}
								}
								// Only a non-duplicate row is added and indexed by its global id.
								// A later removal entry for that id can therefore find it, while a
								// skipped duplicate is never indexed.
								if ( ! bDuplicateFound )
								{
									dataSetSyncManager.SignalRelations.AddSignalRelationsRow ( 
										signalRowToUpdate ) ;
									dRelationsStartValue.Add ( 
										signalRowToUpdate.GlobalID, 
										signalRowToUpdate ) ;
									ClassTrace.TraceVerbose(
										"ProcessFullSync",
										"Adding SignalRelation {0}",
										signalRowToUpdate.GlobalID);
								}
								else
								{
									ClassTrace.TraceWarning (
										"ProcessFullSync",
										"Proccessing already existings relation with diffrerent GlobalID" ) ;
								}
							}
							catch ( InvalidConstraintException ce )
							{
								// A constraint violation while adding the row skips just this
								// relation; it is traced and the merge goes on.
								ClassTrace.TraceWarning (
									"ProcessFullSync",
									"Adding SignalRelation failed: {0}, {1}, From {2}:{3} To From {4}:{5}",
									ce.GetType().Name,
									ce.Message,
									signalRowToUpdate.SiteId,
									relationItem.iSenderID,
									signalRowToUpdate.SignalToSiteId,
									relationItem.iReceiverID );
							}
						}
						else
						{
							// The row state reflects whether the field-by-field update above
							// changed anything.
							if ( signalRowToUpdate.RowState == DataRowState.Unchanged )
							{
								ClassTrace.TraceVerbose(
									"ProcessFullSync",
									"SignalRelation unchanged {0}",
									signalRowToUpdate.GlobalID);
							}
							else
							{
								ClassTrace.TraceVerbose(
									"ProcessFullSync",
									"Updating SignalRelation {0}",
									signalRowToUpdate.GlobalID);
							}
						}
					}
				}

				// Removal ids that do not match a loaded or newly added relation are ignored.
				foreach ( 
					Guid guidRemovedID in 
					m_FullPayLoad.RemovedRelationItems )
				{
					if ( dRelationsStartValue.ContainsKey ( guidRemovedID ) )
					{
						ClassTrace.TraceVerbose(
							"ProcessFullSync",
							"Deleting SignalRelation {0}",
							guidRemovedID);
						dRelationsStartValue[guidRemovedID].Delete();
					}
				}
				//******************************************		

				SyncManager.GetTimestamp( lTimestamp ) ;

				// OK, put everything in the database
				int iModRows = dm.UpdateDataSet( dataSetSyncManager ) ;

                // Avatar bitmaps are replaced separately from the data set save and only when the
                // payload flag says they were included.
                if (m_FullPayLoad.m_bIncludeBitmaps)
                {
                    AvatarBitmapManager.UpdateAvatarBitmaps(iSenderSiteID, m_FullPayLoad.AvatarBitmaps);
                }

				// The sync date of the sender is updated only after a save without exceptions.
				SyncManager.UpdateSyncDate( SenderSide ) ;

				// Only one follow-up broadcast is queued. Number ownership conflicts and a newly
				// seen site both request a reply, and a save with at least one modified row
				// broadcasts without one; otherwise nothing is queued.
				if ( asLeastOneNumberUsedLocally )
				{
					// request a new fullsync because local items where not updatetd
					ClassTrace.TraceInfo (
						"ProcessFullSync",
						"Not all (number) information could be processed in one step. A fullsync with reply request will be enqueued",
						SenderSide.MasterServer ) ;
					SyncManager.AddAction ( new SyncManager.BroadcastSyncMessageAction ( true ) ) ;
				}
				else
				{
					if ( bSiteIsNew )
					{
						// request a new fullsync because new site will sync data from us
						ClassTrace.TraceInfo (
							"ProcessFullSync",
							"{0} is a new site. A fullsync with reply request will be enqueued",
							SenderSide.MasterServer ) ;
						SyncManager.AddAction ( new SyncManager.BroadcastSyncMessageAction ( true ) ) ;
					}
					else
					{
						if ( iModRows > 0 )
						{
							ClassTrace.TraceInfo (
								"ProcessFullSync",
								"The routing database has been chnaged by this message. A fullsync without reply request will be enqueued"
								) ;
							SyncManager.AddAction ( 
								new SyncManager.BroadcastSyncMessageAction ( false ) ) ;
						}
					}
				}
				// After a successful save, dependent caches are told to reload and the phonebook
				// is marked dirty.
				RenviLix.ChangeManagement.ChangeManager.NotifyLdapReloadCache () ;
				PhonebookManager.PhonebookManager.SetDirty();
			} // try
			catch ( Exception e )
			{
				ClassTrace.TraceError ( "ProcessFullSync", "Failed with {0}", e.Message ) ;
				if ( ClassTrace.TraceSwitch.TraceVerbose)
				{
					ClassTrace.TraceException ( e, true ) ;
				}
				// The error is also written to the event log, and the method returns false while
				// still appending this site to the history.
				SEventLog.Log (
					SEventLog.IpPbxService.IpPbxCDSIpPbxCDSWebServices,
					System.Diagnostics.EventLogEntryType.Error,
					EventCategoryConfigDataStore.MessageIDs.
					PROCESS_FULLSYNC_EXCEPTION_OCCURED,
					e.Message ) ;
				bRetVal = false ;
			}
			// This site is added to the history after a successful merge or a caught failure, so
			// forwarded copies are dropped if they come back here.
			List<SyncServerItem> list = new List<SyncServerItem>( aSiteHistory ) ;
			list.Add ( SyncManager.GetThisSite() );

			aSiteHistory = list.ToArray();

			return ( bRetVal ) ;
		}

		/// <summary>
		/// Process the update sync message
		/// </summary>
		/// <param name="iPortID">The communication port wher the message was received</param>
		/// <returns>Success of failure of the operation</returns>
		private bool ProcessUpdateSync ( int iPortID )
		{
			// Only traces the call and reports false; Process does not use the result.
			ClassTrace.TraceInfo ( "ProcessUpdateSync", "()" ) ;

			return ( false ) ;
		}

		/// <summary>
		/// Trims the incoming name and keeps it when no other site uses it. Otherwise it appends
		/// the sender's master server, and if that is taken by another site too it returns null.
		/// For example, "Anna" from master server srvB becomes "Anna (srvB)"; a name used only by
		/// the sender site itself is kept as it is.
		/// </summary>
		private static string GetUniqueUserName (
			SyncServerItem SenderSite,
			int iLocalSenderSiteID, 
			SyncUserItem userItem, 
			Dictionary < string, DataSetSyncManager.GlobalUserListRow > dGlobalUserNameList )
		{
			string newUserName ;
			bool bRV ;

			newUserName = userItem.Name.Trim() ;
			bRV = true ;

			if ( dGlobalUserNameList.ContainsKey ( newUserName ) &&
				dGlobalUserNameList [ newUserName ].SiteID != iLocalSenderSiteID )
			{
				newUserName =  string.Format (
					"{0} ({1})", 
					newUserName, 
					SenderSite.MasterServer ) ;

				ClassTrace.TraceInfo ( "ProcessFullSync", "Username '{0}' is not unique and will be changed to '{1}'.", userItem.Name, newUserName ) ;

				if (  dGlobalUserNameList.ContainsKey ( newUserName ) &&
					 dGlobalUserNameList [ newUserName ].SiteID != iLocalSenderSiteID )
				{
					bRV = false;

                    ClassTrace.TraceError(
                        "ProcessFullSync",
                        "Username '{0}' is not unique, it was NOT possible to change the users name to a unique one.",
                        userItem.Name);
				}
			}

			if ( bRV )
			{
				return ( newUserName ) ;
			}

			return ( null ) ;
		}

		/// <summary>
		/// Forms the name "Name (MasterServer)" from the master server of the site that owns the
		/// row, and throws when that site cannot be loaded.
		/// </summary>
		private static string CreateUniqueUserName ( 
			DataSetSyncManager.GlobalUserListRow row )
		{
			DMSyncManager dm = new DMSyncManager();
			DataSetSyncManager ds = new DataSetSyncManager();
			dm.fillDataSetWithConnectedSites( ds, row.SiteID, false, true, false );
			if ( ds.ConnectedSites.Count == 0 )
			{
				throw new System.ArgumentException ( "No site with given id" ) ;
			}

			return ( string.Format (
				"{0} ({1})", 
				row.Name, 
				ds.ConnectedSites[0].MasterServer ) ) ;
		}

		/// <summary>
		/// Same as CreateUniqueUserName, for a group row.
		/// </summary>
		private static string CreateUniqueGroupName ( 
			DataSetSyncManager.GlobalGroupListRow row )
		{
			DMSyncManager dm = new DMSyncManager();
			DataSetSyncManager ds = new DataSetSyncManager();
			dm.fillDataSetWithConnectedSites( ds, row.SiteID, false, true, false );
			if ( ds.ConnectedSites.Count == 0 )
			{
				throw new System.ArgumentException ( "No site with given id" ) ;
			}

			return ( string.Format (
				"{0} ({1})", 
				row.Name, 
				ds.ConnectedSites[0].MasterServer ) ) ;
		}

		/// <summary>
		/// Same rule as GetUniqueUserName, but the group name is used untrimmed, so a name with
		/// surrounding spaces is compared as it stands.
		/// </summary>
		private static string GetUniqueGroupName (
			SyncServerItem SenderSite,
			int iLocalSenderSiteID, 
			SyncGroupItem groupItem, 
			Dictionary < string, DataSetSyncManager.GlobalGroupListRow > dGlobalGroupNameList )
		{
			string newGroupName;
			bool bRV;
			
			newGroupName = groupItem.Name;
			bRV = true;

			if ( dGlobalGroupNameList.ContainsKey ( newGroupName ) &&
				 dGlobalGroupNameList [ newGroupName ].SiteID != iLocalSenderSiteID )
			{
                ClassTrace.TraceInfo ( "ProcessFullSync", "Group name {0} is not unique and will be changed.", newGroupName ) ;

				newGroupName = string.Format ( "{0} ({1})", newGroupName, SenderSite.MasterServer ) ;

				if ( dGlobalGroupNameList.ContainsKey ( newGroupName ) &&
					dGlobalGroupNameList [ newGroupName ].SiteID != iLocalSenderSiteID )
				{
					bRV = false;

					ClassTrace.TraceWarning(
						"ProcessFullSync",
						"Group name {0} is not unique, it is not possible to change the users name to a unique one.",
						groupItem.Name);
				}
			}

			if ( bRV )
			{
				return ( newGroupName ) ;
			}
			return ( null ) ;
		}


		/// <summary>
		/// Reads the four optional ids of a relation row, mapping null to 0, so a null id and an id
		/// of 0 compare as equal in the duplicate check.
		/// </summary>
		private static void GetSignalRowIntValues ( 
			DataSetSyncManager.SignalRelationsRow relationRow, 
			out int iNewSignalToGroupID, 
			out int iNewSignalToUserID,
			out int iNewUserID,
			out int iNewGroupID )
		{
			if ( relationRow.IsSignalToGroupIdNull() )
			{
				iNewSignalToGroupID = 0 ;
			}
			else
			{
				iNewSignalToGroupID = relationRow.SignalToGroupId ;
			}
			if ( relationRow.IsSignalToUserIdNull() )
			{
				iNewSignalToUserID = 0 ;
			}
			else
			{
				iNewSignalToUserID = relationRow.SignalToUserId ;
			}
			if ( relationRow.IsUserIdNull() )
			{
				iNewUserID = 0 ;
			}
			else
			{
				iNewUserID = relationRow.UserId ;
			}
			if ( relationRow.IsGroupIdNull() )
			{
				iNewGroupID = 0 ;
			}
			else
			{
				iNewGroupID = relationRow.GroupId ;
			}
		}

		/// <summary>
		/// Returns true only when the port is found with connection type 1. An unknown port gives
		/// false, so nothing is routed on.
		/// </summary>
		private static bool IsTightConnection( int iPortID )
		{
			DMSyncManager dms = new DMSyncManager();
			DataSetSyncManager dsm = new DataSetSyncManager();

			dms.fillDataSetWithConnectedSitesAndSyncPortsView(dsm,true);
			foreach(DataSetSyncManager.SyncPortsViewRow r in dsm.SyncPortsView)
			{
				if(r.PortID == iPortID)
				{
					return r.SiteConnectionType == 1 ;
				} 
			}
			return ( false ); 
		}

		/// <summary>
		/// Fills the case-insensitive name lookups from the global lists. When two rows share a
		/// name, the external one is renamed in the database, and then the lists and lookups are
		/// rebuilt.
		/// </summary>
		private void FillUserAndGroupDicts ( 
			DMSyncManager dm,
			DataSetSyncManager ds,
			ref Dictionary < string, DataSetSyncManager.GlobalUserListRow > dGlobalUserNameList,
			ref Dictionary < string, DataSetSyncManager.GlobalGroupListRow > dGlobalGroupNameList )
		{
			List < DataSetSyncManager.GlobalUserListRow > duplicateUsers =
				new List<DataSetSyncManager.GlobalUserListRow>();
			List < DataSetSyncManager.GlobalGroupListRow > duplicateGroups =
				new List < DataSetSyncManager.GlobalGroupListRow >();
			foreach ( 
				DataSetSyncManager.GlobalUserListRow gurow in  
				ds.GlobalUserList )
			{
				if ( dGlobalUserNameList.ContainsKey ( gurow.Name ) )
				{
					// Duplicate name entry
					if ( gurow.SiteID == SyncManager.iSideID )
					{
						// When the later row belongs to this site, the earlier dictionary entry is
						// the one renamed, so local names stay unchanged.
						duplicateUsers.Add ( dGlobalUserNameList [ gurow.Name ] ) ;
					
                        ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Name conflict detected. Altering external user name: {0}", 
							gurow.Name ) ;
                    }
					else
					{
						// Otherwise the later row, which belongs to another site, is renamed and
						// the entry already in the dictionary keeps the name.
						duplicateUsers.Add ( gurow ) ;

                        ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Name conflict detected. Altering external user name: {0}", 
							gurow.Name ) ;
                    }
				}
				else
				{
					dGlobalUserNameList.Add ( gurow.Name, gurow ) ;
				}
            }
            ClassTrace.TraceVerbose ( 
                "ProcessFullSync", 
                "Loading global user names list done" ) ;
            foreach ( 
				DataSetSyncManager.GlobalGroupListRow gurow in  
				ds.GlobalGroupList )
			{
				if ( dGlobalGroupNameList.ContainsKey ( gurow.Name ) )
				{
					// Duplicate name entry
					if ( gurow.SiteID == SyncManager.iSideID )
					{
						duplicateGroups.Add ( dGlobalGroupNameList [ gurow.Name ] ) ;
					
                        ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Name conflict detected. Altering external group name: {0}", 
							gurow.Name ) ;
                    }
					else
					{
						duplicateGroups.Add ( gurow ) ;

                        ClassTrace.TraceInfo ( 
							"ProcessFullSync", 
							"Name conflict detected. Altering external group name: {0}", 
							gurow.Name ) ;
                    }
				}
				else
				{
					dGlobalGroupNameList.Add ( gurow.Name, gurow ) ;
				}
            }
            ClassTrace.TraceVerbose ( 
                "ProcessFullSync", 
                "Loading global group names list with {0} entries done", dGlobalGroupNameList.Count ) ;

            // The flag is set when either duplicate list is non-empty, so one reload covers both
            // users and groups.
            bool bDoAnotherLoad = false ;
			if ( duplicateUsers.Count > 0 )
			{
				bDoAnotherLoad = true ;
				foreach ( 
					DataSetSyncManager.GlobalUserListRow row in  
					duplicateUsers )
				{
					this.RenameEntry ( row );
				}
			}
			if ( duplicateGroups.Count > 0 )
			{
				foreach ( 
					DataSetSyncManager.GlobalGroupListRow
					row in  
					duplicateGroups )
				{
					this.RenameEntry ( row );
				}
				bDoAnotherLoad = true ;
			}

			// The number, user and group tables are cleared and refilled so the renamed entries
			// are seen; ProcessFullSync builds its number lookup only after this call.
			if ( bDoAnotherLoad )
			{
				// not a very nice way but this should happen very seldomly
				ds.GlobalNumberList.Clear();
				ds.GlobalUserList.Clear();
				ds.GlobalGroupList.Clear();
				dm.FillDataSetWithGlobalLists (
					ds,
					false ) ;
                // The dictionaries are cleared and refilled rather than replaced, so the caller's
                // references stay valid. A name still repeated after renaming would make Add
                // throw.
                dGlobalUserNameList.Clear();
                dGlobalGroupNameList.Clear() ;
                foreach (
                    DataSetSyncManager.GlobalUserListRow gurow in 
                    ds.GlobalUserList)
                {
                    dGlobalUserNameList.Add(gurow.Name, gurow);
                }
                ClassTrace.TraceVerbose(
                   "ProcessFullSync",
                   "Loading global user names list done 2");
                foreach (
                     DataSetSyncManager.GlobalGroupListRow gurow in 
                     ds.GlobalGroupList )
                {
                    dGlobalGroupNameList.Add(gurow.Name, gurow);
                }
                ClassTrace.TraceVerbose(
                    "ProcessFullSync", 
                    "Loading global group names list with {0} entries done 2", dGlobalGroupNameList.Count);
             }
        }

		/// <summary>
		/// Renames one external user in the database by appending its site's master server name,
		/// then marks the phonebook dirty.
		/// </summary>
		private void RenameEntry ( DataSetSyncManager.GlobalUserListRow row )
		{
			DMSyncManager dm = new DMSyncManager();
			DataSetSyncManager ds = new DataSetSyncManager();

			dm.fillDataSetWithConnectedSites( 
				ds, 
				row.SiteID, 
				false, 
				false,
				false ) ;
			dm.FillDataSetWithExternalUser( ds, row.SiteID, row.UserID ) ;
			// Nothing happens when either the site or the external user is not found.
			if ( ds.ConnectedSites.Count > 0 &&
				 ds.ExternalUsers.Count > 0 )
			{
				// This runs and saves in its own data set, separately from the data set that
				// ProcessFullSync saves later.
				ds.ExternalUsers[0].Name = string.Format ( "{0} ({1})", row.Name, ds.ConnectedSites[0].MasterServer ) ;
				dm.UpdateDataSet( ds ) ;

                ClassTrace.TraceInfo ( "RenameEntry", "External user renamed {0}", ds.ExternalUsers[0].Name ) ;
				PhonebookManager.PhonebookManager.SetDirty();
			}
		}

		/// <summary>
		/// Same as the user variant, for an external group.
		/// </summary>
		private void RenameEntry ( DataSetSyncManager.GlobalGroupListRow row )
		{
			DMSyncManager dm = new DMSyncManager();
			DataSetSyncManager ds = new DataSetSyncManager();

			dm.fillDataSetWithConnectedSites( 
				ds, 
				row.SiteID, 
				false, 
				false,
				false ) ;
			dm.FillDataSetWithExternalGroup( ds, row.SiteID, row.GroupID ) ;
			if ( ds.ConnectedSites.Count > 0 &&
				ds.ExternalGroup.Count > 0 )
			{
				ds.ExternalGroup[0].Name = string.Format ( "{0} ({1})", row.Name, ds.ConnectedSites[0].MasterServer ) ;
				dm.UpdateDataSet( ds ) ;

				ClassTrace.TraceInfo ( "RenameEntry", "External user renamed {0}", ds.ExternalGroup[0].Name ) ;
				PhonebookManager.PhonebookManager.SetDirty();
			}
		}
	}
}
