using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Configuration;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.Linq;
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Network
{
   /// <summary>
   /// Installs the server certificate check chosen in settings for all later web requests.
   /// </summary>
   public class CertificatePolicySetting
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        public static void SetCertificateCheckType(CertificateCheckEnum certificateCheckType)
        {
            _log.Info("SetCertificateCheckType: " + certificateCheckType.ToString());
            switch (certificateCheckType)
            {
                // Leaves whatever policy is already installed in place.
                case CertificateCheckEnum.NetFrameworkDefault:
                    break;
                case CertificateCheckEnum.TrustAllCertificates:
            
                    // This will cause us to accept any certificate that passes the platform's own validation
                    ServicePointManager.CertificatePolicy = new TrustAllCertificatesPolicy();
                    break;
                case CertificateCheckEnum.MatchServerPublicKey:
                    _log.Debug("Creating MatchServerPublicKeyCertificatePolicy");
                    ServicePointManager.CertificatePolicy = new MatchServerPublicKeyCertificatePolicy();
                    break;
                default:
                    _log.Warn("SetCertificateCheckType: Unsupported certificateCheckType: " + certificateCheckType.ToString());
                    break;
            }
        }
    }

    /// <summary>
    /// Accepts a certificate only when the platform reported no problem, so it matches the default
    /// outcome.
    /// </summary>
    public class TrustAllCertificatesPolicy : ICertificatePolicy
    {
        public TrustAllCertificatesPolicy()
        {
         }

        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert,
            WebRequest req, int problem)
        {
            return problem == 0;
        }
    }

    /// <summary>
    /// Pins servers by public key: when trusted keys are configured, a certificate passes only if
    /// its key is in the list, whatever problem code the platform reported.
    /// </summary>
    public class MatchServerPublicKeyCertificatePolicy : ICertificatePolicy
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public MatchServerPublicKeyCertificatePolicy()
        {
           
        }
       
        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert,
        WebRequest req, int problem)
        {
          try
            {
                //CertificatePolicy mainly used in some early .NET 2.0 code samples.
                //This functionality is outdated and should not be used for new applications.
                //Newer .NET applications should use delegates instead of CertificatePolicy.
                //Microsoft states that “WebRequest.GetResponse() will throw a WebException, 
                //whose Message property is set to “The underlying connection was closed. 
                //Could not establish trust relationship with the underlying SSL/TLS secure channel.” 
                //with a ServicePointManager.CertificatePolicy object installed."
                //see http://msdn.microsoft.com/en-us/library/bb196091.aspx#ID0E2E


                List<string> trustedServerPublicKeys = OtherSettings.Current.TrustedServerPublicKeys;
                _log.Debug("MatchServerPublicKeyCertificatePolicy CheckValidationResult");
                // With no key list, or an empty one, the platform's own result decides.
                if (trustedServerPublicKeys == null)
                {
                    _log.Warn("MatchServerPublicKeyCertificatePolicy: list of trusted public keys is null. Using default certificate validation.");
                    return problem == 0;
                }

                if (trustedServerPublicKeys.Count == 0)
                {
                    _log.Debug("MatchServerPublicKeyCertificatePolicy: list of trusted public keys is empty. Using default certificate validation.");
                    return problem == 0;
                }

                string serverPublicKey = cert.GetPublicKeyString();
                // Key strings are compared without regard to case, so stored keys may be written
                // in either hex case.
                bool isValid = trustedServerPublicKeys.Contains(serverPublicKey, StringComparer.OrdinalIgnoreCase);
                if(isValid)
                    _log.Debug("MatchServerPublicKeyCertificatePolicy: server public key is valid.");
                else
                    _log.Warn("MatchServerPublicKeyCertificatePolicy: server public key is NOT valid.");

                return isValid;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
        }
    }
}
