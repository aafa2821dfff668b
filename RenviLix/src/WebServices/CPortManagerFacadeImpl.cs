/*
 * Exposes port-manager operations as a WCF service. Every operation follows the same path: it
 * records the call with SDiagnostics.OnCallReceived, checks the caller's role through
 * SWSSecurityManager, and does its work through a freshly created DMPortManager,
 * ProfileDataAdapter, DMGlobalConfig or LoginIDManager. Any exception is turned into a
 * FaultException carrying a TException built by SSoapException.CreateTException. One instance
 * serves all calls concurrently, so the only shared state is static: the trace object, the role
 * array and the XML serializer. Port parameters are kept in pairs, a value row under the given
 * name and a default row under "DEF#" plus that name, which the setters write together and the
 * delete removes together.
 */
using System;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.Transport.PortManager;
using IpPbx.Configuration.Controller.Adapter;

namespace RenviLix.WebServices
{
	/// <summary>
	/// Imlementation of the IPortManagerFacade interface
	/// </summary>
	[ServiceBehavior(
		IncludeExceptionDetailInFaults = true,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		InstanceContextMode = InstanceContextMode.Single,
		MaxItemsInObjectGraph = int.MaxValue)]
	public class CPortManagerFacadeImpl : IPortManagerFacade
	{
		/// <summary>
		/// Static and used by every operation; with a single concurrent service instance, all
		/// callers write through this one trace object at the same time.
		/// </summary>
		private static STraceInfo ClassTrace = new STraceInfo(
			TraceModules.WebServices,
			typeof(CPortManagerFacadeImpl));

		/// <summary>
		/// The role set that the port, profile and parameter operations assert. A caller without
		/// the port-server role is rejected by the assert, and that rejection reaches the client as
		/// a fault like any other error.
		/// </summary>
		private static BuildInRoles[] accessRoles = new BuildInRoles[] { BuildInRoles.BuiltInPortServers };

		/// <summary>
		/// Has no diagnostics call, no role check and no body, so any caller whose call reaches the
		/// service gets a normal return; this lets a client test reachability without credentials.
		/// </summary>
		public void Ping()
		{
			// empty
		}

