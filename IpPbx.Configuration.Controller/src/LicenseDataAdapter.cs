/*
 * Keeps the PBX's licensing values in a single LicenseData table, using the LicenseDataType column
 * as a key and treating the first row of each type as that key's value. Each setter opens its own
 * context from CreateContext, looks up that first row, then either overwrites its value or adds a
 * new row, and finally calls SaveChanges. Each getter reads the first matching value and turns it
 * back into an object. The activation document is wrapped with Protect before it is stored and
 * Unprotect when it is read, license documents are stored as given and parsed as XML together with
 * a certificate, and reseller info is stored as JSON. Most failures go through HandleException and
 * are rethrown, but GetActivationDocument and HasActivationDocument catch every error and return
 * null or false instead.
 */
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace IpPbx.Configuration.Controller
{
    /// <summary>
    /// CreateContext, HandleException and ConnectionString are not declared in this class, so they
    /// come from Common.Controller; every public method uses CreateContext for database access and
    /// HandleException for errors.
    /// </summary>
    public class LicenseDataAdapter : Common.Controller
    {
        #region constructor(s)

        /// <summary>
        /// Leaves the choice of connection entirely to the parameterless base constructor.
        /// </summary>
        public LicenseDataAdapter() : base() { }

        public LicenseDataAdapter(string connectionString)
            : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion constructor(s)

        #region external interface

        /// <summary>
        /// Sets the activation key
        /// </summary>
        /// <param name="activationKey">Activation key</param>
        public void SetActivationKey(string activationKey)
        {
            try
            {
                // Every call opens and disposes its own context, so no tracked entities carry over
                // between calls; only the database is shared.
                using (IpPbxContext context = CreateContext())
                {
                    // FirstOrDefault means that if several ActivationKey rows ever exist, only the
                    // first one is changed. As long as writes go through this class, there is at
                    // most one row per type.
                    LicenseData existingLicenseData = context.LicenseData
                        .FirstOrDefault(x => x.LicenseDataType == LicenseDataType.ActivationKey);

                    // Nothing checks activationKey first, so a null or empty key is written as
                    // given rather than removing the row, unlike SetReactivationCode.
                    if (existingLicenseData != null)
                    {
                        // update existing activation key
                        existingLicenseData.LicenseDataValue = activationKey;
                    }
                    else
                    {
                        // add new activation key
                        context.LicenseData.Add(new LicenseData() { LicenseDataType = LicenseDataType.ActivationKey, LicenseDataValue = activationKey });
                    }

                    // save to database
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // The caller receives whatever exception HandleException returns, not ex itself.
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the pbx machine's activation key
        /// </summary>
        /// <returns>Activation key</returns>
        public string GetActivationKey()
        {
            try
            {
                // Yields null when no ActivationKey row exists.
                using (IpPbxContext context = CreateContext())
                    return context.LicenseData.Where(x => x.LicenseDataType == LicenseDataType.ActivationKey).Select(x => x.LicenseDataValue).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Set pbx activation document with password
        /// </summary>
        public void SetActivationDocument(string activationDocument, string password)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    LicenseData existingLicenseData = context.LicenseData
                        .FirstOrDefault(x => x.LicenseDataType == LicenseDataType.ActivationDocument);

                    // Protect runs in both branches, so the stored value is always the protected
                    // form, which GetActivationDocument depends on when it calls Unprotect.
                    if (existingLicenseData != null)
                    {
                        // update existing activation document
                        existingLicenseData.LicenseDataValue = activationDocument.Protect();
                    }
                    else
                    {
                        // protect activation document
                        string protectedActivationDocument = activationDocument.Protect();

                        // add new activation document
                        LicenseData licenseData = new LicenseData { LicenseDataType = LicenseDataType.ActivationDocument, LicenseDataValue = protectedActivationDocument };
                        context.LicenseData.Add(licenseData);
                    }

                    // save to database
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Read the pbx activation document with password
        /// </summary>
        public ActivationDocument GetActivationDocument(string password, out X509Certificate2 certificate)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    string protectedLicenseDocument = context.LicenseData
                        .Where(x => x.LicenseDataType == LicenseDataType.ActivationDocument)
                        .Select(x => x.LicenseDataValue)
                        .FirstOrDefault();

                    // A missing row and a row with an empty value are treated alike: both return a
                    // null document and a null certificate.
                    if (string.IsNullOrEmpty(protectedLicenseDocument))
                    {
                        certificate = null;
                        return null;
                    }

                    // unprotect license document
                    string activationDocument = protectedLicenseDocument.Unprotect();

                    // deserialize license document
                    ActivationDocument retVal = JsonConvert.DeserializeObject<ActivationDocument>(activationDocument);

                    // collect certificate
                    certificate = retVal.GetCertificate(password);

                    // done
                    return retVal;
                }
            }
            catch (Exception)
            {
                // Any failure, whether from the database, Unprotect, the JSON parse or the
                // certificate step, returns null and a null certificate without rethrowing.
                // Callers therefore cannot tell an unreadable document from a missing one.
                certificate = null;
                return null;
            }
        }

        /// <summary>
        /// Is there an activation document
        /// </summary>
        /// <returns>Returns true if there is otherwise false</returns>
        public bool HasActivationDocument()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                    return context.LicenseData.Any(x => x.LicenseDataType == LicenseDataType.ActivationDocument);
            }
            catch (Exception)
            {
                // A database error is reported as false rather than rethrown.
                return false;
            }
        }

        /// <summary>
        /// Set license document
        /// </summary>
        public void SetFullLicenseDocument(string licenseDocument)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // The license document is stored exactly as passed, with no Protect step.
                    LicenseData existingLicenseData = context.LicenseData.FirstOrDefault(x => x.LicenseDataType == LicenseDataType.FullLicenseDocument);
                    if (existingLicenseData != null)
                    {
                        // update existing license document
                        existingLicenseData.LicenseDataValue = licenseDocument;
                    }
                    else
                    {
                        // add new license document
                        LicenseData licenseData = new LicenseData() { LicenseDataType = LicenseDataType.FullLicenseDocument, LicenseDataValue = licenseDocument };
                        context.LicenseData.Add(licenseData);
                    }

                    // save to database
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the license document
        /// </summary>
        public LicenseDocument GetFullLicenseDocument(out X509Certificate2 certificate)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    string serializedLicenseDocument = context.LicenseData
                        .Where(x => x.LicenseDataType == LicenseDataType.FullLicenseDocument)
                        .Select(x => x.LicenseDataValue)
                        .FirstOrDefault();

                    if (string.IsNullOrEmpty(serializedLicenseDocument))
                    {
                        certificate = null;
                        return null;
                    }

                    // DeserializeFromXml fills the certificate out parameter. Parse errors here
                    // are rethrown through HandleException, unlike the swallowed errors in
                    // GetActivationDocument.
                    return LicenseDocument.DeserializeFromXml(serializedLicenseDocument, out certificate);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Set license document
        /// </summary>
        public void SetPartialLicenseDocument(string licenseDocument)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Same upsert as SetFullLicenseDocument, but under the separate
                    // PartialLicenseDocument type, so the two documents never overwrite each
                    // other.
                    LicenseData existingLicenseData = context.LicenseData.FirstOrDefault(x => x.LicenseDataType == LicenseDataType.PartialLicenseDocument);
                    if (existingLicenseData != null)
                    {
                        // update existing license document
                        existingLicenseData.LicenseDataValue = licenseDocument;
                    }
                    else
                    {
                        // add new license document
                        LicenseData licenseData = new LicenseData() { LicenseDataType = LicenseDataType.PartialLicenseDocument, LicenseDataValue = licenseDocument };
                        context.LicenseData.Add(licenseData);
                    }

                    // save to database
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the license document
        /// </summary>
        public LicenseDocument GetPartialLicenseDocument(out X509Certificate2 certificate)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    string serializedLicenseDocument = context.LicenseData
                        .Where(x => x.LicenseDataType == LicenseDataType.PartialLicenseDocument)
                        .Select(x => x.LicenseDataValue)
                        .FirstOrDefault();

                    if (string.IsNullOrEmpty(serializedLicenseDocument))
                    {
                        certificate = null;
                        return null;
                    }

                    // Reads the partial document with the same XML parsing as the full one.
                    return LicenseDocument.DeserializeFromXml(serializedLicenseDocument, out certificate);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Set reseller info document
        /// </summary>
        /// <param name="resellerInfo">Reseller info</param>
        public void SetResellerInfoDocument(TenantPbxInstanceResellerInfo resellerInfo)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // Newtonsoft serializes a null resellerInfo as the text "null". That text is
                    // not empty, so GetResellerInfoDocument deserializes it and returns null
                    // rather than taking its empty check.
                    LicenseData existingLicenseData = context.LicenseData.FirstOrDefault(x => x.LicenseDataType == LicenseDataType.ResellerInfo);
                    if (existingLicenseData != null)
                    {
                        // update existing reseller info document
                        existingLicenseData.LicenseDataValue = JsonConvert.SerializeObject(resellerInfo);
                    }
                    else
                    {
                        // add new reseller info document
                        LicenseData licenseData = new LicenseData() { LicenseDataType = LicenseDataType.ResellerInfo, LicenseDataValue = JsonConvert.SerializeObject(resellerInfo) };
                        context.LicenseData.Add(licenseData);
                    }

                    // save to database
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the reseller info document
        /// </summary>
        public TenantPbxInstanceResellerInfo GetResellerInfoDocument()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    string serializedResellerInfo = context.LicenseData
                        .Where(x => x.LicenseDataType == LicenseDataType.ResellerInfo)
                        .Select(x => x.LicenseDataValue)
                        .FirstOrDefault();

                    // A missing row or an empty value both give null.
                    if (string.IsNullOrEmpty(serializedResellerInfo))
                        return null;

                    return JsonConvert.DeserializeObject<TenantPbxInstanceResellerInfo>(serializedResellerInfo);
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Removes all license data
        /// </summary>
        public void Truncate()
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    // ToList loads every row into memory, and RemoveRange marks each one for
                    // deletion. All types are removed, including the activation key, the documents
                    // and the reactivation code, and nothing is deleted until SaveChanges runs.
                    context.LicenseData.RemoveRange(context.LicenseData.ToList());
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// This is the only setter that treats an empty value as a delete. Given "" while a row
        /// exists, it removes the row. Given "" with no row, it changes nothing. Given "X", it
        /// updates the existing row to "X" or adds a new one.
        /// </summary>
        public void SetReactivationCode(string reactivationCode)
        {
            try
            {
                using (IpPbxContext context = CreateContext())
                {
                    LicenseData existingReactivationCode = context.LicenseData.FirstOrDefault(x => x.LicenseDataType == LicenseDataType.ReactivationCode);
                    // The null-or-empty test comes first, so a non-empty code never reaches the
                    // Remove branch.
                    if (string.IsNullOrEmpty(reactivationCode) && existingReactivationCode != null)
                        context.LicenseData.Remove(existingReactivationCode);
                    else if (!string.IsNullOrEmpty(reactivationCode))
                    {
                        if (existingReactivationCode != null)
                            existingReactivationCode.LicenseDataValue = reactivationCode;
                        else context.LicenseData.Add(new LicenseData()
                            {
                                LicenseDataType = LicenseDataType.ReactivationCode,
                                LicenseDataValue = reactivationCode
                            });
                    }
                    // SaveChanges runs in all three cases, including the no-change case, where it
                    // has nothing to write.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Because SetReactivationCode removes the row instead of storing an empty value, a null
        /// result here means that no code was set or that it was cleared.
        /// </summary>
        public string GetReactivationCode()
        {
            try
            {
                // Returns the value of the first ReactivationCode row, or null when none exists.
                using (IpPbxContext context = CreateContext())
                    return context.LicenseData.Where(x => x.LicenseDataType == LicenseDataType.ReactivationCode).Select(x => x.LicenseDataValue).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        #endregion external interface
    }
}
