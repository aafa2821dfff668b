/*
 * Builds usage reports for one reseller out of per-client accounting snapshots held in the
 * database, and sends them as an XML attachment with a plain-text mail body. Rows are read through
 * DMReport and folded into nested Hashtables: ClientData holds one DataOfDay per calendar day, and
 * each DataOfDay holds ItemData amounts keyed by type plus name. CollectedDataOfClient turns each
 * client's days into period totals, filling missing or failed days from neighbouring days, and
 * CreateMainXmlElements adds those totals into overall sums. The public entry points create a
 * report record, call CreateDataFromReport, and then send the provider mail first and the server
 * mail second. The server mail trims and signs the shared XmlDocument in place, which is why it
 * has to run last.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO.Compression;
using System.Diagnostics;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using IpPbx.Configuration.Controller;
using SWConfigDataSharedLib.Security;

namespace RenviLix.Server
{


    /// <summary>
    /// Stellt alle Funktionalitäten der SClConfigDataWS-Datenbank zur Verfügung,
    /// die die Erstellung von Abrechnungsdaten betreffen.
    /// </summary>
    internal class Report
    {
        #region --- nested classes ---

        /// <summary>
        /// Zusätzlicher Datensatz in <see cref="System.Collections.Hashtable"/>-Collection
        /// mit <see cref="Count"/>-Property.
        /// </summary>
        private class ClientData : Hashtable
        {
            #region --- Add ---
            /// <summary>
            /// Bisher mögliche Klassen von Abrechnungspositionen: Element, Feature, Profile
            /// </summary>
            /// <param name="a_scDate">Datum der Abrechnung.</param>
            /// <param name="a_sType">Stichwort für Art der Abrechnung.</param>
            /// <param name="a_sName">Name des abgerechneten Elements.</param>
            /// <param name="a_scAmount">Abgerechneter Wert.</param>
            /// <param name="a_sId">Id.</param>
            public void Add(DateTime a_scDate, string a_sType, string a_sName, decimal a_scAmount, string a_sId = null)
            {
                // The day is the Hashtable key, and callers in this class always pass a
                // DateTime.Date value. A missing key makes the Hashtable indexer return null, so
                // the cast gives null instead of throwing. That null is what selects the branch
                // below.
                DataOfDay cDataOfDay = (DataOfDay)base[a_scDate];
                if (cDataOfDay == null)
                {
                    // The first position seen on a day creates that day's DataOfDay, already
                    // seeded with this one item.
                    base.Add(a_scDate, new DataOfDay(a_sType, a_sName, a_scAmount, a_sId));
                }
                else
                {
                    // Later positions on the same day are summed under their type+name key. For
                    // example, two rows "item"/"User" with amounts 3 and 2 on one day end up as
                    // one ItemData holding 5.
                    cDataOfDay.Sum(a_sType, a_sName, a_scAmount, a_sId);
                }
            }
            #endregion

            #region --- Clear ---
            /// <summary>
            /// Löscht die Daten in den <see cref="System.Collections.Hashtable"/>-Objekt
            /// und setzt den Elementzähler zurück.
            /// </summary>
            public override void Clear()
            {
                // FeatureProfileHashValues stays null until CreateMainXmlElements assigns it, so
                // the guard is needed before calling Clear on it.
                if (FeatureProfileHashValues != null)
                {
                    FeatureProfileHashValues.Clear();
                }
                // m_uNominalSnapshots and the access dates are not reset here.
                // Each client overwrites them before use.
                m_cClient = Guid.Empty;
                // Clear runs between clients on one reused instance. The counters must start from
                // zero because CollectedDataOfClient adds to m_uMissedSnapshots with += instead of
                // assigning it.
                m_uClientCheck = 0;
                m_sClient = "";
                m_uMissedSnapshots = 0;
                // Removes every per-day DataOfDay entry, so the day count seen by
                // CollectedDataOfClient belongs only to the next client.
                base.Clear();
            }
            #endregion

            #region --- public variables ---
            /// <summary>
            /// Pro Client fehlende Statistikdatensätze derzeit.
            /// </summary>
            public uint m_uMissedSnapshots = 0;
            /// <summary>
            /// Pro Client Anzahl Statistikdatensätze im gewählten Zeitraum.
            /// </summary>
            public uint m_uNominalSnapshots = 0;
            /// <summary>
            /// IP-Pbx-Config-Client
            /// </summary>
            public Guid m_cClient = Guid.Empty;
            /// <summary>
            /// Name der Clients.
            /// </summary>
            public string m_sClient = "";
            /// <summary>
            /// Erster Zugriff auf ClientConfig für diesen Client.
            /// </summary>
            public DateTime m_scFirstClientAccess;
            /// <summary>
            /// Vorgesehenes Deaktivierungsdatum für den Client
            /// </summary>
            public DateTime m_scClientDeactivationDate;
            /// <summary>
            /// Anzahl der Zugriffe eines Clients innerhalb der Abrechnungsperiode
            /// </summary>
            public uint m_uClientCheck;
            #endregion

            #region --- class DataOfDay ---
            /// <summary>
            /// One table of ItemData keyed by the string type+name, with no separator, for example
            /// "feature" plus "X" gives "featureX". It holds one day's snapshot, and
            /// CollectedDataOfClient also uses it as the accumulator for a whole period. A failed
            /// row becomes type "FAILED" with an empty name, so its key is exactly "FAILED", which
            /// MissingOrFailed looks for.
            /// </summary>
            public class DataOfDay : Hashtable
            {
                #region --- DataOfDay Konstruktoren ------------------------------------

                /// <summary>
                /// Kontruktor für <see cref="DataOfDay"/>.
                /// </summary>
                /// <param name="a_sType">Veränderung an einer 
                /// Abrechnungsposition vom Typ Element, Feature oder Profil.</param>
                /// <param name="a_sName">Bezeichnung des Objekts.</param>
                /// <param name="a_scAmount">Abgerechneter Wert.</param>
                /// <param name="a_sId">ID.</param>
                public DataOfDay(string a_sType, string a_sName, decimal a_scAmount, string a_sId)
                {
                    // The day's first position is stored at once, so a new DataOfDay is never
                    // empty when ClientData.Add creates it.
                    this.Add(a_sType, a_sName, a_scAmount, a_sId);
                }

                /// <summary>
                /// Kontruktor für <see cref="DataOfDay"/>.
                /// </summary>
                public DataOfDay()
                {
                }
                #endregion

                #region --- DataOfDay.Add() --------------------------------------------

                /// <summary>
                /// Fügt Datensatz zu Abrechnungspositionen hinzu.<para/>
                /// Durch Verknüpfung von Art und Name wird ein Schlüssel gebildet,
                /// unter dem <paramref name="a_scAmount"/> abgelegt wird.
                /// Der Schlüssel setzt sich folgendermaßen zusammen: Art + Name.
                /// </summary>
                /// <param name="a_sType">Veränderung an einer 
                /// Abrechnungsposition vom Typ Element, Feature oder Profil.</param>
                /// <param name="a_sName">Bezeichnung des Objekts.</param>
                /// <param name="a_scAmount">Abgerechneter Wert.</param>
                /// <param name="a_sId">ID.</param>
                public void Add(string a_sType, string a_sName, decimal a_scAmount, string a_sId)
                {
                    // Hashtable.Add throws ArgumentException when the key already exists. Repeated
                    // positions must therefore go through Sum, which only calls Add for unseen
                    // keys.
                    base.Add(a_sType + a_sName, new ItemData(a_sType, a_sName, a_scAmount, a_sId));
                }
                #endregion

                #region --- DataOfDay.Sum() --------------------------------------------

                /// <summary>
                /// Addiert Wert <paramref name="a_scAmount"/> zu seinem aktuellen Wert oder<para/>
                /// legt den Datensatz neu an falls dieser nicht vorhanden ist.<para/>
                /// Durch Verknüpfung von Art und Name wird ein Schlüssel gebildet,
                /// unter dem <paramref name="a_scAmount"/> addiert wird.<para/>
                /// Der Schlüssel setzt sich folgendermaßen zusammen: Art + Name.
                /// </summary>
                /// <param name="a_sType">Veränderung an einer 
                /// Abrechnungsposition vom Typ Element, Feature oder Profil.</param>
                /// <param name="a_sName">Bezeichnung des Objekts.</param>
                /// <param name="a_scAmount">Abgerechneter Wert.</param>
                /// <param name="a_sId">ID.</param>
                public void Sum(string a_sType, string a_sName, decimal a_scAmount, string a_sId)
                {
                    try
                    {
                        // The Hashtable indexer yields null for an unknown key, which is how Sum
                        // tells a new position from an existing one.
                        ItemData cItem = (ItemData)base[a_sType + a_sName];
                        if (cItem == null)
                        {
                            // First occurrence on this day or period: stores a new ItemData with
                            // the given amount and id.
                            Add(a_sType, a_sName, a_scAmount, a_sId);
                        }
                        else
                        {
                            // ItemData is a reference type, so adding to the stored object's field
                            // updates the table entry in place. The id of the first occurrence is
                            // kept and later ids are ignored.
                            cItem.m_scAmount += a_scAmount;
                        }
                    }
                    catch (System.Exception)
                    {
                        // Only traces the method name, then rethrows with "throw;" so the caller
                        // still gets the original exception and stack.
                        Report.ms_cTrace.TraceError("DataOfDay.Sum()");
                        throw;
                    }
                }
                #endregion

                #region --- DataOfDay Index ------------------------------------

                /// <summary>
                /// Gibt  <see cref="ItemData"/>-Objekt aus 
                /// DayOfData-Hashtablet zurück.
                /// </summary>
                /// <param name="a_sType">Item-Typ-Schlüssel.</param>
                /// <param name="a_sName">Item-Name-Schlütel.</param>
                /// <returns>
                /// <see cref="ItemData"/>-Objekt falls kein Fehler auftritt,
                /// ansonsten eine Exception-Meldung.<para/>
                /// Selbst bei unbekanntem Parameter wird kein Fehler geworfen 
                /// sondern <b>null</b> zurückgegeben.
                /// </returns>
                public ItemData Item(string a_sType, string a_sName)
                {
                    try
                    {
                        // Builds the same type+name key as Add and Sum. An unknown pair returns
                        // null because that is what the Hashtable indexer yields.
                        return (ItemData)base[a_sType + a_sName];
                    }
                    catch (System.Exception)
                    {
                        Report.ms_cTrace.TraceError("DataOfDay.Item(type, name)");
                        throw;
                    }
                }

                /// <summary>
                /// Gibt  <see cref="ItemData"/>-Objekt aus 
                /// DayOfData-Hashtablet zurück.
                /// </summary>
                /// <param name="a_sTypeAndName">Item-Typ + Item-Name-Schlütel.</param>
                /// <returns>
                /// <see cref="ItemData"/>-Objekt falls kein Fehler auftritt,
                /// ansonsten eine Exception-Meldung.<para/>
                /// Selbst bei unbekanntem Parameter wird kein Fehler geworfen 
                /// sondern <b>null</b> zurückgegeben.
                /// </returns>
                public ItemData Item(string a_sTypeAndName)
                {
                    try
                    {
                        // For callers that already hold the combined key, such as a
                        // DictionaryEntry.Key taken from another DataOfDay.
                        return (ItemData)base[a_sTypeAndName];
                    }
                    catch (System.Exception)
                    {
                        Report.ms_cTrace.TraceError("DataOfDay.Item(TypeAndName)");
                        throw;
                    }
                }
                #endregion

                #region --- class ItemData ---

                /// <summary>
                /// One accounting position: type ("profile", "feature", "item" or "FAILED"),
                /// display name, amount and optional id. The fields are public and mutable because
                /// the summing code adds into m_scAmount in place.
                /// </summary>
                public class ItemData
                {
                    #region --- ItemData Konstruktoren -------------------------------------

                    /// <summary>
                    /// Kontruktor für <see cref="ItemData"/>.
                    /// </summary>
                    /// <param name="a_sType">Veränderung an einer 
                    /// Abrechnungsposition vom Typ Element, Feature oder Profil.</param>
                    /// <param name="a_sName">Bezeichnung des Objekts.</param>
                    /// <param name="a_scAmount">Abgerechneter Wert.</param>
                    /// <param name="a_sId">ID.</param>
                    public ItemData(string a_sType, string a_sName, decimal a_scAmount, string a_sId = null)
                    {
                        // Plain field copy. In this class only feature rows carry an id (the
                        // feature Guid as a string), and other positions pass null.
                        m_sType = a_sType;
                        m_sName = a_sName;
                        m_scAmount = a_scAmount;
                        m_sId = a_sId;
                    }
                    #endregion

                    #region --- public variables ---
                    /// <summary>
                    /// Typ der Abrechnungsposition
                    /// </summary>
                    public string m_sType;
                    /// <summary>
                    /// Name der Abrechnungsposition
                    /// </summary>
                    public string m_sName;
                    /// <summary>
                    /// In Abrechnung zu berücksichtigender Wert.
                    /// </summary>
                    public decimal m_scAmount;
                    /// <summary>
                    /// Id der abgerechneten Position.
                    /// </summary>
                    public string m_sId;
                    #endregion
                }
                #endregion
            }
            #endregion

            /// <summary>
            /// Featureprofile Hashes associated to this client (null when there hasn't been a hash calculated).
            /// </summary>
            public ICollection<ReportingDataAdapter
                .IxtenexGetFeatureProfileHashesReturnModel> FeatureProfileHashValues
            { get; set; }
        }
        #endregion

        #region --- const ---

        /// <summary>
        /// Zeilenumbruch
        /// </summary>
        private const string m_csEol = "\r\n";
        /// <summary>
        /// Zeitformatierung für Zeiten in XML-Datei.
        /// </summary>
        private const string m_csTimeFormat = "s";
        /// <summary>
        /// Datumsformatierung für Zeiten in XML-Datei.
        /// </summary>
        private const string m_csDateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Datumsformatierung für Zeiten in Mail-Text.
        /// </summary>
        private const string m_csMailBodyDateFormat = "ddd, dd MMM yyyy UTC";
        /// <summary>
        /// Datumsformatierung für Zeiten in Mail-Text.
        /// </summary>
        private const string m_csMailBodyDateTimeFormat = "ddd, dd MMM yyyy HH:mm:ss UTC";
        /// <summary>
        /// Datumsformatierung für Zeiten im Trace.
        /// </summary>
        private const string m_csTraceDateTimeFormat = "ddd, dd MMM yyyy HH:mm:ss UTC";
        /// <summary>
        /// Aqmountformatierung in XML-Datei.
        /// </summary>
        private const string m_csAmountFormat = "F2";
        /// <summary>
        /// Dateiname für den Anhang "report.xml" in Reporting-eMail.
        /// </summary>
        private const string m_csReportFileName = "report.xml";
        #endregion

        #region --- members ---

        /// <summary>
        /// Zugriff auf Datenbankfunktionalität.
        /// </summary>
        private DMReport m_cDbReport = null;

        /// <summary>
        /// 20-byte (=160-bit) Schlüssel für HMAC-SHA-1 zur Erstellung der 
        /// XML-Signatur der Abrechnungsreports.
        /// </summary>
        private byte[] m_aKey = {
											  0x00, 0x00, 0x00, 0x00, 0x00,
											  0x00, 0x00, 0x00, 0x00, 0x00,
											  0x00, 0x00, 0x00, 0x00, 0x00,
											  0x00, 0x00, 0x00, 0x00, 0x00
										  };

        /// <summary>
        /// A single static tracer shared by Report and its nested classes. DataOfDay reaches it as
        /// Report.ms_cTrace.
        /// </summary>
        private static STraceInfo ms_cTrace =
            new STraceInfo(TraceModules.CDSService, typeof(Report));
        #endregion

        #region --- public funcs ---

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public Report()
        {
            // Every database access in this class goes through this one DMReport instance,
            // including the readers whose connection is closed explicitly in
            // CreateMainXmlElements.
            m_cDbReport = new DMReport();
        }

        /// <summary>
        /// GetAnyReseller copies the keys of this table into a Guid array, so the keys are used as
        /// reseller ids.
        /// </summary>
        public Hashtable LastReportTimes()
        {
            return m_cDbReport.LastReportTimes();
        }

        /// <summary>
        /// May return null; callers in this class replace null with an empty string before putting
        /// the name into trace or event log text.
        /// </summary>
        public string GetResellerName(Guid a_scResellerId)
        {
            return m_cDbReport.GetResellerName(a_scResellerId);
        }

        private System.Guid GetAnyReseller()
        {
            // The table's keys are the candidate reseller ids.
            Hashtable resellers = LastReportTimes();

            // With no resellers there is nothing to fall back to, so the Guid.Empty shortcut of
            // the public entry points ends in this exception.
            if (resellers.Count == 0)
            {
                ms_cTrace.TraceError("GetAnyReseller",
                    "List of resellers is empty.");
                throw new System.Exception("List of resellers is empty.");
            }

            // CopyTo fills the array from index 0. Element 0 is therefore whichever key the
            // Hashtable enumerates first, and Hashtable enumeration order is not defined.
            Guid[] aResellerIds = new Guid[resellers.Keys.Count + 1];
            resellers.Keys.CopyTo(aResellerIds, 0);

            // The caller gets one arbitrary reseller. Repeated calls may pick a different one if
            // the table contents change.
            return aResellerIds[0];    // take first
        }

        /// <summary>
        /// Check if an invalid reporting debris exists in the database and if found: build the 
        /// report and send it per mail.
        /// </summary>
        /// <param name="a_scResellerId">IP-Pbx ID of reseller.
        /// Can be System.Guid.Empty; in this case an arbitrary reseller is taken.</param>
        /// <returns>Whether a valid report could be built. No report might be build if there
        /// is no resellers found or there is no report found that needs to be re-created.</returns>
        public bool RepairInvalidAutomaticReports(Guid a_scResellerId, out Guid reportId)
        {
            // Traces the incoming id before it may be replaced, so the log shows whether
            // Guid.Empty was passed.
            ms_cTrace.TraceVerbose("RepairInvalidAutomaticReports", "(a_scResellerId: {0})", a_scResellerId);
            // Guid.Empty means "any reseller", resolved the same way as in the two Generate
            // methods.
            if (a_scResellerId == Guid.Empty)
            {
                a_scResellerId = GetAnyReseller();
                ms_cTrace.TraceVerbose("RepairInvalidAutomaticReports",
                    "Generating (automatic) report for reseller " + a_scResellerId.ToString());
            }

            // DMReport returns Guid.Empty when it finds no matching report for this reseller; that
            // case ends the method with false.
            reportId = m_cDbReport.GetReportWithNoDocuments(a_scResellerId);
            if (Guid.Empty == reportId)
            {
                ms_cTrace.TraceInfo("RepairInvalidAutomaticReports", "(a_scResellerId: {0}) no invalid report found.",
                    a_scResellerId);
                return false;
            }

            DateTime scStartTime;
            DateTime scEndTime;
            // Reuses the period stored with the existing report, so the rebuilt documents cover
            // the same interval that was recorded when the report was created.
            m_cDbReport.GetReportPeriod(reportId, out scStartTime, out scEndTime);

            // Exceptions from building or mailing propagate. The method returns true only when a
            // report was found and both mails completed without throwing.
            CreateAndSendDocumentsFromAutomaticReport(a_scResellerId, reportId, scStartTime, scEndTime);
            return true;
        }

        /// <summary>
        /// Reporting: Build and send automatically per email the usage report for a reseller
        /// which usage since the given starting date till a computed stop date.
        /// </summary>
        /// <param name="a_scResellerId">IP-Pbx ID of reseller.
        /// Can be System.Guid.Empty; in this case an arbitrary reseller is taken.</param>
        public void GenerateAndSendAutomaticReport(Guid a_scResellerId)
        {
            // Unlike the Repair and Manual paths, this trace line comes before the Guid.Empty
            // substitution, so it logs the id exactly as passed.
            ms_cTrace.TraceVerbose("GenerateAndSendAutomaticReport",
                "GenerateAndSendAutomaticReport(" + a_scResellerId.ToString() + ")");

            if (a_scResellerId == Guid.Empty)
            {
                a_scResellerId = GetAnyReseller();
                ms_cTrace.TraceVerbose("GenerateAndSendAutomaticReport",
                    "Generating (automatic) report for reseller " + a_scResellerId.ToString());
            }

            // The period runs from the start DMReport computes for this reseller up to the current
            // UTC time.
            DateTime scStartTime = m_cDbReport.NewReportPeriodStart(a_scResellerId);
            DateTime scEndTime = DateTime.UtcNow;

            DMReportLicensing cDbRepLic = new DMReportLicensing();
            Guid scReportId = Guid.Empty;
            try
            {
                // Creates the automatic report record. Its id links the report documents and send
                // states written later.
                scReportId = cDbRepLic.CreateReport(a_scResellerId, ReportType.automatic, scStartTime, scEndTime);
            }
            catch (System.Exception e)
            {
                // The name is only looked up on failure, for the trace text and event log entry.
                string sResellerName = GetResellerName(a_scResellerId);
                if (sResellerName == null)
                {
                    sResellerName = "";
                }
                ms_cTrace.TraceError("GenerateAndSendAutomaticReport",
                    "CreateReport() for " + sResellerName
                    + " failed (automatic report). Exception: " + e.Message
                    + "\nStack: " + e.StackTrace);
                // Records the database failure in the event log; the rethrow below then stops the
                // run before any document is built.
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportGenerateDbFailed, sResellerName);
                throw;
            }

            ms_cTrace.TraceVerbose("GenerateAndSendAutomaticReport", 
                "new report: " + scReportId.ToString());
            // Builds and mails the documents for the record just created. A failure there leaves
            // the record in the database.
            CreateAndSendDocumentsFromAutomaticReport(a_scResellerId, scReportId, scStartTime, scEndTime);
        }

        /// <summary>
        /// Reporting: Build and send automatically per email an existing report
        /// to the provider and to the server.
        /// </summary>
        /// <param name="a_scResellerId">IP-Pbx ID of reseller (only required for logging).</param>
        /// <param name="scReportId">Report to send in automatic mode.</param>
        /// <param name="scStartTime"></param>
        /// <param name="scEndTime"></param>
        public void CreateAndSendDocumentsFromAutomaticReport(
            Guid a_scResellerId, Guid scReportId, DateTime scStartTime, DateTime scEndTime)
        {
            XmlDocument cXmlDoc;
            StringBuilder sMailBody;
            StringBuilder sMailBodyVelvodex;

            // One call produces the XML and both mail bodies, so provider and server copies share
            // the same generation time and totals.
            CreateDataFromReport(scReportId, scStartTime, scEndTime, out cXmlDoc, out sMailBody, out sMailBodyVelvodex);

            // The whole verbose dump is skipped unless the trace switch is at verbose level,
            // because it serializes the complete document a second time.
            if (ms_cTrace.TraceSwitch.TraceVerbose)
            {
                char[] c = { '\n' };
                // The bodies use "\r\n" line ends, so after splitting on '\n' each traced line
                // still carries its trailing '\r'.
                string[] s = sMailBody.ToString().Split(c);
                ms_cTrace.TraceVerbose("mail body: ");
                foreach (string x in s)
                {
                    ms_cTrace.TraceVerbose(x);
                }
                MemoryStream memstrm = new MemoryStream();
                // UnicodeEncoding(false, false) writes UTF-16 little endian without a byte order
                // mark. This matches Encoding.Unicode used below to decode the buffer.
                XmlTextWriter xwriter = new XmlTextWriter(
                  memstrm, new UnicodeEncoding(false, false)); // Codierung angeben 
                xwriter.Formatting = Formatting.Indented;
                xwriter.Indentation = 4;
                cXmlDoc.WriteTo(xwriter);
                xwriter.Flush();

                // GetBuffer returns the whole internal buffer, which can be longer than the data,
                // so the decode is bounded by memstrm.Length.
                s = System.Text.Encoding.Unicode.GetString(
                        memstrm.GetBuffer(), 0, (int)memstrm.Length).Split(c);
                ms_cTrace.TraceVerbose("XML: ");
                foreach (string x in s)
                {
                    ms_cTrace.TraceVerbose(x);
                }
            }

            Guid scDocId;
            // Collects a failure so that the server mail is still attempted after the provider
            // mail fails.
            Exception exProvider = null;

            // reporting mail for the provider
            try
            {
                // The provider mail runs first and does not sign the document, while the Velvodex
                // mail later changes the same document and signs it.
                CreateAndSendReportMailToProvider(scReportId, cXmlDoc,
                    Properties.Settings.Default.ReportingMailSubject,
                    sMailBody.ToString(), true, out scDocId);
            }
            catch (System.Exception e)
            {
                // Keeps the provider failure and only traces it here, so the second mail still
                // runs.
                exProvider = e;
                ms_cTrace.TraceError("CreateAndSendDocumentsFromAutomaticReport",
                    "CreateAndSendReportMailToProvider() failed. Exception: " + e.Message
                    + "\nStack: " + e.StackTrace);
            }

            // reporting mail for the server
            try
            {
                // Receives the same XmlDocument the provider mail already serialized. The trimming
                // and signing done inside CreateAndSendReportMailToVelvodex therefore cannot
                // affect the provider copy.
                CreateAndSendReportMailToVelvodex(scReportId, cXmlDoc,
                        Properties.Settings.Default.ReportingMailSubject,
                        sMailBodyVelvodex.ToString(), true, out scDocId);
            }
            catch (System.Exception e)
            {
                // Overwrites any provider exception. When both mails fail, the server-mail
                // exception is the one rethrown, and the provider failure survives only in the
                // trace.
                exProvider = e;
                ms_cTrace.TraceError("CreateAndSendDocumentsFromAutomaticReport",
                    "CreateAndSendReportMailToVelvodex() failed. Exception: " + e.Message
                    + "\nStack: " + e.StackTrace);
            }
            // Both sends have been attempted by this point. Any recorded failure is surfaced to
            // the caller, which for RepairInvalidAutomaticReports means no true result.
            if (exProvider != null)
            {
                throw exProvider;
            }
        }

        /// <summary>
        /// Reporting: Build and send manually per email the usage report for a reseller
        /// which usage since the start date of the reporting period till
        /// the current date.
        /// </summary>
        /// <param name="a_scResellerId">IP-Pbx ID of reseller.
        /// Can be System.Guid.Empty; in this case an arbitrary reseller is taken.</param>
        public void GenerateAndSendManualReport(Guid a_scResellerId)
        {
            // Traces the id before any Guid.Empty substitution.
            ms_cTrace.TraceVerbose("GenerateAndSendManualReport", "(" + a_scResellerId.ToString() + ")");

            // Guid.Empty again means "take any reseller" through GetAnyReseller.
            if (a_scResellerId == Guid.Empty)
            {
                a_scResellerId = GetAnyReseller();
                ms_cTrace.TraceVerbose("GenerateAndSendManualReport",
                    "Generating (manual) report for reseller " + a_scResellerId.ToString());
            }

            // Same period rule as the automatic report: from the computed start until now.
            DateTime scStartTime = m_cDbReport.NewReportPeriodStart(a_scResellerId);
            DateTime scEndTime = DateTime.UtcNow;

            DMReportLicensing cDbRepLic = new DMReportLicensing();
            Guid scReportId = Guid.Empty;
            try
            {
                // The record is created as manual, so CreateDataFromReport adds the <manual/>
                // marker and the manual intro text.
                scReportId = cDbRepLic.CreateReport(a_scResellerId, ReportType.manual, scStartTime, scEndTime);
            }
            catch (System.Exception e)
            {
                // Name lookup for logging only; null becomes an empty string.
                string sResellerName = GetResellerName(a_scResellerId);
                if (sResellerName == null)
                {
                    sResellerName = "";
                }
                ms_cTrace.TraceError("GenerateAndSendManualReport",
                    "CreateReport() for " + sResellerName
                    + " failed (manual report). Exception: " + e.Message
                    + "\nStack: " + e.StackTrace);
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportGenerateDbFailed, sResellerName);
                // Rethrows before the second try block, so the finally-delete below is never
                // reached for a report that was not created.
                throw;
            }

            try
            {
                XmlDocument cXmlDoc;
                StringBuilder sMailBody;
                StringBuilder sMailBodyVelvodex;

                // Builds the same XML and bodies as the automatic path; only the provider body is
                // used afterwards.
                CreateDataFromReport(scReportId, scStartTime, scEndTime, out cXmlDoc, out sMailBody, out sMailBodyVelvodex);

                // The verbose dump mirrors the automatic path but tags each line with this
                // method's name.
                if (ms_cTrace.TraceSwitch.TraceVerbose)
                {
                    char[] c = { '\n' };
                    string[] s = sMailBody.ToString().Split(c);
                    ms_cTrace.TraceVerbose("GenerateAndSendManualReport", "mail body: ");
                    foreach (string x in s)
                    {
                        ms_cTrace.TraceVerbose("GenerateAndSendManualReport", x);
                    }

                    MemoryStream memstrm = new MemoryStream();
                    XmlTextWriter xwriter = new XmlTextWriter(
                        memstrm, new UnicodeEncoding(false, false)); // Codierung angeben 
                    xwriter.Formatting = Formatting.Indented;
                    xwriter.Indentation = 4;
                    cXmlDoc.WriteTo(xwriter);
                    xwriter.Flush();

                    s = System.Text.Encoding.Unicode.GetString(
                          memstrm.GetBuffer(), 0, (int)memstrm.Length).Split(c);
                    ms_cTrace.TraceVerbose("GenerateAndSendManualReport", "XML: ");
                    foreach (string x in s)
                    {
                        ms_cTrace.TraceVerbose("GenerateAndSendManualReport", x);
                    }
                }

                Guid scDocId;
                // With a_bAutomaticReport false, no report document is stored and no send state is
                // set; only the provider mail goes out. The server mail and the signature step are
                // never run for manual reports.
                CreateAndSendReportMailToProvider(scReportId, cXmlDoc,
                    Properties.Settings.Default.ReportingMailSubject,
                    sMailBody.ToString(), false, out scDocId);
            }
            catch (System.Exception e)
            {
                // Traces and rethrows; the finally block still deletes the manual report.
                ms_cTrace.TraceError("GenerateAndSendManualReport",
                    "GenerateAndSendManualReport() failed. Exception: " + e.Message
                    + "\nStack: " + e.StackTrace);
                throw;
            }
            finally
            {
                // delete this manual report
                cDbRepLic.DeleteReport(scReportId);
                // Runs after the delete inside finally, so it is written on both the success and
                // the failure path.
                ms_cTrace.TraceVerbose("GenerateAndSendManualReport", "Deleted manual report " + scReportId.ToString());
            }
        }

        /// <summary>
        /// Resends report mail to recipient.
        /// </summary>
        /// <param name="a_scReportDocId">ID of report document.</param>
        public void ResendReportMail(Guid a_scReportDocId)
        {
            // Traced before any lookup, so the requested document id is logged even if the lookups
            // below throw.
            ms_cTrace.TraceVerbose("ResendReportMail", "(" + a_scReportDocId.ToString() + ")");
            // The fallback below only fires for an empty string. A null address passes on
            // unchanged to the mail call and to the event log text.
            string sRecipientAddress = m_cDbReport.RecipientAddress(a_scReportDocId);

            // if recipient is provider then there is no address in the database
            if (sRecipientAddress != null && sRecipientAddress.Length == 0)
            {
                // set address for server
                sRecipientAddress = Properties.Settings.Default.ReportingMailAddress;
            }

            try
            {
                string sMailSubject;
                string sMailBody;
                byte[] aReportDoc;
                // Gets the stored subject, body and document bytes. The encryption decision below
                // is made again from the current settings on every resend.
                m_cDbReport.MailData(a_scReportDocId, out sMailSubject, out sMailBody, out aReportDoc);

                // The recipient chooses the certificate: Recipient.s uses
                // ReportMailCertificateVendor, and any other value uses
                // ReportMailCertificateProvider.
                Recipient eRecipient = m_cDbReport.GetRecipient(a_scReportDocId);

                AESEncryption aesEncryptionEMail;
                if (eRecipient == Recipient.s)
                {
                    aesEncryptionEMail = new AESEncryption(
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateStore,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateLocation,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateVendor);
                }
                else
                {
                    aesEncryptionEMail = new AESEncryption(
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateStore,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateLocation,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateProvider);
                }

                MemoryStream sReportDoc;
                try
                {
                    // Only a certificate usable for encryption replaces the attachment bytes. The
                    // mail body is then swapped for the configured MailEncryptedAttachment text.
                    if( aesEncryptionEMail.ValidForEncryption )
                    {
                        aReportDoc = aesEncryptionEMail.Encode( aReportDoc );
                        sMailBody = LoadSettingsSync.GetWSLibSettings().MailEncryptedAttachment;
                    }
                    else
                    {
                        // Encryption was configured but cannot be used. The error is traced and
                        // logged, and the mail is still sent with the unencrypted document and the
                        // stored body.
                        if( aesEncryptionEMail.EncryptionConfigured )
                        {
                            ms_cTrace.TraceError("ResendReportMail", "ResendReportMail", "Encrypting EMail failed" );
                            SEventLog.Log( SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Error,
                                EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                                eRecipient.ToString() ); 
                        }
                    }
                }
                catch( System.Exception ex )
                {
                    // If Encode throws, aReportDoc keeps its previous unencrypted bytes and
                    // sending continues. Only the trace and event log show the failure.
                    ms_cTrace.TraceError("ResendReportMail", "Encrypting EMail failed: {0}", ex.Message );
                    SEventLog.Log( SEventLog.IpPbxService.Compatibility, EventLogEntryType.Error,
                        EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                        eRecipient.ToString() ); 
                }

                // Wraps whichever bytes are final, encrypted or plain, as the attachment stream.
                sReportDoc = new MemoryStream(aReportDoc);

                // Recipient.p is skipped while ReportMailProviderEnabled is false. The method
                // still reaches SetSendStati at its end.
                if( (eRecipient == Recipient.p) &&
                    (LoadSettingsSync.GetWSLibSettings().ReportMailProviderEnabled == false) )
                {
                    ms_cTrace.TraceInfo("ResendReportMail", "No EMail to Provider (ReportMailProviderEnabled=False)" );
                }
                else
                {
                    // Sends with the fixed attachment name "report.xml". The false argument
                    // matches every other send call in this class.
                    MailManager.SendIpPbxMail(
                        sRecipientAddress,
                        sMailSubject,
                        sMailBody,
                        false,
                        sReportDoc,
                        m_csReportFileName);

                    ms_cTrace.TraceInfo("ResendReportMail", "Resent report mail to " + sRecipientAddress + ".");
                    // Event log entry with the recipient address, written only after the send
                    // returned without throwing.
                    WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportSentMail, sRecipientAddress);
                }
            }
            catch (System.Exception e)
            {
                // The event log records the failing address. The rethrow skips SetSendStati, so
                // the stored state is left unchanged.
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportMailFailed, sRecipientAddress);
                ms_cTrace.TraceError("ResendReportMail", "ResendReportMail() exception: "
                    + e.Message + "\nStack: " + e.StackTrace);
                throw;
            }

            // Passes false here, whereas the automatic send paths pass true after their first
            // successful send.
            m_cDbReport.SetSendStati(a_scReportDocId, false);
        }
        #endregion

        #region --- private funcs ---

        /// <summary>
        /// Gewinnt den Report-Inhalt nach XML und Email-Inhalt.
        /// </summary>
        /// <param name="a_scReportId">Report-ID.</param>
        /// <param name="scStartTime">Start der Abrechnungsperiode.</param>
        /// <param name="scEndTime">Ende der Abrechnungsperiode.</param>
        /// <param name="a_rcXml">XmlDocument mit den Report-Daten.</param>
        /// <param name="a_rsMailBody">Email-Inhalt (CR-LF Zeichenformat: WinFormat)</param>
        /// <param name="a_rsMailBodyVelvodex">Email-Inhalt Velvodex (CR-LF Zeichenformat: WinFormat)</param>
        private void CreateDataFromReport(
            Guid a_scReportId, DateTime scStartTime, DateTime scEndTime, out XmlDocument a_rcXml,
            out StringBuilder a_rsMailBody, out StringBuilder a_rsMailBodyVelvodex)
        {
            // Traces only the report id; the document and the bodies are created below.
            ms_cTrace.TraceVerbose("CreateDataFromReport",
                "(" + a_scReportId.ToString() + ", out XMLDoc, out MailBody)");

            // Preallocates room for 131072 characters per body, so long reports with many servers
            // need fewer buffer growths.
            a_rsMailBody = new StringBuilder(131072);
            a_rsMailBodyVelvodex = new StringBuilder(131072);

            // Root element "report". Every later section (manual marker, general, server, sums,
            // Signature) is appended under it in call order.
            a_rcXml = new XmlDocument();
            a_rcXml.AppendChild(a_rcXml.CreateElement("report"));

            // Only the provider body gets the manual or automatic intro and the day-license text.
            // The second body starts directly with the general section.
            if (m_cDbReport.IsReportManual(a_scReportId))
            {
                XmlElement cElement = a_rcXml.CreateElement("manual");
                // IsEmpty makes the marker serialize as a self-closing <manual /> tag.
                cElement.IsEmpty = true;
                a_rcXml.DocumentElement.AppendChild(cElement);

                a_rsMailBody.Append(Properties.Settings.Default.MailInfoManualReport);
                a_rsMailBody.Append(m_csEol);
                a_rsMailBody.Append(m_csEol);
            }
            else
            {
                a_rsMailBody.Append(Properties.Settings.Default.MailInfoAutomaticReport);
                a_rsMailBody.Append(m_csEol);
                a_rsMailBody.Append(m_csEol);
            }

            // Fixed explanatory text, followed by a blank line, placed before the general section.
            a_rsMailBody.Append(Properties.Settings.Default.MailDayLicenseInfo);
            a_rsMailBody.Append(m_csEol);
            a_rsMailBody.Append(m_csEol);

            // The general section must come first because it fills both bodies with header lines
            // that precede the per-server and sum sections added by CreateMainXmlElements.
            CreateGeneralXmlElement(a_rcXml, a_rsMailBody, a_rsMailBodyVelvodex,
                                    a_scReportId, scStartTime, scEndTime);

            CreateMainXmlElements(a_rcXml, a_rsMailBody, a_rsMailBodyVelvodex,
                                  a_scReportId);
        }

        /// <summary>
        /// Bereitet Mail in der Datenbank vor und sendet sie an Velvodex.
        /// </summary>
        /// <param name="a_scReportId">Report-ID.</param>
        /// <param name="a_cXml">XmlDocument mit den Report-Daten.</param>
        /// <param name="a_sSubject">Mail-Kopfzeile.</param>
        /// <param name="a_sMailBodyVelvodex">Email-Inhalt Velvodex (CR-LF Zeichenformat: WinFormat)</param>
        /// <param name="a_bAutomaticReport">Automatische Abrechnung?</param>
        /// <param name="a_rscReportDocId">Report-Doc-ID.</param>
        private void CreateAndSendReportMailToVelvodex(
            Guid a_scReportId, XmlDocument a_cXml, String a_sSubject,
            string a_sMailBodyVelvodex, bool a_bAutomaticReport, out Guid a_rscReportDocId)
        {
            // The trace shows subject and report id only; the body and the XML are not logged
            // here.
            ms_cTrace.TraceVerbose("CreateAndSendReportMailToVelvodex", "(" + a_scReportId.ToString() + ", XMLDoc, '"
                + a_sSubject + "', out ReportDocId)");

            // The out parameter needs a value on every path. It stays Guid.Empty when the report
            // is manual, because no document is stored then.
            a_rscReportDocId = Guid.Empty;
            try
            {
                XmlNodeList cNodes = null;

                // remove server details
                if (Properties.Settings.Default.ReportingDetail < 1)
                {
                    // With ReportingDetail 0, every per-server element is dropped from the server
                    // copy. GetElementsByTagName returns a live list, so removing cNodes[0]
                    // shrinks Count until the loop ends.
                    cNodes = a_cXml.DocumentElement.GetElementsByTagName("server");
                    while (0 < cNodes.Count)
                    {
                        a_cXml.DocumentElement.RemoveChild(cNodes[0]);
                    }
                }

                // remove feature profile elements
                if (Properties.Settings.Default.ReportingDetail < 2)
                {
                    // With ReportingDetail 0 or 1, the profile totals under <sums> are dropped.
                    // Setting 2 or higher keeps the full document. Profile elements inside
                    // <server> elements stay unless detail 0 already removed the servers.
                    cNodes = a_cXml.DocumentElement.GetElementsByTagName("sums");
                    // Only acts when exactly one <sums> element exists, which is what
                    // CreateMainXmlElements appends.
                    if (1 == cNodes.Count)
                    {
                        XmlElement cElement = (XmlElement)cNodes[0];
                        // Also a live list; the loop removes the first profile element until none
                        // remain.
                        cNodes = cElement.GetElementsByTagName("profile");
                        while (0 < cNodes.Count)
                        {
                            cElement.RemoveChild(cNodes[0]);
                        }
                    }
                }

                // get report to memory
                AddSignature(a_cXml);
                // Serialized after signing, so the stored bytes and the attachment carry the
                // Signature element.
                MemoryStream cReportDoc = new MemoryStream();
                // SaveXml rewinds the stream to position 0, which the Read below depends on.
                SaveXml(cReportDoc, a_cXml);
                // The array gets the full serialized length, so one Read copies the whole
                // document.
                byte[] aReportDoc = new byte[cReportDoc.Length];
                cReportDoc.Read(aReportDoc, 0, (int)cReportDoc.Length);
                // Rewound again, because the Read left the position at the end and the mail call
                // would otherwise attach nothing.
                cReportDoc.Position = 0;

                // Only automatic reports store a document. The stored bytes are the signed,
                // unencrypted XML, because encryption happens afterwards.
                if (a_bAutomaticReport)
                {
                    m_cDbReport.CreateReportDoc(a_scReportId, true,
                        Properties.Settings.Default.ReportingMailAddress,
                        a_sSubject, a_sMailBodyVelvodex, aReportDoc, out a_rscReportDocId);
                }


                try
                {
                    // The server copy is encrypted with the ReportMailCertificateVendor setting,
                    // which ResendReportMail also uses for Recipient.s.
                    AESEncryption aesEncryption = new AESEncryption(
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateStore,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateLocation,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateVendor);

                    // On success both the attachment stream and the mail body are replaced. The
                    // body becomes the configured MailEncryptedAttachment text.
                    if (aesEncryption.ValidForEncryption)
                    {
                        aReportDoc = aesEncryption.Encode(aReportDoc);
                        cReportDoc = new MemoryStream(aReportDoc);

                        a_sMailBodyVelvodex = LoadSettingsSync.GetWSLibSettings().MailEncryptedAttachment;
                    }
                    else
                    {
                        // Configured but unusable encryption is only logged; the mail goes out
                        // with the plain signed document.
                        if (aesEncryption.EncryptionConfigured)
                        {
                            SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Error,
                                EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                                Recipient.s.ToString());
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception while encrypting falls through to sending the unencrypted
                    // bytes. It does not abort the mail.
                    ms_cTrace.TraceError("CreateAndSendReportMailToVelvodex", "Encrypting EMail failed: {0}", ex.Message);
                    SEventLog.Log(SEventLog.IpPbxService.Compatibility, EventLogEntryType.Error,
                        EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                        Recipient.s.ToString());
                }

                // send reporting mail to velvodex server
                MailManager.SendIpPbxMail(
                    Properties.Settings.Default.ReportingMailAddress,
                    a_sSubject, a_sMailBodyVelvodex, false, cReportDoc, m_csReportFileName);
                // Written only after the send returned without throwing.
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportSentMail,
                    Properties.Settings.Default.ReportingMailAddress);
            }
            catch (System.Exception e)
            {
                // Any failure in trimming, signing, storing or sending ends up here: trace, event
                // log and rethrow, which skips SetSendStati below.
                ms_cTrace.TraceError("CreateAndSendReportMailToVelvodex",
                    "CreateAndSendReportMailToVelvodex() exception: " + e.Message);
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportMailFailed,
                    Properties.Settings.Default.ReportingMailAddress);
                throw;
            }

            if (a_bAutomaticReport)
            {
                // Marks the stored document as sent, with true, only for automatic reports and
                // only after a successful send.
                m_cDbReport.SetSendStati(a_rscReportDocId, true);
            }
        }

        /// <summary>
        /// Bereitet Mail in der Datenbank vor und sendet sie an den Provider.
        /// </summary>
        /// <param name="a_scReportId">Report-ID.</param>
        /// <param name="a_cXml">XmlDocument mit den Report-Daten.</param>
        /// <param name="a_sSubject">Mail-Kopfzeile.</param>
        /// <param name="a_sMailBody">Email-Inhalt (CR-LF Zeichenformat: WinFormat)</param>
        /// <param name="a_bAutomaticReport">Automatische Abrechnung?</param>
        /// <param name="a_rscReportDocId">Report-Doc-ID.</param>
        private void CreateAndSendReportMailToProvider(
            Guid a_scReportId, XmlDocument a_cXml, String a_sSubject,
            String a_sMailBody, bool a_bAutomaticReport, out Guid a_rscReportDocId)
        {
            // Null checks keep this trace line from throwing when the document or the body is
            // missing.
            ms_cTrace.TraceVerbose("CreateAndSendReportMailToProvider", "(" + a_scReportId.ToString()
               + ", " + (a_cXml == null ? "a_cXml=(null)" : "a_cXml")
               + ", '" + a_sSubject + "', " + (a_sMailBody == null ? "MailBody (null)" : "MailBody")
               + ", out ReportDocId)");

            a_rscReportDocId = Guid.Empty;
            // Fetched outside the try block, so a failure here is not turned into a
            // ReportMailFailed event log entry.
            string sMailToProvider = m_cDbReport.GetProviderEmailAddressByReportId(a_scReportId);

            try
            {
                // get report to memory
                MemoryStream cReportDoc = new MemoryStream();
                // SaveXml leaves the stream at position 0 for the Read below. No signature is
                // added on this path.
                SaveXml(cReportDoc, a_cXml);
                byte[] aReportDoc = new byte[cReportDoc.Length];
                cReportDoc.Read(aReportDoc, 0, (int)cReportDoc.Length);
                // Rewind so the attachment stream starts at the beginning.
                cReportDoc.Position = 0;

                if (a_bAutomaticReport)
                {
                    // Stores the unencrypted, unsigned provider copy with the provider address,
                    // and hands back the new document id.
                    m_cDbReport.CreateReportDoc(a_scReportId, false,
                        sMailToProvider, a_sSubject, a_sMailBody, aReportDoc,
                        out a_rscReportDocId);
                }

                try
                {
                    // The provider copy uses the ReportMailCertificateProvider setting.
                    AESEncryption aesEncryption = new AESEncryption(
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateStore,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateLocation,
                        LoadSettingsSync.GetWSLibSettings().ReportMailCertificateProvider);

                    // When encryption works, both attachment and body are swapped, as in the
                    // server path.
                    if (aesEncryption.ValidForEncryption)
                    {
                        aReportDoc = aesEncryption.Encode(aReportDoc);
                        cReportDoc = new MemoryStream(aReportDoc);

                        a_sMailBody = LoadSettingsSync.GetWSLibSettings().MailEncryptedAttachment;
                    }
                    else
                    {
                        // Encryption configured but not usable: logged with Recipient.p, and the
                        // document goes out in plain form.
                        if (aesEncryption.EncryptionConfigured)
                        {
                            SEventLog.Log(SEventLog.IpPbxService.ConfigDataService, EventLogEntryType.Error,
                                EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                                Recipient.p.ToString());
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An encryption exception does not stop the send; the plain bytes are used.
                    ms_cTrace.TraceError("CreateAndSendReportMailToProvider", "Encrypting EMail failed: {0}", ex.Message);
                    SEventLog.Log(SEventLog.IpPbxService.Compatibility, EventLogEntryType.Error,
                        EventCategoryConfigDataStore.MessageIDs.ReportEncryptFailed,
                        Recipient.p.ToString());
                }

                // send reporting mail to provider
                if (LoadSettingsSync.GetWSLibSettings().ReportMailProviderEnabled)
                {
                    // Sent only while ReportMailProviderEnabled is true. The document was already
                    // stored above either way.
                    MailManager.SendIpPbxMail(
                        sMailToProvider, a_sSubject, a_sMailBody,
                        false, cReportDoc, m_csReportFileName);

                    WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportSentMail,
                        sMailToProvider);
                }
                else
                {
                    // When disabled, nothing is mailed. SetSendStati below still runs for
                    // automatic reports.
                    ms_cTrace.TraceInfo("CreateAndSendReportMailToProvider",
                        "No EMail to Provider (ReportMailProviderEnabled=False)");
                }
            }
            catch (System.Exception e)
            {
                // Traces, writes a ReportMailFailed event with the provider address and rethrows.
                // The caller then decides whether to continue with the server mail.
                ms_cTrace.TraceError("CreateAndSendReportMailToProvider",
                    "exception: " + e.Message + "\r\nStack: " + e.StackTrace);
                WriteEventLog(EventCategoryConfigDataStore.MessageIDs.ReportMailFailed,
                    sMailToProvider);
                throw;
            }

            if (a_bAutomaticReport)
            {
                // Runs for automatic reports whenever no exception occurred, including when the
                // provider mail was switched off.
                m_cDbReport.SetSendStati(a_rscReportDocId, true);
            }
        }
        /// <summary>
        /// Appends one mail line: "A:\tB\r\n" when B has text, otherwise "A\r\n". For example,
        /// ("Name", "Shop") gives "Name:\tShop", and ("Sums", null) gives a bare heading line.
        /// </summary>
        private void MailAppend(StringBuilder a_sMailBody, string a_sTextA, string a_sTextB)
        {
            a_sMailBody.Append(a_sTextA);
            if (a_sTextB != null && a_sTextB.Length != 0)
            {
                a_sMailBody.Append(":\t");
                a_sMailBody.Append(a_sTextB);
            }
            a_sMailBody.Append(m_csEol);
        }

        /// <summary>
        /// Generiert den allgemeinen Informationsteil.<para/>
        /// Mail-Text und XML-Teil.
        /// </summary>
        /// <param name="a_cXml">XML-Report.</param>
        /// <param name="a_sMailBody">Provider-Mail-Body.</param>
        /// <param name="a_sMailBodyVelvodex">Velvodex-Mail-Body.</param>
        /// <param name="a_scReportId">Report-ID.</param>
        /// <param name="a_scStartTime">Start der Abrechnungsperiode.</param>
        /// <param name="a_scEndTime">Ende der Abrechnungsperiode.</param>
        private void CreateGeneralXmlElement(XmlDocument a_cXml,
            StringBuilder a_sMailBody, StringBuilder a_sMailBodyVelvodex, Guid a_scReportId,
            DateTime a_scStartTime, DateTime a_scEndTime)
        {
            // Traces only the report id; the sections below fill the XML and both mail bodies.
            ms_cTrace.TraceVerbose("CreateGeneralXmlElement",
                "(XMLDoc, MailBody, " + a_scReportId.ToString() + ")");

            // get license serial
            string sSerial = "";
            // Queries the license service at the configured server address for the serial number
            // written into the report.
            IpPbxSrvRCW.SClLicense cIpPbxLicense = new IpPbxSrvRCW.SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);
            // A 32-slot array is handed in by reference; GetAllLicenses fills or replaces it.
            IpPbxSrvRCW.TSCl4LicenseInfo[] aLicenseInfo = new IpPbxSrvRCW.TSCl4LicenseInfo[32];
            cIpPbxLicense.GetAllLicenses(ref aLicenseInfo);
            foreach (IpPbxSrvRCW.TSCl4LicenseInfo cLicInfo in aLicenseInfo)
            {
                // The first license whose product id equals 21u supplies the serial. If none
                // matches, the serial stays an empty string in both XML and mail.
                if (cLicInfo.m_ProductID == 21u)
                {
                    sSerial = cLicInfo.m_SerialNumber.ToString();
                    break;
                }
            }

            // make time independend from culture setting
            CultureInfo cCI = new CultureInfo("en-GB", false);
            // Sets the thread culture to en-GB and does not restore it. Every later format call on
            // this thread uses English day and month abbreviations and a '.' decimal separator,
            // for example with "F2".
            Thread.CurrentThread.CurrentCulture = cCI;

            // CR 322:
            //             <general>
            //                <generation-time>
            //                <start>
            //                <end>
            //                <license-serial>
            //                <reseller>
            //                    <name>
            //                    <street>
            //                    <zipcode>
            //                    <city>
            XmlElement cXmlGeneralNode = a_cXml.CreateElement("general");
            a_cXml.DocumentElement.AppendChild(cXmlGeneralNode);

            XmlElement cXmlElementGenerationTime = a_cXml.CreateElement("generation-time");
            // Read once, so the XML and both bodies show exactly the same generation instant.
            DateTime dtGeneration = DateTime.UtcNow;
            // The "s" pattern gives a sortable yyyy-MM-ddTHH:mm:ss value without a zone suffix.
            cXmlElementGenerationTime.AppendChild(a_cXml.CreateTextNode(dtGeneration.ToString(m_csTimeFormat)));
            cXmlGeneralNode.AppendChild(cXmlElementGenerationTime);
            // The mail shows weekday, day, month abbreviation, year and time, followed by the
            // literal "UTC".
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailReportGenerated,
                dtGeneration.ToString(m_csMailBodyDateTimeFormat));
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailReportGenerated,
                dtGeneration.ToString(m_csMailBodyDateTimeFormat));

            XmlElement cXmlElement = a_cXml.CreateElement("start");
            // The XML keeps only the date part of the period start; the time of day is dropped.
            cXmlElement.AppendChild(a_cXml.CreateTextNode(a_scStartTime.ToString(m_csDateFormat)));
            cXmlGeneralNode.AppendChild(cXmlElement);
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailReportBegin,
                a_scStartTime.ToString(m_csMailBodyDateFormat));
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailReportBegin,
                a_scStartTime.ToString(m_csMailBodyDateFormat));

            cXmlElement = a_cXml.CreateElement("end");
            // The period end is also written as a bare date, so a report that ends mid-day shows
            // only that day.
            cXmlElement.AppendChild(a_cXml.CreateTextNode(a_scEndTime.ToString(m_csDateFormat)));
            cXmlGeneralNode.AppendChild(cXmlElement);
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailReportEnd,
                a_scEndTime.ToString(m_csMailBodyDateFormat));
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailReportEnd,
                a_scEndTime.ToString(m_csMailBodyDateFormat));

            cXmlElement = a_cXml.CreateElement("license-serial");
            // An empty text node is written when no matching license was found above.
            cXmlElement.AppendChild(a_cXml.CreateTextNode(sSerial));
            cXmlGeneralNode.AppendChild(cXmlElement);
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailLicenseSerial,
                sSerial);
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailLicenseSerial,
                sSerial);

            string sReseller;
            string sStreet;
            string sZIP;
            string sCity;
            // Reseller name and address are looked up by report id, not by reseller id.
            m_cDbReport.GetResellerData(a_scReportId, out sReseller, out sStreet, out sZIP, out sCity);

            XmlElement cXmlResellerElement = a_cXml.CreateElement("reseller");
            cXmlGeneralNode.AppendChild(cXmlResellerElement);
            // Heading line without a value, so MailAppend writes only the label. The four address
            // lines below follow it, indented by four spaces.
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailProvider, null);
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailProvider, null);

            cXmlElement = a_cXml.CreateElement("name");
            cXmlResellerElement.AppendChild(cXmlElement);
            cXmlElement.AppendChild(a_cXml.CreateTextNode(sReseller));
            // Both bodies get identical reseller lines; an empty field leaves only the indented
            // label.
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailName, sReseller);
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailName, sReseller);

            cXmlElement = a_cXml.CreateElement("street");
            cXmlResellerElement.AppendChild(cXmlElement);
            cXmlElement.AppendChild(a_cXml.CreateTextNode(sStreet));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailStreet, sStreet);
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailStreet, sStreet);

            cXmlElement = a_cXml.CreateElement("zipcode");
            cXmlResellerElement.AppendChild(cXmlElement);
            cXmlElement.AppendChild(a_cXml.CreateTextNode(sZIP));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailZipCode, sZIP);
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailZipCode, sZIP);

            cXmlElement = a_cXml.CreateElement("city");
            cXmlResellerElement.AppendChild(cXmlElement);
            cXmlElement.AppendChild(a_cXml.CreateTextNode(sCity));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailCity, sCity);
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailCity, sCity);
        }

        /// <summary>
        /// Wenn von Datum dScLastExisting aus an Datum scTime Statistikdatensätze fehlen 
        /// oder fehlerhaft sind werden die Abrechnungen cData werden iterpoliert.
        /// </summary>
        /// <param name="cDataOfPeriod">Gesammelte Abrechnungsdaten des Abrechnungszeitraums.</param>
        /// <param name="cData">Abrechnungsdaten für einen Server-Client
        /// für einen Abrechnungszeitraum.</param>
        /// <param name="scLastExisting">Letztes Datum in Abrechnungszeitraum
        /// an dem Abrechnungsdaten vorhanden waren.</param>
        /// <param name="scTime">Datum nach <paramref name="scLastExisting"/>
        /// an dem wieder Abrechnungsdaten verfügbar sind.</param>
        private void Interpolate(ClientData.DataOfDay cDataOfPeriod, ClientData cData,
            DateTime scLastExisting, DateTime scTime)
        {
            // Daten am letzten Tag, an dem Abrechnungsdaten vorhanden waren
            ClientData.DataOfDay cDataOfDayFirst =
                (ClientData.DataOfDay)cData[scLastExisting];
            // Daten an dem aktuell wieder Abrechnungsdaten vorhanden sind
            ClientData.DataOfDay cDataOfDayCurr =
                (ClientData.DataOfDay)cData[scTime];

            // The item on the last good day before the gap, called "oldest" because it lies before
            // the gap.
            ClientData.DataOfDay.ItemData cItemOfDayOldest; // Verbrauch zum ersten Tag
            // The item of the same key on the first good day after the gap, or null if absent
            // there.
            ClientData.DataOfDay.ItemData cItemOfDayCurr;   // mein Verbrauch

            // Days between the last good day and the next good one. Example: a good day followed
            // by the next good day four days later gives Days = 4, meaning 3 missing days.
            TimeSpan cTimeSpan = scTime.Subtract(scLastExisting);
            // Missing days = Days - 1, then halved. In the example 3 / 2 = 1.5, so (oldest +
            // current) × 1.5 equals the average of both ends × 3 missing days.
            decimal scCount = (uint)(cTimeSpan.Days - 1);
            scCount /= 2.0m;
            // Covers every key present before the gap; keys found only after the gap are handled
            // by the second loop.
            foreach (DictionaryEntry cEntry in cDataOfDayFirst)
            {
                cItemOfDayOldest = (ClientData.DataOfDay.ItemData)cEntry.Value;
                cItemOfDayCurr = (ClientData.DataOfDay.ItemData)cDataOfDayCurr[cEntry.Key];
                // A position that exists only before the gap is counted as if it were 0
                // afterwards. Amount 10 with 3 missing days adds 10 × 1.5 = 15.
                if (cItemOfDayCurr == null)
                {
                    cDataOfPeriod.Sum(cItemOfDayOldest.m_sType, cItemOfDayOldest.m_sName,
                        cItemOfDayOldest.m_scAmount * scCount, cItemOfDayOldest.m_sId);
                }
                else
                {
                    // Present on both sides: adds the averaged value for every missing day.
                    // Example: 10 and 20 with 3 missing days gives 30 × 1.5 = 45.
                    cDataOfPeriod.Sum(cItemOfDayCurr.m_sType, cItemOfDayCurr.m_sName,
                        (cItemOfDayCurr.m_scAmount + cItemOfDayOldest.m_scAmount) * scCount,
                        cItemOfDayOldest.m_sId);
                }
            }

            // Elemente, die nur am aktuellen Tag vorhanden sind
            foreach (DictionaryEntry cEntry in cDataOfDayCurr)
            {
                // Skips keys already handled in the first loop, so no position is added twice.
                if (cDataOfDayFirst[cEntry.Key] == null)
                {
                    cItemOfDayCurr = (ClientData.DataOfDay.ItemData)cEntry.Value;
                    // A position that exists only after the gap is likewise treated as 0 before
                    // it, giving amount × half the missing days.
                    cDataOfPeriod.Sum(cItemOfDayCurr.m_sType, cItemOfDayCurr.m_sName,
                        cItemOfDayCurr.m_scAmount * scCount, cItemOfDayCurr.m_sId);
                }
            }
        }

        /// <summary>
        /// Prüft ob an a_scDay Abrechnungsdaten im DB-Datensatz
        /// oder als fehlerhaft markiert sind.
        /// </summary>
        /// <param name="a_cClientData">Liste aller Reporting-Datensätze zu allen Abrechnungspositionen aller Clients.</param>
        /// <param name="a_scDay">Abrechungstag den es zu prüfen gilt.</param>
        /// <returns>Abrechnung an <paramref name="a_scDay"/> fehlt oder fehlerhaft.<para/>
        /// <b>true:</b> Daten streiken.<br/>
        /// <b>false:</b> Daten nicht bestreikt.
        /// </returns>
        private bool MissingOrFailed(ClientData a_cClientData, DateTime a_scDay)
        {
            // Keys are DateTime values compared by ticks, so only midnight .Date values match,
            // which is what every caller passes.
            if (a_cClientData.Contains(a_scDay))
            {
                // at most one element in the hashtable indicates failure
                if (((ClientData.DataOfDay)a_cClientData[a_scDay]).ContainsKey("FAILED"))
                {
                    // A day that has the "FAILED" key counts as failed even when it also holds
                    // good rows.
                    return true;
                }
            }
            else
            {
                // missing?
                return true;
            }

            // The day exists and has no failure marker, so its rows can be summed directly.
            return false;
        }

        /// <summary>
        /// Nimmt die gesammelten Abrechnungsdaten aus <paramref name="a_cClientData"/>
        /// und fügt sie zusammen in den Report in <paramref name="a_cXml"/>
        /// und <paramref name="a_sMailBody"/> ein.
        /// </summary>
        /// <param name="a_cClientData">Abrechnungsdaten für einen Server-Client
        /// für einen Abrechnungszeitraum.</param>
        /// <param name="a_cXml">In diesen XML-Baum wird XML-Report eingefügt.</param>
        /// <param name="a_sMailBody">Als Report-Teil wird für diesen Server-Client
        /// der Mail-Report generiert.</param>
        /// <param name="a_scPeriodStart">Abrechnungszeitraum Beginn.</param>
        /// <param name="a_scPeriodEnd">Abrechnungszeitraum Ende.</param>
        /// <param name="a_cItemSums">Gesamtsumme der Abrechnung im Abrechungszeitraum.</param>
        /// <param name="cFeatureNames">Feature Name Hashtable Key: Guid, Value: Name.</param>
        /// <returns>true: Daten plausibel.<br/>false: Vorzeitiger Abbruch da Daten nicht zusammengeführt werden konnten.</returns>
        private bool CollectedDataOfClient(ClientData a_cClientData,
            XmlDocument a_cXml, StringBuilder a_sMailBody,
            DateTime a_scPeriodStart, DateTime a_scPeriodEnd,
            Hashtable a_cItemSums, Hashtable cFeatureNames)
        {
            // Traces the client name before the period is clamped below.
            ms_cTrace.TraceVerbose("CollectedDataOfClient",
                "(" + a_cClientData.m_sClient + ").");

            // Reused first for the leading gap, then for the trailing gap, and later for snapshot
            // counts.
            uint uCount;

            // collected data in one day for one client
            ClientData.DataOfDay cDataOfPeriod = new ClientData.DataOfDay();
            // individual account item
            ClientData.DataOfDay.ItemData cItem;

            // first server access for the client has to be within reporting
            // period in order to get useful results
            if (a_scPeriodStart < a_cClientData.m_scFirstClientAccess)
            {
                // The period may only start once the client has been accessed; earlier days carry
                // no usable data.
                ms_cTrace.TraceInfo("CollectedDataOfClient",
                    "Moving report start time from "
                    + a_scPeriodStart.ToString(m_csTraceDateTimeFormat)
                    + " to " + a_cClientData.m_scFirstClientAccess.ToString(m_csTraceDateTimeFormat)
                    + " for " + a_cClientData.m_sClient
                    + " because this is the first time the client was accessed.");
                // Only this client's copy of the period changes; the caller's values stay as they
                // were for the next client.
                a_scPeriodStart = a_cClientData.m_scFirstClientAccess;
            }

            // end of reporting period in the future?
            DateTime cNow = DateTime.UtcNow;
            // An end in the future is clipped to now, so days that have not happened yet are not
            // counted as missing.
            if (a_scPeriodEnd > cNow)
            {
                ms_cTrace.TraceInfo("CollectedDataOfClient",
                    "Moving report end time from "
                    + a_scPeriodEnd.ToString(m_csTraceDateTimeFormat)
                    + " to " + cNow.ToString(m_csTraceDateTimeFormat)
                    + " for " + a_cClientData.m_sClient
                    + " because the period end lies in the future.");
                a_scPeriodEnd = cNow;
            }

            // client deactivation date
            if (a_scPeriodEnd.Date > a_cClientData.m_scClientDeactivationDate)
            {
                ms_cTrace.TraceInfo("CollectedDataOfClient",
                    "Moving report end time from "
                    + a_scPeriodEnd.ToString(m_csTraceDateTimeFormat)
                    + " to " + a_cClientData.m_scClientDeactivationDate.ToString(m_csTraceDateTimeFormat)
                    + " for " + a_cClientData.m_sClient
                    + " because of deactivation time of client.");
                // The clipped end is truncated to a date right below.
                a_scPeriodEnd = a_cClientData.m_scClientDeactivationDate;
            }

            // Both bounds become midnight values, and the period is handled as an inclusive range
            // of whole days.
            a_scPeriodStart = a_scPeriodStart.Date;
            a_scPeriodEnd = a_scPeriodEnd.Date;

            // number of nominal statistic snapshots of a server for this period
            if (!a_cClientData.Contains(a_scPeriodStart.Date))
            {
                // Moves forward to the first day that has any entry at all, including failure-only
                // days. It stops at the end day even if that day has no entry.
                DateTime tmp = a_scPeriodStart;
                for (; tmp < a_scPeriodEnd && !a_cClientData.Contains(tmp); tmp = tmp.AddDays(1))
                {
                    ms_cTrace.TraceVerbose("CollectedDataOfClient",
                        "No snapshot for " + tmp.ToString(m_csDateFormat));
                }
                ms_cTrace.TraceInfo("CollectedDataOfClient",
                    "Moving report start time from " + a_scPeriodStart.ToString(m_csDateFormat)
                    + " to " + tmp.ToString(m_csDateFormat)
                    + " for " + a_cClientData.m_sClient
                    + " because for the time before no accounting data exists.");
                // The moved start replaces the first-access start for this client's remaining
                // steps.
                a_scPeriodStart = tmp;
            }

            // Start can pass end, for example when first access lies after the deactivation date.
            // Nothing is then written for this client, but the caller still adds its missed count
            // and has already counted it as a server.
            if( a_scPeriodEnd < a_scPeriodStart)
            {
                ms_cTrace.TraceError( "CollectedDataOfClient", "Report period empty: "
                    + a_scPeriodEnd.ToString(m_csDateFormat)
                    + " < " + a_scPeriodStart.ToString(m_csDateFormat)
                    + " for " + a_cClientData.m_sClient);
                return false;
            }

            ms_cTrace.TraceInfo("CollectedDataOfClient", "Report period for " + a_cClientData.m_sClient
                + ": " + a_scPeriodStart.ToString(m_csDateFormat) + " to "
                + a_scPeriodEnd.ToString(m_csDateFormat) + " (inclusive)");
            // Nominal snapshots are the number of distinct day keys held for the client,
            // failure-marked days included, whether or not they fall inside the clamped period.
            a_cClientData.m_uNominalSnapshots = (uint)a_cClientData.Count;
            ms_cTrace.TraceInfo("CollectedDataOfClient",
                "Nominal snapshots: " + a_cClientData.m_uNominalSnapshots);

            // The count is compared with the inclusive day span; a ten-day period with 8 keyed
            // days is only traced as an error, and processing continues.
            if ((long)a_cClientData.m_uNominalSnapshots 
                !=(a_scPeriodEnd - a_scPeriodStart).Days + 1)
            {
                ms_cTrace.TraceError("CollectedDataOfClient",
                    "DB contains " + a_cClientData.Count + " snapshots (existing + missing). Should be "
                    + ((a_scPeriodEnd - a_scPeriodStart).Days + 1) + ".");
            }

            // Both bounds are moved inwards below until each lands on a good day.
            DateTime scFirstAccess = a_scPeriodStart;
            DateTime scLastAccess = a_scPeriodEnd;

            // want data from the first day in period !!! 
            // Tage am Anfang des Abrechnungszeitraums fehlen
            if (MissingOrFailed(a_cClientData, scFirstAccess))
            {
                ms_cTrace.TraceVerbose("CollectedDataOfClient",
                    "Missing snapshots at start of reporting period:");
                // find first day with data
                uCount = 0;
                // Walks forward from the period start, counting each missing or failed day.
                // Example: the first two days missing gives uCount = 2, and scFirstAccess ends on
                // the third day.
                while ((scFirstAccess <= a_scPeriodEnd)
                   && MissingOrFailed(a_cClientData, scFirstAccess))
                {
                    // Separates a failed day from an absent day only for the trace output.
                    if (a_cClientData.Contains(scFirstAccess))
                    {
                        ms_cTrace.TraceVerbose("CollectedDataOfClient",
                          "Failed snapshot for " + scFirstAccess.ToString(m_csDateFormat));
                    }
                    else
                    {
                        ms_cTrace.TraceVerbose("CollectedDataOfClient",
                          "No snapshot for " + scFirstAccess.ToString(m_csDateFormat));
                    }
                    scFirstAccess = scFirstAccess.AddDays(1);
                    uCount++;
                }

                // Every day in the period is missing or failed, so the client cannot be reported.
                if (scFirstAccess > a_scPeriodEnd)
                {
                    ms_cTrace.TraceError("CollectedDataOfClient",
                      "No snapshots for server " + a_cClientData.m_sClient
                        + " within reporting period from "
                        + a_scPeriodStart.ToString(m_csDateFormat) + " to "
                        + a_scPeriodEnd.ToString(m_csDateFormat));
                    return false;
                }

                // Abrechnungsdaten fehlen; verwende vergangene Werte
                ms_cTrace.TraceInfo("CollectedDataOfClient",
                  "Missing snapshots at begin of reporting period for server " + a_cClientData.m_sClient + ": " + uCount);

                // update report missing snapshots
                a_cClientData.m_uMissedSnapshots += uCount;

                // update with first available period
                foreach (DictionaryEntry cEntry
                    in (ClientData.DataOfDay)a_cClientData[scFirstAccess])
                {
                    cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                    // The leading gap is filled by copying the first good day's amounts once per
                    // missing day. User = 10 with 2 missing days adds 20. The good day itself is
                    // added again by the main loop below.
                    cDataOfPeriod.Sum(cItem.m_sType, cItem.m_sName,
                        cItem.m_scAmount * (uint)uCount, cItem.m_sId);
                }
            }

            // want data until the last day in period
            if (MissingOrFailed(a_cClientData, scLastAccess))
            {
                ms_cTrace.TraceVerbose("CollectedDataOfClient",
                  "Missing snapshots at end of reporting period:");
                // find first day with data
                uCount = 0;
                // Walks back from the end day but never past scFirstAccess, which is already known
                // to be a good day.
                while ((scLastAccess > scFirstAccess)
                   && MissingOrFailed(a_cClientData, scLastAccess))
                {
                    if (a_cClientData.Contains(scLastAccess))
                    {
                        ms_cTrace.TraceVerbose("CollectedDataOfClient",
                          "Failed snapshot for " + scLastAccess.ToString(m_csDateFormat));
                    }
                    else
                    {
                        ms_cTrace.TraceVerbose("CollectedDataOfClient",
                          "No snapshot for " + scLastAccess.ToString(m_csDateFormat));
                    }
                    // Each step back counts one more missing or failed day at the end of the
                    // period.
                    scLastAccess = scLastAccess.AddDays(-1);
                    uCount++;
                }

                ms_cTrace.TraceInfo("CollectedDataOfClient",
                  "Missing snapshots at end of reporting period for server " + a_cClientData.m_sClient + ": " + uCount);

                // update report missing snapshots
                a_cClientData.m_uMissedSnapshots += uCount;

                // update with last available period
                foreach (DictionaryEntry cEntry
                    in (ClientData.DataOfDay)a_cClientData[scLastAccess])
                {
                    cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                    // The trailing gap is filled with the last good day's amounts times the number
                    // of missing days. Amount 4 with 3 trailing days adds 12.
                    cDataOfPeriod.Sum(cItem.m_sType, cItem.m_sName,
                        cItem.m_scAmount * (uint)uCount, cItem.m_sId);
                }
            }

            // update with interpolated snapshots
            DateTime scDayS = scFirstAccess;
            // scDayS holds the most recent good day and scDayT walks through the period; only gaps
            // strictly between good days are interpolated.
            DateTime scDayT = scFirstAccess;

            // Runs up to scLastAccess inclusive, which is a good day, so every inner gap ends on a
            // good day.
            while ((scDayT <= scLastAccess))
            {
                if (MissingOrFailed(a_cClientData, scDayT))
                {
                    // Skips to the next good day. scLastAccess is good, so this inner loop always
                    // stops within the range.
                    while (MissingOrFailed(a_cClientData, scDayT))
                    {
                        if (a_cClientData.Contains(scDayT))
                        {
                            ms_cTrace.TraceVerbose("CollectedDataOfClient",
                              "Failed snapshot for " + scDayT.ToString(m_csDateFormat));
                        }
                        else
                        {
                            ms_cTrace.TraceVerbose("CollectedDataOfClient",
                              "No snapshot for " + scDayT.ToString(m_csDateFormat));
                        }
                        scDayT = scDayT.AddDays(1);
                    }
                    // Counts the days strictly between the two good days. A good day 3 and the
                    // next good day 6 add 2 missing days (4 and 5).
                    a_cClientData.m_uMissedSnapshots += (uint)(scDayT.Subtract(scDayS).Days - 1);
                    ms_cTrace.TraceInfo("CollectedDataOfClient",
                        "Missing snapshots for server " + a_cClientData.m_sClient
                        + " between (excluding) " + scDayS.ToString(m_csDateFormat)
                        + " and " + scDayT.ToString(m_csDateFormat));
                    // Fills the gap with averaged amounts from both neighbouring good days.
                    Interpolate(cDataOfPeriod, a_cClientData, scDayS, scDayT);
                    // scDayT is not advanced here, so the next pass of the outer loop takes the
                    // "good day" branch and adds scDayT's own rows.
                    scDayS = scDayT;
                }
                else
                {
                    // A good day's rows are added unchanged into the period totals.
                    ms_cTrace.TraceVerbose("CollectedDataOfClient",
                        "Adding snapshot " + scDayT.ToString(m_csDateFormat)
                        + " for server " + a_cClientData.m_sClient);
                    foreach (DictionaryEntry cEntry
                        in (ClientData.DataOfDay)a_cClientData[scDayT])
                    {
                        cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                        cDataOfPeriod.Sum(cItem.m_sType, cItem.m_sName,
                            cItem.m_scAmount, cItem.m_sId);
                    }
                    // Remembers the good day as the left edge of any gap that follows.
                    scDayS = scDayT;
                    scDayT = scDayT.AddDays(1);
                }
            }

            // server attributes
            XmlElement cXmlServerElement = a_cXml.CreateElement("server");
            XmlAttribute cXmlServerAttribute = a_cXml.CreateAttribute("name");
            cXmlServerAttribute.Value = a_cClientData.m_sClient;
            cXmlServerElement.Attributes.Append(cXmlServerAttribute);
            a_cXml.DocumentElement.AppendChild(cXmlServerElement);

            // empty line
            a_sMailBody.Append(m_csEol);
            // server
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailServerText, a_cClientData.m_sClient);

            // nominal snapshots
            XmlElement cXmlElementNominalSnapshots = a_cXml.CreateElement("nominal-snapshots");
            cXmlServerElement.AppendChild(cXmlElementNominalSnapshots);
            // The day count taken above, not the length of the clamped period.
            uCount = a_cClientData.m_uNominalSnapshots;
            string sValue = uCount.ToString();
            cXmlElementNominalSnapshots.AppendChild(a_cXml.CreateTextNode(sValue));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailNominalSnapshots, sValue);

            // missed snapshots
            XmlElement cXmlElementMissedSnapshots = a_cXml.CreateElement("missed-snapshots");
            cXmlServerElement.AppendChild(cXmlElementMissedSnapshots);
            // The sum of leading, trailing and inner gaps counted above.
            uCount = a_cClientData.m_uMissedSnapshots;
            string sMissed = uCount.ToString();
            cXmlElementMissedSnapshots.AppendChild(a_cXml.CreateTextNode(sMissed));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailMissedSnapshots, sMissed);

            // client id (IP-Pbx-Server)
            XmlElement cXmlElementClientId = a_cXml.CreateElement("client-id");
            cXmlServerElement.AppendChild(cXmlElementClientId);
            // The client Guid in its default string form.
            String sClientId = a_cClientData.m_cClient.ToString();
            cXmlElementClientId.AppendChild(a_cXml.CreateTextNode(sClientId));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailClientId, sClientId);

            // first client access
            XmlElement cXmlFirstClientAccess = a_cXml.CreateElement("first-access");
            cXmlServerElement.AppendChild(cXmlFirstClientAccess);
            // The XML carries only the date of first access; the mail uses the longer date format.
            string sAccess = a_cClientData.m_scFirstClientAccess.Date.ToString(m_csDateFormat);
            cXmlFirstClientAccess.AppendChild(a_cXml.CreateTextNode(sAccess));
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailFirstClientAccess,
                a_cClientData.m_scFirstClientAccess.Date.ToString(m_csMailBodyDateFormat));

            // client deactivation date
            if (a_cClientData.m_scClientDeactivationDate < SqlDateTime.MaxValue)
            {
                XmlElement cXmlDeactivationDate = a_cXml.CreateElement("deactivation-date");
                cXmlServerElement.AppendChild(cXmlDeactivationDate);
                string sDeactivationDate = a_cClientData.m_scClientDeactivationDate.ToString(m_csDateFormat);
                cXmlDeactivationDate.AppendChild(a_cXml.CreateTextNode(sDeactivationDate));
                MailAppend(a_sMailBody, "    " +
                    Properties.Settings.Default.MailDeactivationDate,
                    a_cClientData.m_scClientDeactivationDate.ToString(m_csMailBodyDateFormat));
            }

            // Client-Checks
            XmlElement cXmlClientChecks = a_cXml.CreateElement("client-checks");
            cXmlServerElement.AppendChild(cXmlClientChecks);
            // The summed access count that CreateMainXmlElements copied into m_uClientCheck; 0 if
            // no check rows were found.
            string sCheck = a_cClientData.m_uClientCheck.ToString();
            cXmlClientChecks.AppendChild(a_cXml.CreateTextNode(sCheck));
            MailAppend(a_sMailBody, "    " + Properties.Settings.Default.MailClientChecks, sCheck);

            // CR 322:
            //                   <profile name=" " id=" ">

            // profiles
            foreach (DictionaryEntry cEntry in cDataOfPeriod)
            {
                // Three passes over the same table put profiles, then features, then items into
                // the output. Order within each pass follows Hashtable enumeration.
                cItem = ((ClientData.DataOfDay.ItemData)cEntry.Value);
                if (cItem.m_sType == "profile")
                {
                    // Keeps only the hash rows whose FeatureProfile equals this profile's name; an
                    // unset collection gives an empty list.
                    ICollection<ReportingDataAdapter.IxtenexGetFeatureProfileHashesReturnModel> fprofileHashValues =
                        a_cClientData.FeatureProfileHashValues != null ?
                        a_cClientData.FeatureProfileHashValues
                        .Where(x => x.FeatureProfile == cItem.m_sName).ToList() :
                        new List<ReportingDataAdapter.IxtenexGetFeatureProfileHashesReturnModel>();
                    // Mail line "label 'name':\tamount" followed by "(Hash: h, Days: n)" entries
                    // joined with commas; nothing is added after the amount when there are no
                    // hashes.
                    MailAppend(a_sMailBody, "    " + Properties.Settings.Default.MailFeatureProfile + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat) + " " + 
                        string.Join(",", fprofileHashValues.Select(x => string.Format("(Hash: {0}, Days: {1})", x.Value, x.NumDays))));

                    // The profile element comes first, then a separate <profilehashes> sibling
                    // holding one <hashdays> child per hash.
                    AddToXml(a_cXml, cXmlServerElement, cItem);
                    if (fprofileHashValues.Count > 0)
                    {
                        XmlAttribute fprofileAttribute = a_cXml.CreateAttribute("name");
                        fprofileAttribute.Value = cItem.m_sName;
                        XmlElement fprofileHashesElement = a_cXml.CreateElement("profilehashes");
                        fprofileHashesElement.Attributes.Append(fprofileAttribute);

                        foreach (var fprofileHashValue in fprofileHashValues)
                        {
                            XmlAttribute hashAttribute = a_cXml.CreateAttribute("hash");
                            hashAttribute.Value = fprofileHashValue.Value;
                            XmlElement hashDaysElement = a_cXml.CreateElement("hashdays");
                            hashDaysElement.Attributes.Append(hashAttribute);
                            hashDaysElement.AppendChild(a_cXml.CreateTextNode(fprofileHashValue.NumDays.ToString()));
                            fprofileHashesElement.AppendChild(hashDaysElement);
                        }
                        cXmlServerElement.AppendChild(fprofileHashesElement);
                    }
                    // Adds the profile into the all-clients sums under the same type+name key.
                    AddToOverallSum(a_cItemSums, cEntry, cItem);
                }
            }

            // Feature Basic Functionality
            decimal nBasicFunctionality = 0;

            // features
            foreach (DictionaryEntry cEntry in cDataOfPeriod)
            {
                cItem = ((ClientData.DataOfDay.ItemData)cEntry.Value);
                if (cItem.m_sType == "feature")
                {
                    // get the value of feature basic functionality
                    if (cItem.m_sName != null && cItem.m_sName.Equals(
                        (string)cFeatureNames[FeatureListBase.SClFeatureBasicFunctionality]))
                    {
                        // Remembers this client's basic-functionality amount, matched by the
                        // feature name looked up from the FeatureListBase id. The items pass below
                        // needs it.
                        nBasicFunctionality = cItem.m_scAmount;
                    }
                    MailAppend(a_sMailBody, "    " + Properties.Settings.Default.MailFeature + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                    AddToXml(a_cXml, cXmlServerElement, cItem);
                    AddToOverallSum(a_cItemSums, cEntry, cItem);
                }
            }

            // items
            foreach (DictionaryEntry cEntry in cDataOfPeriod)
            {
                cItem = ((ClientData.DataOfDay.ItemData)cEntry.Value);
                if (cItem.m_sType == "item")
                {
                    // Item lines have no "Item" label; the trailing space ends up before the ":\t"
                    // separator.
                    MailAppend(a_sMailBody, "    " + cItem.m_sName + " ",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                    // Same element layout as features, with the element named "item".
                    AddToXml(a_cXml, cXmlServerElement, cItem);
                    AddToOverallSum(a_cItemSums, cEntry, cItem);

                    // this subtraction must only be done once for the accounting item "Users"
                    if (cItem.m_sName.Equals(AccountingPositionType.User.ToString()))
                    {
                        // Mail-only line: Users minus basic functionality. This relies on the
                        // features pass running first; Users 100 and basic 30 prints 70.00, and
                        // without that feature nothing is subtracted.
                        MailAppend(a_sMailBody,
                            "    " + cItem.m_sName + " without basic functionality",
                            (cItem.m_scAmount - nBasicFunctionality).ToString(m_csAmountFormat));
                    }
                }
            }

            // Only reached when at least one good day existed in the clamped period.
            return true;
        }

        /// <summary>
        /// Writes one position as an element named after its type, for example &lt;feature name="X"
        /// id="..."&gt;12.50&lt;/feature&gt;. "F2" rounds the amount to two decimals, and the id
        /// attribute is left out when null or empty.
        /// </summary>
        private void AddToXml(XmlDocument a_cXml, XmlElement a_cXmlElement, ClientData.DataOfDay.ItemData a_cData)
        {
            XmlAttribute cAttrName = a_cXml.CreateAttribute("name");
            cAttrName.Value = a_cData.m_sName;
            XmlElement cItemElement = a_cXml.CreateElement(a_cData.m_sType);
            cItemElement.Attributes.Append(cAttrName);
            cItemElement.AppendChild(a_cXml.CreateTextNode(a_cData.m_scAmount.ToString(m_csAmountFormat)));
            if (!String.IsNullOrEmpty(a_cData.m_sId))
            {
                XmlAttribute cAttrId = a_cXml.CreateAttribute("id");
                cAttrId.Value = a_cData.m_sId;
                cItemElement.Attributes.Append(cAttrId);
            }
            a_cXmlElement.AppendChild(cItemElement);
        }

        /// <summary>
        /// Keeps all-clients totals keyed by type+name. The first occurrence is stored as a new
        /// ItemData copy, so adding later clients never changes the per-client object. Client 1
        /// with User 5 and client 2 with User 7 give a total of 12.
        /// </summary>
        private void AddToOverallSum(Hashtable a_cItemSums,
            DictionaryEntry a_cDictionaryEntry, ClientData.DataOfDay.ItemData a_cData)
        {
            Object oValue = a_cItemSums[(string)a_cDictionaryEntry.Key];
            if (oValue == null)
            {
                a_cItemSums[(string)a_cDictionaryEntry.Key] =
                    new ClientData.DataOfDay.ItemData(a_cData.m_sType,
                    a_cData.m_sName, a_cData.m_scAmount, a_cData.m_sId);
            }
            else
            {
                ((ClientData.DataOfDay.ItemData)oValue).m_scAmount += a_cData.m_scAmount;
            }
        }

        /// <summary>
        /// Reads three result sets in a fixed order: failed snapshots, client checks, then all
        /// accounting rows. It builds one &lt;server&gt; section per client and finally the
        /// &lt;sums&gt; footer. Rows for a client must arrive next to each other, because a change
        /// of Client id ends the previous client's collection.
        /// </summary>
        private void  CreateMainXmlElements(
            XmlDocument a_cXml, StringBuilder a_sMailBody, StringBuilder a_sMailBodyVelvodex,
            Guid a_scReportId)
        {
            // Only the report id is traced; the feature, item and client lookup tables are loaded
            // below.
            ms_cTrace.TraceVerbose("CreateMainXmlElements",
                "(XMLDoc, MailBody, " + a_scReportId.ToString() + ")");

            // Get objects names of features from database
            Hashtable cFeatureNames = m_cDbReport.FeatureNames();

            // Get objects names of accounting items from database
            Hashtable cAccountingItemNames = m_cDbReport.AccountingItemNames();

            // get IP-Pbx policy server names and first access timestamps
            Hashtable cClientInfos = m_cDbReport.ClientInfos();


            // make time independend from culture setting
            CultureInfo cCI = new CultureInfo("en-GB", false);
            // Sets the thread culture again, since amounts and dates below are formatted through
            // it.
            Thread.CurrentThread.CurrentCulture = cCI;

            // Holds the overall basic-functionality total for the footer's Users line.
            decimal nBasicFunctionality = (decimal)0;

            DateTime scPeriodStart, scPeriodEnd;
            // The period stored with the report, which every client is clamped against in
            // CollectedDataOfClient.
            m_cDbReport.GetReportPeriod(a_scReportId, out scPeriodStart, out scPeriodEnd);

            // find next server S with new accounting data
            // search accounting data of this period for entries of S
            Guid cIpPbxClientId = Guid.Empty;
            Guid cAccountingClientId;
            short nAccountingItemType;
            Guid cAccountingFeatureId;
            decimal nAccountingAmount;
            string sAccountingFeatureProfile;
            // All-clients totals, filled by AddToOverallSum and read when the footer is written.
            Hashtable cItemSums = new Hashtable();
            // One instance reused for every client and reset with Clear when the client changes.
            ClientData cClientData = new ClientData();
            // Total missed snapshots over all clients, for the footer.
            uint uSumMissedSnapshots = 0;
            // number of servers with accounting data
            uint uSumServersWithData = 0;

            // collect failed records
            Hashtable cFailedRecords = new Hashtable();

            // Only Client and Time are read, so a failure is noted per client and per day.
            SqlDataReader failedRecordsSqlReader = m_cDbReport.AccountingDataReaderRawForFailedAccounting(a_scReportId);
            try
            {
                // Column ordinals are looked up once, before the loop.
                int iClientId = failedRecordsSqlReader.GetOrdinal("Client");
                int iAccountingTime = failedRecordsSqlReader.GetOrdinal("Time");

                while (failedRecordsSqlReader.Read())
                {
                    // A row without a client cannot be assigned and is only traced.
                    if (failedRecordsSqlReader.IsDBNull(iClientId))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'ClientID' is NUL.");
                        continue;
                    }
                    // client id
                    cAccountingClientId = failedRecordsSqlReader.GetGuid(iClientId);

                    if (failedRecordsSqlReader.IsDBNull(iAccountingTime))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'AccountingTime' is NUL.");
                        continue;
                    }
                    // accounting time
                    DateTime scAccountingTime =
                        DateTime.SpecifyKind(
                        failedRecordsSqlReader.GetDateTime(iAccountingTime),
                        DateTimeKind.Utc);

                    // Created on first sight of a client id. Only the day keys matter later, so
                    // repeated failures on one day simply add 0 to the same entry.
                    if (cFailedRecords[cAccountingClientId] == null)
                    {
                        cFailedRecords[cAccountingClientId] = new ClientData();
                    }

                    ((ClientData)cFailedRecords[cAccountingClientId]).Add(scAccountingTime.Date, "", "", 0, null);
                }
            }
            catch (System.Exception e)
            {
                ms_cTrace.TraceError("CreateMainXmlElements",
                    "CreateMainXmlElements() failed (reading failed accounting). Exception: " + e.Message);
                // Adds the full exception to the trace before rethrowing.
                ms_cTrace.TraceException(e, true);
                throw;
            }
            finally
            {
                // clean up before leaving method
                failedRecordsSqlReader.Close();
                // In finally, so the reader and the DMReport connection are closed on every path
                // before the next reader is opened.
                m_cDbReport.SqlConnectionClose();
            }

            // init hashtable with client checks
            Hashtable cClientChecks = new Hashtable();
            // get accounting snapshots with client checks
            SqlDataReader cClientChecksReader =
                m_cDbReport.AccountingDataReaderRawForClientChecks(a_scReportId);
            try
            {
                // Per-row access counts come from the "ClientAccess" column, read as Int16.
                int iClientId = cClientChecksReader.GetOrdinal("Client");
                int iClientChecks = cClientChecksReader.GetOrdinal("ClientAccess");

                while (cClientChecksReader.Read())
                {
                    // Rows without a client id are traced and skipped.
                    if (cClientChecksReader.IsDBNull(iClientId))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'ClientID' is NUL.");
                        continue;
                    }
                    // client id
                    cAccountingClientId = cClientChecksReader.GetGuid(iClientId);

                    // Null counts are traced and skipped instead of being added as 0.
                    if (cClientChecksReader.IsDBNull(iClientChecks))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'ClientCheck' is NUL.");
                        continue;
                    }

                    // client name
                    if (cClientChecks.ContainsKey(cAccountingClientId))
                    {
                        // Adds up each client's rows as an int; rows 2, 5 and 1 give 8.
                        cClientChecks[cAccountingClientId] =
                            cClientChecksReader.GetInt16(iClientChecks) +
                            (int)cClientChecks[cAccountingClientId];
                    }
                    else
                    {
                        // First row for a client stores its count boxed as int, which the unboxing
                        // casts later rely on.
                        cClientChecks[cAccountingClientId] =
                            (int)cClientChecksReader.GetInt16(iClientChecks);
                    }
                }
            }
            catch (System.Exception e)
            {
                ms_cTrace.TraceError("CreateMainXmlElements",
                    "CreateMainXmlElements() failed (reading client checks). Exception: " + e.Message);
                throw;
            }
            finally
            {
                // clean up before leaving method
                cClientChecksReader.Close();
                m_cDbReport.SqlConnectionClose();
            }

            // get accounting snapshots
            SqlDataReader cAccountingDataReader =
                m_cDbReport.AccountingDataReaderRaw(a_scReportId);
            try
            {
                // Ordinals for every accounting column are fetched once.
                int iClientId = cAccountingDataReader.GetOrdinal("Client");
                int iAccountingTime = cAccountingDataReader.GetOrdinal("Time");
                int iAccountingItemType = cAccountingDataReader.GetOrdinal("ItemType");
                int iAccountingFeatureId = cAccountingDataReader.GetOrdinal("Feature");
                int iAccountingAmount = cAccountingDataReader.GetOrdinal("Amount");
                int iAccountingFeatureProfile = cAccountingDataReader.GetOrdinal("FProfile");
                int iAccountingFailed = cAccountingDataReader.GetOrdinal("Status");

                String sType = null;
                string sValue;
                // Empty means no client has been seen yet. The first row therefore always takes
                // the client-change branch.
                cIpPbxClientId = Guid.Empty;

                while (cAccountingDataReader.Read())
                {
                    // Reset so one row's type never leaks into the next.
                    sType = null;

                    // Skipped before the client-change test, so a null client neither closes nor
                    // opens a client section.
                    if (cAccountingDataReader.IsDBNull(iClientId))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'ClientID' is NUL.");
                        continue;
                    }
                    // client id
                    cAccountingClientId = cAccountingDataReader.GetGuid(iClientId);

                    // one server done, calculate totals over accounting data of period
                    if (cIpPbxClientId != cAccountingClientId)
                    {
                        // this row detects a new client

                        if (cClientData.m_cClient != Guid.Empty)
                        {
                            // current client has failures
                            if (cFailedRecords[cIpPbxClientId] != null)
                            {
                                // mark current client data with failure for each failed date
                                foreach (DateTime scDate
                                    in ((Hashtable)cFailedRecords[cIpPbxClientId]).Keys)
                                {
                                    // Failure marks are added only when the client's rows end,
                                    // under the key "FAILED". A day with good rows and a failure
                                    // mark counts as failed in MissingOrFailed.
                                    cClientData.Add(scDate.Date, "FAILED", "", 0);
                                    ms_cTrace.TraceVerbose("CreateMainXmlElements", "+ " + scDate.Date.ToString(m_csDateFormat) + " marked as 'FAILED'");
                                }
                            }

                            // transfer client check value into client data
                            if (cClientChecks.ContainsKey(cIpPbxClientId))
                            {
                                // Unboxes the summed int and converts it to uint.
                                cClientData.m_uClientCheck = (uint)(int)cClientChecks[cIpPbxClientId];
                            }

                            // summarize the accounting for one client (known)
                            CollectedDataOfClient(cClientData, a_cXml, a_sMailBody,
                               scPeriodStart, scPeriodEnd, cItemSums, cFeatureNames);
                        }

                        // count missing snapshots for report footer
                        uSumMissedSnapshots += cClientData.m_uMissedSnapshots;

                        // create feature profile hash values object
                        ReportingDataAdapter reportingDataAdapter
                            = new ReportingDataAdapter();

                        // new instance of ClientData
                        cClientData.Clear();

                        // Assigned after Clear, because Clear empties the collection it finds.
                        cClientData.FeatureProfileHashValues
                            = reportingDataAdapter.GetFeatureProfileHashes
                            (a_scReportId, cAccountingClientId);
                        cClientData.m_cClient = cAccountingClientId;
                        // A client id missing from cClientInfos makes this line throw, which
                        // aborts the whole report through the catch below.
                        cClientData.m_sClient = ((DMReport.ClientInfo)cClientInfos[cAccountingClientId]).m_sServer;
                        cClientData.m_scFirstClientAccess =
                            ((DMReport.ClientInfo)cClientInfos[cAccountingClientId]).m_scFirstAccess;
                        cClientData.m_scClientDeactivationDate =
                            ((DMReport.ClientInfo)cClientInfos[cAccountingClientId]).m_scDeactivationDate;

                        // for next loop
                        cIpPbxClientId = cAccountingClientId;

                        #region --- verbose output ---

                        // Marks the start of each client's rows in the verbose trace.
                        ms_cTrace.TraceVerbose("CreateMainXmlElements",
                          "==== Processing client "
                          + cClientData.m_sClient + " ====");

                        #endregion

                        // count responsible clients
                        uSumServersWithData += 1;
                    }

                    // The client-change handling above has already run when a row is skipped here.
                    if (cAccountingDataReader.IsDBNull(iAccountingTime))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'AccountingTime' is NUL.");
                        continue;
                    }
                    // accounting time
                    DateTime scAccountingTime =
                        DateTime.SpecifyKind(
                        cAccountingDataReader.GetDateTime(iAccountingTime),
                        DateTimeKind.Utc);

                    #region --- log Accounting ---


                    // Status decides between a good row and a failed one; a null status skips the
                    // row.
                    if (cAccountingDataReader.IsDBNull(iAccountingFailed))
                    {
                        ms_cTrace.TraceError("CreateMainXmlElements",
                            "Table 'Accounting', column 'Status' is NUL.");
                        continue;
                    }

                    // Any status other than Succeeded turns the row into a "FAILED" entry for its
                    // day.
                    if (cAccountingDataReader.GetInt16(iAccountingFailed)
                        == (int)DMReportLicensing.SnapshotStatus.Succeeded)
                    {
                        // A good row needs an item type, even though the profile and feature
                        // branches below do not use it.
                        if (cAccountingDataReader.IsDBNull(iAccountingItemType))
                        {
                            ms_cTrace.TraceError("CreateMainXmlElements",
                                "Table 'Accounting', column 'AccountingItemType' is NUL.");
                            continue;
                        }
                        // accounting item type
                        nAccountingItemType = cAccountingDataReader.GetInt16(iAccountingItemType);

                        // feature id
                        if (cAccountingDataReader.IsDBNull(iAccountingFeatureId))
                        {
                            // No feature means Guid.Empty, which the type decision below treats as
                            // "not a feature".
                            cAccountingFeatureId = Guid.Empty;
                        }
                        else
                        {
                            cAccountingFeatureId = cAccountingDataReader.GetGuid(iAccountingFeatureId);
                        }

                        // accounting feature profile
                        if (cAccountingDataReader.IsDBNull(iAccountingFeatureProfile))
                        {
                            sAccountingFeatureProfile = null;
                        }
                        else
                        {
                            // Profile name as stored; an empty string is treated like null below.
                            sAccountingFeatureProfile = cAccountingDataReader.GetString(iAccountingFeatureProfile);
                        }

                        // amount accounted for
                        if (cAccountingDataReader.IsDBNull(iAccountingAmount))
                        {
                            // A good row without an amount cannot be summed and is skipped.
                            ms_cTrace.TraceError("CreateMainXmlElements",
                                "Table 'Accounting', column 'Amount' is NUL.");
                            continue;
                        }
                        // Decimal keeps the sums exact before the final "F2" rounding.
                        nAccountingAmount = cAccountingDataReader.GetDecimal(iAccountingAmount);

                        #region --- determin object type and name---

                        // Precedence: a profile name wins over a feature id, which wins over an
                        // item type. A row with both a profile and a feature is counted as a
                        // profile.
                        if (sAccountingFeatureProfile != null
                            && sAccountingFeatureProfile.Length > 0)
                        {
                            sType = "profile";
                            sValue = sAccountingFeatureProfile;
                        }
                        else if (cAccountingFeatureId != Guid.Empty)
                        {
                            sType = "feature";
                            // The name comes from the feature lookup table; an id not in it leaves
                            // the name null.
                            sValue = (string)cFeatureNames[cAccountingFeatureId];
                        }
                        else if (nAccountingItemType >= 0)
                        {
                            sType = "item";
                            // A non-negative item type selects an accounting item name from the
                            // lookup table.
                            sValue = (string)cAccountingItemNames[nAccountingItemType];
                        }
                        else
                        {
                            // A row with none of the three is traced and skipped.
                            ms_cTrace.TraceError("CreateMainXmlElements",
                                "No accounting item, no feature, no feature profile.");
                            continue;
                        }

                        #endregion

                        // The verbose trace shows time, type, name and amount for each counted
                        // row.
                        ms_cTrace.TraceVerbose("CreateMainXmlElements",
                                "+ " + scAccountingTime.ToString("yyyy-MM-dd HH:mm:ssUTC ")
                                + sType + " '" + sValue
                                + "': " + nAccountingAmount.ToString("F"));
                    }
                    else
                    {
                        // Failed rows carry no name and amount 0, so their key is "FAILED" and
                        // they add nothing to the totals.
                        sType = "FAILED";
                        nAccountingItemType = 0;
                        cAccountingFeatureId = Guid.Empty;
                        sAccountingFeatureProfile = null;
                        sValue = "";
                        nAccountingAmount = 0;
                        ms_cTrace.TraceVerbose("CreateMainXmlElements",
                            "+ " + scAccountingTime.ToString("yyyy-MM-dd HH:mm:ssUTC ") 
                                + " FAILED #");
                    }

                    #endregion

                    #region --- put snapshot into cClientData structure ---
                    // Stored under the day, not the timestamp, so several snapshots on one day are
                    // summed. Only features keep their Guid as id.
                    cClientData.Add(scAccountingTime.Date, sType,
                        sValue, nAccountingAmount,
                        sType == "feature" ? cAccountingFeatureId.ToString() : null);
                    #endregion
                }
            }
            catch (System.Exception e)
            {
                // A failure while reading rows aborts the whole report; the finally block still
                // closes the reader.
                ms_cTrace.TraceError("CreateMainXmlElements",
                    "CreateMainXmlElements() failed. Exception: " + e.Message);
                throw;
            }
            finally
            {
                // clean up before leaving method
                cAccountingDataReader.Close();
                // Closes the third reader and the connection before the footer is built.
                m_cDbReport.SqlConnectionClose();
            }

            // summarize the accounting for the last client
            if (cClientData.m_cClient != Guid.Empty)
            {
                // current client has failures
                if (cFailedRecords[cIpPbxClientId] != null)
                {
                    // mark current client data with failure for each failed date
                    foreach (DateTime scDate
                        in ((Hashtable)cFailedRecords[cIpPbxClientId]).Keys)
                    {
                        // The last client never meets a client change inside the loop, so its
                        // failure marks are added here.
                        cClientData.Add(scDate.Date, "FAILED", "", 0);
                        ms_cTrace.TraceVerbose("CreateMainXmlElements", "+ " + scDate.Date.ToString(m_csDateFormat) + " marked as 'FAILED'");
                    }
                }
                // transfer client check value into client data
                if (cClientChecks.ContainsKey(cIpPbxClientId))
                {
                    // Same unboxing of the summed access count as in the loop.
                    cClientData.m_uClientCheck = (uint)(int)cClientChecks[cIpPbxClientId];
                }

                // Summarizes the last client, which the loop above never closes.
                CollectedDataOfClient(cClientData, a_cXml, a_sMailBody,
                   scPeriodStart, scPeriodEnd, cItemSums, cFeatureNames);

                // count missing snapshots for report footer
                uSumMissedSnapshots += cClientData.m_uMissedSnapshots;
            }

            #region -- add report footer ---

            // CR 322:
            //            <sums>
            //                <servers>
            //                <missed-snapshots>
            // add footers of total accountings

            XmlElement cXmlSumsElement = a_cXml.CreateElement("sums");
            // <sums> follows all <server> elements and is the element
            // CreateAndSendReportMailToVelvodex searches for by tag name.
            a_cXml.DocumentElement.AppendChild(cXmlSumsElement);

            // MailBody empty line 
            a_sMailBody.Append(m_csEol);
            // From here both bodies get the same totals; the per-server details above went only
            // into the provider body.
            MailAppend(a_sMailBody,
                Properties.Settings.Default.MailSums, null);

            // MailBodyVelvodex empty line 
            a_sMailBodyVelvodex.Append(m_csEol);
            MailAppend(a_sMailBodyVelvodex,
                Properties.Settings.Default.MailSums, null);

            // servers
            XmlElement cXmlElementServers = a_cXml.CreateElement("servers");
            // The number of distinct client runs seen, including clients for which
            // CollectedDataOfClient wrote nothing.
            cXmlElementServers.AppendChild(a_cXml.CreateTextNode(uSumServersWithData.ToString()));
            cXmlSumsElement.AppendChild(cXmlElementServers);
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailSumServers,
                uSumServersWithData.ToString());
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailSumServers,
                uSumServersWithData.ToString());

            // missed
            XmlElement cXmlElementMissedSnapshots = a_cXml.CreateElement("missed-snapshots");
            // The footer's missed count is the sum of every client's missed snapshots.
            cXmlElementMissedSnapshots.AppendChild(a_cXml.CreateTextNode(uSumMissedSnapshots.ToString()));
            cXmlSumsElement.AppendChild(cXmlElementMissedSnapshots);
            MailAppend(a_sMailBody, "    " +
                Properties.Settings.Default.MailSumMissedSnapshots,
                uSumMissedSnapshots.ToString());
            MailAppend(a_sMailBodyVelvodex, "    " +
                Properties.Settings.Default.MailSumMissedSnapshots,
                uSumMissedSnapshots.ToString());

            // profiles
            foreach (DictionaryEntry cEntry in cItemSums)
            {
                // The same profile, feature, item order as in the per-server sections, taken over
                // the all-clients totals.
                ClientData.DataOfDay.ItemData cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                if (cItem.m_sType == "profile")
                {
                    // Profile totals are appended under <sums>, where low ReportingDetail values
                    // later remove them from the server copy.
                    AddToXml(a_cXml, cXmlSumsElement, cItem);
                    MailAppend(a_sMailBody, "    " +
                        Properties.Settings.Default.MailFeatureProfile + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                    MailAppend(a_sMailBodyVelvodex, "    " +
                        Properties.Settings.Default.MailFeatureProfile + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                }
            }

            // features
            foreach (DictionaryEntry cEntry in cItemSums)
            {
                ClientData.DataOfDay.ItemData cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                if (cItem.m_sType == "feature")
                {
                    // get the value of feature basic functionality
                    if (cItem.m_sName != null && cItem.m_sName.Equals(
                        (string)cFeatureNames[FeatureListBase.SClFeatureBasicFunctionality]))
                    {
                        // Overall basic-functionality total, set before the items pass reads it.
                        nBasicFunctionality = cItem.m_scAmount;
                    }
                    // Feature totals keep the id of the first client that contributed them.
                    AddToXml(a_cXml, cXmlSumsElement, cItem);
                    MailAppend(a_sMailBody, "    " +
                        Properties.Settings.Default.MailFeature + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                    MailAppend(a_sMailBodyVelvodex, "    " +
                        Properties.Settings.Default.MailFeature + " '" + cItem.m_sName + "'",
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                }
            }

            // items
            foreach (DictionaryEntry cEntry in cItemSums)
            {
                ClientData.DataOfDay.ItemData cItem = (ClientData.DataOfDay.ItemData)cEntry.Value;
                if (cItem.m_sType == "item")
                {
                    AddToXml(a_cXml, cXmlSumsElement, cItem);
                    // Unlike the per-server item lines, these have no trailing space after the
                    // name.
                    MailAppend(a_sMailBody, "    " + cItem.m_sName,
                        cItem.m_scAmount.ToString(m_csAmountFormat));
                    MailAppend(a_sMailBodyVelvodex, "    " + cItem.m_sName,
                        cItem.m_scAmount.ToString(m_csAmountFormat));

                    // this subtraction must only be done once for the accounting item "Users"
                    if (cItem.m_sName.Equals(AccountingPositionType.User.ToString()))
                    {
                        // Users minus basic functionality across all clients, in both bodies; 250
                        // and 80 give 170.00.
                        MailAppend(a_sMailBody,
                            "    " + cItem.m_sName + " without basic functionality",
                            (cItem.m_scAmount - nBasicFunctionality).ToString(m_csAmountFormat));
                        MailAppend(a_sMailBodyVelvodex,
                            "    " + cItem.m_sName + " without basic functionality",
                            (cItem.m_scAmount - nBasicFunctionality).ToString(m_csAmountFormat));
                    }
                }
            }

            #endregion
        }

        #region --- EventLog ---

        /// <summary>
        /// Weist die Nachrichtenart <paramref name="a_eMessage"/> den 
        /// Parametern <paramref name="a_sParam"/>.
        /// </summary>
        /// <param name="a_eMessage">Nachrichtenart.</param>
        /// <param name="a_sParam">Parameter der Nachricht.</param>
        public void WriteEventLog(EventCategoryConfigDataStore.MessageIDs a_eMessage, string a_sParam)
        {
            // default error
            EventLogEntryType cEventLogEntryType = EventLogEntryType.Error;

            // decode message type from message id
            switch ((int)a_eMessage & 0x3000)
            {
                // The entry type comes from bits 0x3000 of the message id: 0x1000 gives Warning
                // and 0x2000 gives Information. 0x0000 and 0x3000 keep the Error default; for
                // example 0x2005 masks to 0x2000, which gives Information.
                case 0x1000:
                    cEventLogEntryType = EventLogEntryType.Warning;
                    break;
                case 0x2000:
                    cEventLogEntryType = EventLogEntryType.Information;
                    break;
            }

            // Every event from this helper is logged under the ConfigDataService source.
            SEventLog.Log(SEventLog.IpPbxService.ConfigDataService,
                cEventLogEntryType, a_eMessage, a_sParam);

        }

        #endregion

        #region --- XML Signature ---

        /// <summary>
        /// Loads XML from the stream and verifies its signature. Only malformed XML gives false
        /// here; other exceptions propagate.
        /// </summary>
        private bool CheckSignature(Stream a_cStream)
        {
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(a_cStream);
            }
            catch (XmlException e)
            {
                // The parse error text goes to the trace, and false is returned.
                ms_cTrace.TraceError("CheckSignature() exception: " + e.Message);
                return false;
            }
            return CheckSignature(xmlDocument);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark and does not close the writer, so the stream
        /// stays open. The stream is left at position 0 for the caller.
        /// </summary>
        public static void SaveXml(Stream destination, XmlDocument a_cDoc)
        {
            XmlTextWriter xwriter = new XmlTextWriter(destination, new UTF8Encoding(false));

            a_cDoc.WriteTo(xwriter);

            // Flush pushes the buffered output into the stream before the position is reset.
            xwriter.Flush();
            destination.Position = 0;
        }

        public static void SaveXml(byte[] destination, XmlDocument a_cDoc)
        {
            MemoryStream memstrm = new MemoryStream();

            SaveXml(memstrm, a_cDoc);

            Array.Resize(ref destination, (int)memstrm.Length);
            // Relies on the Stream overload having rewound memstrm to position 0.
            memstrm.Read(destination, 0, (int)memstrm.Length);
        }
        /// <summary>
        /// Verifies the first Signature element against HMAC-SHA1 keyed with m_aKey, the same key
        /// AddSignature uses.
        /// </summary>
        private bool CheckSignature(XmlDocument a_cDoc)
        {
            SignedXml signedXml = new SignedXml(a_cDoc);
            XmlNodeList nodeList = a_cDoc.GetElementsByTagName("Signature");
            signedXml.LoadXml((XmlElement)nodeList[0]);

            HMACSHA1 cMyKey = new HMACSHA1();
            cMyKey.Key = m_aKey;
            return signedXml.CheckSignature(cMyKey);
        }

        /// <summary>
        /// Signs the whole document (Reference "") with an enveloped signature, so the Signature
        /// element itself is excluded from the digest. Any change to the document after this call
        /// breaks verification, which is why trimming happens first.
        /// </summary>
        private void AddSignature(XmlDocument a_cDoc)
        {
            SignedXml signedXml = new SignedXml(a_cDoc);

            // Get the XML Signature that was generated.
            Signature signature = signedXml.Signature;

            // Set the signature algorithm to HMAC-SHA-1   
            signature.SignedInfo.SignatureMethod = SignedXml.XmlDsigHMACSHA1Url;

            // Create a data object to hold the data to sign.
            Reference reference = new Reference("");

            // Add an enveloped transformation to the reference.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            // Add the reference to the SignedInfo object.
            signature.SignedInfo.AddReference(reference);

            // Compute the signature.
            HMACSHA1 cMyKey = new HMACSHA1();
            // Signing and checking use the same m_aKey, so CheckSignature only succeeds for
            // documents signed by this class.
            cMyKey.Key = m_aKey;
            // Computes the HMAC over the canonicalized document without the signature element.
            signedXml.ComputeSignature(cMyKey);

            // Get the XML representation of the signature.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            a_cDoc.DocumentElement.AppendChild(
            a_cDoc.ImportNode(xmlDigitalSignature, true));
        }

        #endregion

        /// <summary>
        /// Compresses the serialized document with GZip into a new MemoryStream and returns it
        /// rewound to position 0.
        /// </summary>
        private MemoryStream ZipXmlDoc(XmlDocument a_cXml)
        {
            MemoryStream memstrm = new MemoryStream();

            SaveXml(memstrm, a_cXml);

            MemoryStream outStream = new MemoryStream();
            // leaveOpen true lets Close write the GZip trailer without closing outStream.
            GZipStream zipOutputStream = new GZipStream(outStream, CompressionMode.Compress, true);
            // Bounded by Length, since GetBuffer may include unused trailing capacity.
            zipOutputStream.Write(memstrm.GetBuffer(), 0, (int)memstrm.Length);
            zipOutputStream.Close();

            // Rewound so the caller reads the compressed data from the start.
            outStream.Position = 0;
            return outStream;
        }

        #endregion
    }
}