		public string[] GetSupportedClientVersions()
		{
			// Like GetPossibleIpPbxUserNames and GetServerRequestTimeOut, this asserts no role, so
			// clients can ask for it before their access has been checked.
			SDiagnostics.OnCallReceived(
				ClassTrace,
				"GetSupportedClientVersions",
				SPerformanceCounterManager.CounterName.Reserved,
				false);

			ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
			try
			{
				// Uses the same ServerClient list that CheckVersion compares against, so a client
				// can see which versions CheckVersion would accept.
				return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.ServerClient);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
				// The catch-all wrapping is shared by every operation; with
				// IncludeExceptionDetailInFaults set on the service, the client receives a typed
				// TException fault instead of a generic one.
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// returns the ID from IpPbxUser table for the logged in iPlusAdmin user
		/// </summary>
		public int GetCurrentUserID()
		{
			SDiagnostics.OnCallReceived(
				ClassTrace,
				"GetCurrentUserID",
				SPerformanceCounterManager.CounterName.Reserved,
				false);

			ClassTrace.TraceInfo("GetCurrentUserID", "()");
			try
			{
				// Asserts the monitoring-client role rather than accessRoles, so this call depends
				// on a different role from the port operations.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.BuiltInMonitoringClients);
				return SWSSecurityManager.GetCurrentIpPbxUserID();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetCurrentUserID", "Failed with {0}", e.Message);
				// Unlike most operations here, this path also traces the full exception and not
				// just its message.
				ClassTrace.TraceException(e, true);

				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// returns the username from the IpPbxUser table for the logged in iPlusAdmin user
		/// </summary>
		public int GetCurrentUserName(out string UserName)
		{
			SDiagnostics.OnCallReceived(
				ClassTrace,
				"GetCurrentUserName",
				SPerformanceCounterManager.CounterName.Reserved,
				false);

			ClassTrace.TraceInfo("GetCurrentUserName", "()");
			try
			{
				// The role is checked before either lookup, so an unauthorised caller never
				// reaches the user ID or name.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.BuiltInMonitoringClients);
				int user = SWSSecurityManager.GetCurrentIpPbxUserID();
				// The name is assigned only after the ID lookup has succeeded; if anything throws,
				// the method leaves by a fault and the client gets no out value.
				UserName = SWSSecurityManager.GetCurrentIpPbxUserName();
				return user;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetCurrentUserName", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);

				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Check the client application version of the calling client with the accepted versions of the server
		/// </summary>
		public void CheckVersion()
		{
			SDiagnostics.OnCallReceived(ClassTrace, "CheckVersion", SPerformanceCounterManager.CounterName.Reserved, false);

			ClassTrace.TraceInfo("CheckVersion", "()");
			try
			{
				// Reads the calling client's version from SServerContext.Current and looks it up
				// among the dictionary keys. A missing key throws SConfigDataException, which this
				// method's own catch turns into a fault; a match returns normally with no value.
				if (!WSConfig.GetSupportedClientVersions(
					WSConfig.ClientType.ServerClient)
					.ContainsKey(SServerContext.Current.ClientVersion))
				{
					throw new SConfigDataException(
						SMessageResources.ApplicationVersionMisMatch,
						WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.ServerClient),
						SServerContext.Current.ClientVersion);
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Checks if the calling iPlusAdmin user has the specified role in the database
		/// </summary>
		/// <param name="role"></param>
		/// <returns></returns>
		public bool HasRole(BuildInRoles role)
		{
			try
			{
				// The diagnostics call sits inside the try here, so a failure in it also becomes a
				// fault rather than escaping unwrapped.
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"HasRole",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				// The assert either returns or throws, so reaching the next line means the caller
				// holds the role.
				SWSSecurityManager.AssertCallingPrincipalRole(role);
				return true;
			}
			catch(SSecurityAccessException)
			{
				// Only a security-access failure is mapped to false; any other exception still
				// becomes a fault, so false means "role missing" and never "check failed".
				return false;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("HasRole", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns all the possible IpPbx user names for a windows user on the ConfigDataService server
		/// </summary>
		public string[] GetPossibleIpPbxUserNames()
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPossibleIpPbxUserNames",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				// No role is asserted; the result depends only on the calling identity known to
				// SWSSecurityManager.
				return SWSSecurityManager.GetCurrentPossibleIpPbxUserNames();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPossibleIpPbxUserNames", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the proper TimeOut for WebRequests to the server
		/// </summary>
		public TimeSpan GetServerRequestTimeOut()
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetServerRequestTimeOut",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				// The timeout is computed by SCommon, which receives this class's trace object.
				return SCommon.GetServerRequestTimeOut(ClassTrace);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetServerRequestTimeOut", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Get the specified value list(s)
		/// </summary>
		/// <param name="ValueLists">The value to specify the value list</param>
		/// <returns>An array of value list entities</returns>
		public TValueList[] getValueLists(uint ValueLists)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"getValueLists",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

                // Sets Function on the shared static trace object before tracing, so concurrent
                // calls write to the same property.
                ClassTrace.Function = "getValueLists";
                ClassTrace.TraceInfo("invoked");

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DMPortManager rm = new DMPortManager();

				// The uint is cast straight to the DMPortManager.ValueLists enum without a range
				// check, and the resulting rows are converted to transport objects by
				// TValueList.GetTransport.
				return TValueList.GetTransport(rm.getValueLists((DMPortManager.ValueLists) ValueLists));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("getValueLists", "Failed with {0}",e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Gets a list of configured ports for given PortBundleType, supporting the given Host.
		/// The resulting dataset also contains the provider profile(s) auf the given ports.
		/// 
		/// </summary>
		public TPortEnum GetPortEnum(short PortBundleType, string Host)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPortEnum",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var PM = new DMPortManager();
				var Data = new DataSetPortManager();

				// The short argument is cast to the PortBundleType enum, and the dataset is filled
				// by reference, so PM may replace the Data instance that the next steps use.
				PM.fillDataSetWithPorts(ref Data,
					   (PortBundleType)PortBundleType,
					   Host, true);

				// set values of dynamic sp params to the provider profiles
				LoginIDManager.SetDynamicValuesToDataSet(Data);

				// Dynamic values are written into the dataset before it is passed to TPortEnum,
				// and masking runs on the finished transport object. Masking must come after
				// construction, because it operates on ret and not on Data.
				TPortEnum ret = new TPortEnum(Data);

				// mask to insert an invalid value if the requesting client
				// does not have the proper rights
				StringHide.HideSecureRelevantValues(ret);

				return ret;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPortEnum", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Follows the same fill, dynamic-value, wrap and mask pipeline as GetPortEnum, but selects
		/// the ports by a single port ID instead of by bundle type and host.
		/// </summary>
		public TPortEnum GetPortsByPortID(int PortID)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPortsByPortID",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var PM = new DMPortManager();
				var Data = new DataSetPortManager();

				PM.fillDataSetWithPortsByPortID(ref Data, PortID);

				// set values of dynamic sp params to the provider profiles
				LoginIDManager.SetDynamicValuesToDataSet(Data);

				TPortEnum ret = new TPortEnum(Data);

				// mask to insert an invalid value if the requesting client
				// does not have the proper rights
				StringHide.HideSecureRelevantValues(ret);

				return ret;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPortEnum", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// returns all configured ProviderProfiles
		/// </summary>
		public TProviderProfileEnum GetAllProviderProfiles()
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetAllProviderProfiles",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Calling GetProviderProfiles without an argument returns every profile; the
				// result is converted to a DataSet so TProviderProfileEnum can wrap it.
				var p = new ProfileDataAdapter().GetProviderProfiles();

				return new TProviderProfileEnum(p.ToDataSet());
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetAllProviderProfiles", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

        /// <summary>
        /// Returns the provider profile by identifier
        /// </summary>
        /// <param name="providerID">The provider identifier</param>
        /// <returns></returns>
		public TProviderProfileEnum GetProviderProfileByID(string providerID)
		{
			try
			{

				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetProviderProfileByID",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Same as GetAllProviderProfiles except the adapter filters by providerID, which
				// is passed through as given.
				var p = new ProfileDataAdapter().GetProviderProfiles(providerID);

				return new TProviderProfileEnum(p.ToDataSet());
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetProviderProfileByID", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Check if the given port parameter name exists in a port
		/// the extended PortParamName is also checked
		/// only one is true for the result which is returned
		/// </summary>
		/// <param name="iPortID">the Port ID</param>
		/// <param name="strParameterName">the Parameter Name</param>
		/// <returns></returns>
		public bool PortParameterExists(int iPortID, string strParameterName)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"PortParameterExists",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var jsm = new DMPortManager();
				var ds = new DataSetPortManager();

				// The fill loads the Port row and the PortParameters row for this ID and name.
				// Only the exact name is queried, so the matching "DEF#" default row does not
				// count.
				jsm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				// Checks the port before the parameter: an unknown port and a missing parameter
				// both give false rather than a fault.
				if (ds.Port.Count == 0) return false;

				if (ds.PortParameters.Count == 0) return false;

				return true;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("PortParameterExists", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// deletes a port and the extended parameter name
		/// if the port parameter exists
		/// </summary>
		/// <param name="iPortID">the port ID</param>
		/// <param name="strParameterName">the parameterName</param>
		public void PortParameterDelete(int iPortID, string strParameterName)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"PortParameterDelete",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var dmpm = new DMPortManager();
				var ds = new DataSetPortManager();

				// get normal port parameter
				dmpm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				// Unlike PortParameterExists, a missing port or parameter throws here, so a failed
				// lookup never goes on to delete the default row.
				if (ds.Port.Count == 0) throw new SSystemException("Port not found");
				if (ds.PortParameters.Count == 0) throw new SSystemException("PortParamteter not found");

				// Delete only marks the first matching row; updateDataSetPortParameters is what
				// writes the deletion to storage.
				ds.PortParameters[0].Delete();
				dmpm.updateDataSetPortParameters(ds);

				// get extended port parameter
				ds.Clear();
				// The tables were cleared so this second fill starts empty and PortParameters[0]
				// can only be the "DEF#" row. Without the Clear, the marked row from the first
				// step could still sit at index zero.
				dmpm.fillDataSetWithPortParameters(ds, iPortID, "DEF#" + strParameterName);

				// A missing default row is not an error: the value row is already gone and the
				// call still succeeds.
				if (ds.PortParameters.Count > 0)
				{
					ds.PortParameters[0].Delete();
					dmpm.updateDataSetPortParameters(ds);
				}
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("PortParameterDelete", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns a string value of the given port parameter name and Port ID
		/// Does also work, if the described port parameter is an extended port param
		/// </summary>
		/// <param name="iPortID">the port ID to search</param>
		/// <param name="strParameterName">the Name of the parameter</param>
		/// <returns></returns>
		public string GetPortParameterStringValue(int iPortID, string strParameterName)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPortParameterStringValue",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var jsm = new DMPortManager();
				var ds = new DataSetPortManager();

				jsm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				if (ds.Port.Count == 0) throw new SSystemException("Port not found");
				if (ds.PortParameters.Count == 0) throw new SSystemException("PortParameter not found");

				// ValueType 0 marks a string, matching what SetPortParameterStringValue writes. A
				// parameter stored as an int (ValueType 1) throws a type mismatch instead of
				// returning an empty or converted string.
				if (ds.PortParameters[0].ValueType==0)
				{
					return ds.PortParameters[0].ValueString;
				}

				throw new SSystemException("PortParameter type mismatch");
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPortParameterStringValue", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns a Int value of the given port parameter name and Port ID
		/// Does also work, if the described port parameter is an extended port param
		/// </summary>
		/// <param name="iPortID">the port ID to search</param>
		/// <param name="strParameterName">the Name of the parameter</param>
		/// <returns></returns>
		public int GetPortParameterIntValue(int iPortID, string strParameterName)
		{
			try
			{
				// The diagnostics entry uses the string getter's name, so calls to this method are
				// recorded under that name.
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPortParameterStringValue",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var jsm = new DMPortManager();
				var ds = new DataSetPortManager();

				jsm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				if (ds.Port.Count == 0) throw new SSystemException("Port not found");
				if (ds.PortParameters.Count == 0) throw new SSystemException("Port Parameter not found");

				// ValueType 1 marks an int, as written by SetPortParameterIntValue. Example: after
				// SetPortParameterIntValue(5, "X", 3, 1), a call to GetPortParameterIntValue(5,
				// "X") returns 3, while GetPortParameterStringValue(5, "X") throws a type
				// mismatch.
				if (ds.PortParameters[0].ValueType == 1)
				{
					return ds.PortParameters[0].ValueInt;
				}

				throw new SSystemException("Port Parameter type mismatch");
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPortParameterIntValue", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Sets the value to the specified port parameter,
		/// if not existing it will be added
		/// to the db including the default value in the
		/// extended port Param (parameterName I will get DEF#parameterNAme)
		/// </summary>
		/// <param name="iPortID">the port ID</param>
		/// <param name="strParameterName">the parameter name</param>
		/// <param name="iValue">the new int value</param>
		/// <param name="iDefaultValue">the default value to be written (DEF#strParameterName)</param>
		public void SetPortParameterIntValue(int iPortID, string strParameterName, int iValue, int iDefaultValue)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"SetPortParameterIntValue",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var jsm = new DMPortManager();
				var ds = new DataSetPortManager();

				// get normal port parameter
				jsm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				// A missing port fails before anything is written; a missing parameter is not an
				// error here, because it is created below.
				if (ds.Port.Count == 0) throw new SSystemException("Port not found");

				if (ds.PortParameters.Count == 0)
				{
					// The new row is attached to Port[0] with ValueType 1 and iValue in the int
					// slot; the other columns get empty strings, zero, Guid.Empty, an empty byte
					// array and false.
					ds.PortParameters.AddPortParametersRow(ds.Port[0],
						strParameterName, 1, string.Empty, string.Empty, iValue, 0, Guid.Empty, new byte[0], false);
				}
				else
				{
					// An existing row is switched to ValueType 1 even if it held a string before.
					// ValueString is left as it was, but the getters then ignore it.
					ds.PortParameters[0].ValueType = 1;
					ds.PortParameters[0].ValueInt = iValue;
				}

				// The value row is committed before the default row is fetched. If the second half
				// fails, the first write is already stored, and the client still receives a fault.
				jsm.updateDataSetPortParameters(ds);

				// get extended port parameter
				ds.Clear();
				// Example: for strParameterName "X", iValue 3 and iDefaultValue 1, the value row
				// is "X" = 3 and this step writes "DEF#X" = 1, both with ValueType 1.
				jsm.fillDataSetWithPortParameters(ds, iPortID, "DEF#"+strParameterName);

				// Repeats the port check because the Clear above emptied the Port table, and
				// Port[0] is needed again as the parent of a new default row.
				if (ds.Port.Count == 0) throw new SSystemException("Port not found");

				if (ds.PortParameters.Count == 0)
				{
					ds.PortParameters.AddPortParametersRow(ds.Port[0],
						"DEF#" + strParameterName, 1, string.Empty, string.Empty, iDefaultValue, 0, Guid.Empty, new byte[0], false);
				}
				else
				{
					ds.PortParameters[0].ValueType = 1;
					ds.PortParameters[0].ValueInt = iDefaultValue;
				}

				jsm.updateDataSetPortParameters(ds);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetPortParameterIntValue", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// set's a string value of the given port parameter name
		/// if not existing, it will be added with default value to
		/// the db(DEF#parameterName)
		/// </summary>
		/// <param name="iPortID">the port ID</param>
		/// <param name="strParameterName">the parameter Name</param>
		/// <param name="strValue">the new value</param>
		/// <param name="strDefaultValue">the default value</param>
		/// <returns></returns>
		public void SetPortParameterStringValue(int iPortID, string strParameterName, string strValue, string strDefaultValue)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"SetPortParameterStringValue",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				var jsm = new DMPortManager();
				var ds = new DataSetPortManager();

				// get normal port parameter
				jsm.fillDataSetWithPortParameters(ds, iPortID, strParameterName);

				if (ds.Port.Count == 0) throw new SSystemException("Port not found");

				if (ds.PortParameters.Count == 0)
				{
					// The string variant stores strValue in the string slot with ValueType 0 and
					// puts 0 in the int slot.
					ds.PortParameters.AddPortParametersRow(ds.Port[0],
						strParameterName, 0, strValue, string.Empty, 0, 0, Guid.Empty, new byte[0], false);
				}
				else
				{
					// Switching to ValueType 0 leaves ValueInt untouched; GetPortParameterIntValue
					// will then reject the row as a type mismatch.
					ds.PortParameters[0].ValueType = 0;
					ds.PortParameters[0].ValueString = strValue;
				}

				jsm.updateDataSetPortParameters(ds);

				// get extended port parameter
				ds.Clear();
				jsm.fillDataSetWithPortParameters(ds, iPortID, "DEF#" + strParameterName);

				if (ds.Port.Count == 0) throw new SSystemException("Port not found");

				if (ds.PortParameters.Count == 0)
				{
					// The default row mirrors the value row's layout, with strDefaultValue under
					// the "DEF#" name.
					ds.PortParameters.AddPortParametersRow(ds.Port[0],
						"DEF#" + strParameterName, 0, strDefaultValue, string.Empty, 0, 0, Guid.Empty, new byte[0], false);
				}
				else
				{
					ds.PortParameters[0].ValueType = 0;
					ds.PortParameters[0].ValueString = strDefaultValue;
				}

				jsm.updateDataSetPortParameters(ds);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetPortParameterStringValue", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Built once when the type is initialised and reused by every call to
		/// WriteBoardConfiguation, rather than constructed for each request.
		/// </summary>
		private static XmlSerializer ms_Serializer = 
			new XmlSerializer(typeof(TGatewayBoardConfig));

		/// <summary>
		/// Write Gateway Board Configuration with given hostname
		/// </summary>
		/// <param name="GatewayHostName"></param>
		/// <param name="BoardConfig"></param>
		public void WriteBoardConfiguation(string GatewayHostName, TGatewayBoardConfig BoardConfig)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"WriteBoardConfiguation",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// The capacity of 300 is only a starting size; the builder grows to fit larger
				// configurations.
				StringBuilder Buf = new StringBuilder(300);
				XmlWriter Wr = XmlWriter.Create(Buf);

				ms_Serializer.Serialize(Wr, BoardConfig);

				// Closing the writer flushes any buffered XML into Buf. It must happen before
				// Buf.ToString(), or the stored text could be cut short.
				Wr.Close();

				// The serialized XML is stored as a global configuration item keyed by "Gateway",
				// the gateway host name and "BoardConfig".
				new DMGlobalConfig().WriteGlobalConfigItem("Gateway",
					GatewayHostName, "BoardConfig", Buf.ToString());
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetPortParameterStringValue", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Get the Port's login ID for database-aware clients
		/// </summary>
		/// <returns></returns>
		public Guid GetPortLoginID(int PortID)
		{
			try
			{
				SDiagnostics.OnCallReceived(
					ClassTrace,
					"GetPortLoginID",
					SPerformanceCounterManager.CounterName.Reserved,
					false);

				// only logged in port have a port context
				if (PortID == 0)
					throw new SSystemException("Missing valid port context");

				// Asserts the single port-server role directly; this is the same role that
				// accessRoles holds for the other port operations.
				SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.BuiltInPortServers);

				// The login ID comes from LoginIDManager, the same component that GetPortEnum and
				// GetPortsByPortID use to fill dynamic profile values.
				return LoginIDManager.GetPortLoginID(PortID);
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetPortLoginID", "Failed with {0}", e.Message);
				throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(
					SSoapException.CreateTException(e));
			}
		}
	}
}
