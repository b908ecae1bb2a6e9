# The WAP PowerShell module: tenant and admin cmdlets that work through Windows Azure Pack on the ACI resource provider,
# and the opflex certificate cmdlets.
@{
    ModuleVersion = '1.0.0'
    GUID = '8b1e4c27-5d3a-4f6e-a0c9-2e7b9d41f6a5'
    Author = 'Calranex'
    Description = 'Calranex ACI Windows Azure Pack cmdlets'
    RequiredAssemblies = @('Calranex.ACI.Utils.Logger.dll', 'Calranex.ACI.WAP.Contracts.dll', 'Calranex.ACI.WAP.ApiClient.dll')
    RootModule = 'Calranex.ACI.WAP.Powershell.dll'
    CmdletsToExport = @(
        'Set-ACIWAPLogin', 'Get-ACIWAPSubscriptions', 'Set-ACIWAPAdminLogin',
        'Add-ACIWAPEndpointGroup', 'Get-ACIWAPEndpointGroups', 'Get-ACIWAPAllEndpointGroups', 'Get-ACIWAPEndpoints', 'Remove-ACIWAPEndpointGroup',
        'Get-ACIWAPBDs', 'Add-ACIWAPBD', 'Remove-ACIWAPBD', 'Get-ACIWAPBDSubnets', 'Set-ACIWAPBDSubnets',
        'Get-ACIWAPTenantCtx', 'Add-ACIWAPTenantCtx', 'Remove-ACIWAPTenantCtx',
        'Get-ACIWAPStatelessFirewall', 'Set-ACIWAPStatelessFirewall', 'Get-ACIWAPTenantSharedService', 'Set-ACIWAPTenantSharedService',
        'Get-ACIWAPConsumersForSharedService', 'Get-ACIWAPAclForSharedService', 'Set-ACIWAPAclForSharedService',
        'Get-ACIWAPTenantPlan', 'Set-ACIWAPUpdateShareServiceConsumption',
        'Get-ACIWAPEPGServices', 'Set-ACIWAPEPGServices', 'Get-ACIWAPSvcNATRule', 'Add-ACIWAPSvcNATRule', 'Remove-ACIWAPSvcNATRule',
        'Get-ACIWAPSvcLBVirtualServer', 'Add-ACIWAPSvcLBVirtualServer', 'Remove-ACIWAPSvcLBVirtualServer',
        'Get-ACIWAPSvcPublicIPAddress', 'Grant-ACIWAPSvcPublicIPAddress', 'Revoke-ACIWAPSvcPublicIPAddress',
        'Get-ACIWAPLBConfiguration', 'Set-ACIWAPLBConfiguration',
        'Get-ACIWAPPlans', 'Set-ACIWAPPlan', 'Remove-ACIWAPPlan', 'Get-ACIWAPServicesResourcePools', 'Get-ACIWAPAdminObjects',
        'Get-ACIWAPHAConfiguration', 'Set-ACIWAPHAConfiguration', 'Get-ACIWAPVlanNamespace', 'Set-ACIWAPVlanNamespace',
        'Get-ACIWAPOpflexInfo', 'Set-ACIWAPOpflexOperation',
        'New-ApicOpflexCert', 'Read-ApicOpflexCert')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
