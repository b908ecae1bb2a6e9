# Stand-in for SCVMM's VirtualMachineManager PowerShell module: the cmdlets 002 runs, on the SCVMM kept in the file
# named by the environment variable CALRANEX_SCVMM_STORE.
@{
    ModuleVersion = '3.2.0'
    GUID = '6a3c5e0e-4b7d-4f7a-9c35-2d1f0c6e8a11'
    Author = 'Calranex ACI stand-in'
    Description = 'Stand-in for System Center Virtual Machine Manager cmdlets'
    RequiredAssemblies = @('Microsoft.SystemCenter.VirtualMachineManager.dll')
    RootModule = 'Microsoft.SystemCenter.VirtualMachineManager.Cmdlets.dll'
    CmdletsToExport = @(
        'Get-SCVMMServer', 'Get-SCCloud', 'Set-SCCloud', 'Get-SCVMHostGroup', 'Get-SCVMHost', 'Get-SCVirtualMachine',
        'Get-SCVMHostNetworkAdapter', 'Get-SCVirtualNetwork', 'Get-SCVirtualNetworkAdapter', 'Set-SCVirtualNetworkAdapter',
        'Get-SCUserRole', 'Set-SCUserRole', 'Get-SCUserRoleQuota', 'Get-SCCustomPropertyValue', 'Get-SCJob',
        'Get-SCLogicalNetwork', 'New-SCLogicalNetwork', 'Set-SCLogicalNetwork', 'Remove-SCLogicalNetwork',
        'Get-SCLogicalNetworkDefinition', 'New-SCLogicalNetworkDefinition', 'Set-SCLogicalNetworkDefinition', 'Remove-SCLogicalNetworkDefinition',
        'New-SCSubnetVLan', 'Get-SCVMNetwork', 'New-SCVMNetwork', 'Set-SCVMNetwork', 'Remove-SCVMNetwork',
        'Get-SCVMSubnet', 'New-SCVMSubnet', 'Set-SCVMSubnet', 'Remove-SCVMSubnet',
        'Get-SCStaticIPAddressPool', 'New-SCStaticIPAddressPool', 'Set-SCStaticIPAddressPool', 'Remove-SCStaticIPAddressPool',
        'New-SCDefaultGateway', 'Get-SCIPAddress', 'Revoke-SCIPAddress',
        'Get-SCLogicalSwitch', 'New-SCLogicalSwitch', 'Set-SCLogicalSwitch', 'Remove-SCLogicalSwitch',
        'Get-SCNativeUplinkPortProfile', 'New-SCNativeUplinkPortProfile', 'Set-SCNativeUplinkPortProfile', 'Remove-SCNativeUplinkPortProfile',
        'Get-SCUplinkPortProfileSet', 'New-SCUplinkPortProfileSet', 'Get-SCRunAsAccount', 'New-SCRunAsAccount', 'Get-SCConfigurationProvider',
        'Get-SCNetworkService', 'Add-SCNetworkService', 'Set-SCNetworkService', 'Read-SCNetworkService', 'Remove-SCNetworkService',
        'Get-SCVirtualSwitchExtensionManager', 'Get-SCVirtualSwitchExtension')
    AliasesToExport = @('Get-VM')
    FunctionsToExport = @()
    VariablesToExport = @()
}
