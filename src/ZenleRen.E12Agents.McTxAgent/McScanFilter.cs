/*
 * Numbers the scan filters that are handed to the engine with each message.
 */
namespace ZenleRen.E12Agents.McTxAgent
{
    public enum McScanFilter
    {
        McFANTISPAM = 1,
        McFANTIVIRUS = 2,
        McFDISCLAIMER = 3
    };
}
