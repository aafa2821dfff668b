using System.Net.Security;
using System.ServiceModel;

using SWConfigDataSharedLib.Exceptions;


namespace RenviLix.WebServices.Interfaces {
   /// <summary>
   /// Setup contract for the CDS: it sets and reads the server address, fax server, ports and
   /// database connection strings, and reports setup mode. ProtectionLevel.None means WCF neither
   /// signs nor encrypts messages at the contract level. Only the password inside each connection
   /// string arrives encrypted; the rest of every value travels as sent. Every operation declares
   /// TException as its fault, so clients can catch FaultException&lt;TException&gt;. Other
   /// exceptions reach the client only as generic faults. Ports are typed ushort, so only values
   /// from 0 to 65535 can be sent; zero is not excluded by the type. No getter exists for the HTTP
   /// port, only for the TCP port. SetMinThreads returns a bool reporting whether the new minimums
   /// were applied.
   /// </summary>
   [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
   public interface ISetupFacade {
      /// <summary>
      /// Stellt die IP-Adresse aus Sicht der CDS ein.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetIPAddress(string ipAddress);

      /// <summary>
      /// Liest die IP-Adresse aus Sicht der CDS aus.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      string GetIPAddress();

      /// <summary>
      /// Stellt den FaxServer für den Webclient ein
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetFaxServer(string FaxServer);

      /// <summary>
      /// Liest die Fax server URL aus 
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      string GetFaxServer();

      /// <summary>
      /// Stellt den TCP-Port ein, über den TELBERO-Protokoll Verbindungen zur CDS hergestellt werden können.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetTCPPort(ushort TCPPort);

      /// <summary>
      /// Stellt den HTTP-Port ein, über den die BasePlatform, die AdminPages und die Webclient auf die CDS zugreifen können.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetHTTPPort(ushort HTTPPort);

      /// <summary>
      /// Liest den für TELBERO-Protokoll Verbindungen consumierten TCP-Port.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      ushort GetTCPPort();

      /// <summary>
      /// Stellt die von SWConfigData verwendeten Verbindungsstöring zur CDS-DB ein. Das Passwort ist verschlüsselt.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetCryptedCDSDBConnectionString(string dbConnectionString);

      /// <summary>
      /// Liest die von SWConfigData verwendeten Verbindungsstöring zur CDS-DB. Das Passwort ist verschlüsselt.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      string GetCryptedCDSDBConnectionString();

      /// <summary>
      /// Stellt die von SWConfigData verwendeten Verbindungsstöring zur Reporting-DB ein. Das Passwort ist verschlüsselt.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      void SetCryptedReportDBConnectionString(string dbConnectionString);

      /// <summary>
      /// Liest die von SWConfigData verwendeten Verbindungsstöring zur Reporting-DB. Das Passwort ist verschlüsselt.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      string GetCryptedReportDBConnectionString();

      /// <summary>
      /// Liest die SetupModus Eigenschaft aus, als Kennzeichen, ob die CDS sich gerade im 
      /// SetupModus zur Ersteinrichtung befindet.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      bool IsSetupModusEnabled();

      /// <summary>
      /// Stellt die Anzahl der Worker & IO-Threads in Threadpool (für C#) und ITaskScheduler (für C++) ein.
      /// </summary>
      [OperationContract]
      [FaultContract(typeof(TException))]
      bool SetMinThreads(int workerThreads, int completionPortThreads);
   }
}
