/*
 * Certificate checking modes; OwnCertificate is an alias of MatchServerPublicKey (2).
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Network
{
    public enum CertificateCheckEnum
    {
        NetFrameworkDefault = 0,
        TrustAllCertificates = 1,
        MatchServerPublicKey = 2,
        OwnCertificate = MatchServerPublicKey
    }
}
