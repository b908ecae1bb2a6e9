/*
 * Names EPG service modes; with no explicit values, NAT is 0, LB 1 and ILB 2.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    public enum EPGServicesModeType { NAT, LB, ILB };
}
