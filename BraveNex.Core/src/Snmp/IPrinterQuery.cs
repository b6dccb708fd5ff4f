/*
 * Contract for synchronously querying one configured printer into a report.
 */
namespace BraveNex.Core.Snmp;

public interface IPrinterQuery
{
    PrinterReport Query(PrinterConfig printer, Thresholds? thresholds = null);
}
