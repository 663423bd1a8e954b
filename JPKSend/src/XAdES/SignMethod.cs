/*
 * Signing choices; Sign handles XML_DSIG and PLUGIN by file exchange and signs every other method
 * in process.
 */
namespace XAdES
{
    public enum SignMethod
    {
        QualifiedCertificate,
        EXTERNAL,
        XML_DSIG,
        PLUGIN,
        MICRO
    }
}
