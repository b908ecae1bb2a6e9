/*
 * Names service device NAT modes; DynamicPAT is 0, so it is the default.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    public enum ServiceDeviceModeType { DynamicPAT, StaticPAT, ReverseNAT };
}
