/*
 * Defines the two certificate kinds, Test and Production, as an enum.
 */
namespace JPKSend
{
    public enum JpkCertificateType
    {
        Test,
        Production
    }
}
