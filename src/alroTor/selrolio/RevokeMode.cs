/*
 * Lists revocation-checking modes, from CA-certificate-only checks through CRL and OCSP to none.
 */
namespace alroTor.selrolio
{
    enum RevokeMode
    {
        OnlyCaCert,
        Crl,
        Crlex,
        Ocsp,
        Nocheck
    }
}
