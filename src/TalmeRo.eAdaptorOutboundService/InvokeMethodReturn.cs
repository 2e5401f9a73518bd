/*
 * Three outcomes; Success is 0 and so the enum's default value.
 */
namespace TalmeRo.eAdaptorOutboundService
{
    public enum InvokeMethodReturn
    {
        Success,
        Error,
        Failed
    }
}
