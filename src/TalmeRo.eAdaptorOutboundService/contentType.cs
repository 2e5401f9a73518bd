/*
 * Five content kinds; xml, declared first, is 0 and the default.
 */
namespace TalmeRo.eAdaptorOutboundService
{
    public enum contentType
    {
        xml,
        json,
        text,
        html,
        iam
    }
}
