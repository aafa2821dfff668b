using IpPbxCDSSharedServiceLib.CommonModules;
using System.ServiceModel;

namespace IpPbxPresMgr.WCFFacades.interfaces
{
	/// <summary>
	/// WCF callback interface for the Presence Manager Subscriber.
	/// </summary>
	interface INotifyCallback
	{
		/// <summary>
		/// Notifies about a change in another Presentity's status.
		/// </summary>
		/// <param name="entityID">The ID of the Presentity that has changed state.</param>
		/// <param name="strNotiyMessage">A PIDF document giving details of the change.</param>
		[OperationContract(IsOneWay = true)]
		void OnNotify(QualilifiedEntityID entityID, string strNotiyMessage);
	}

	/// <summary>
	/// WCF Service contract for the Presence Manager Subscriber.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(INotifyCallback), ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
	public interface ISubscriberFacade
	{
		/// <summary>
		/// Subscribes for another Presentity's status
		/// </summary>
		/// <param name="entityID">The ID of the Presentity whose status should be reported</param>
		[OperationContract]
		void SubscribeForUserState(QualilifiedEntityID entityID);

		/// <summary>
		/// Simulates registration of a user or trunk device.
		/// </summary>
		[OperationContract]
		void TestRegisterDevice(int userId, string deviceSessionId, int deviceType);

		/// <summary>
		/// Checks if a number corresponds to a known Presentity
		/// </summary>
		[OperationContract]
		bool IsPresentity(string number);

		/// <summary>
		/// Deletes all Presentity information in this Presence Manager
		/// </summary>
		[OperationContract]
		void Reset();
	}
}
