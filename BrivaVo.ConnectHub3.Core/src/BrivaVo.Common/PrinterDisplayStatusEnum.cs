/*
 * What the printer itself reports it is doing, as shown to the user. Unknown (0) until the model
 * has heard from the printer.
 */
namespace BrivaVo.Common
{
    public enum PrinterDisplayStatusEnum
    {
        Unknown = 0,
        Standby,
        Printing,
        Cutting,
        Maintenance,
        Error,
        SubPowerOff,
        MainpowerOff,
        Untrusted,
    }
}
