# Stand-in for the Hyper-V PowerShell module (version 1.1): the cmdlets the Hyper-V agent runs, on the host kept in the
# file named by the environment variable CALRANEX_HYPERV_STORE.
@{
    ModuleVersion = '1.1'
    GUID = 'af4bddd0-8583-4ff2-84b2-a33f5c8de8a7'
    Author = 'Calranex ACI stand-in'
    Description = 'Stand-in for the Hyper-V module'
    RootModule = 'Microsoft.HyperV.PowerShell.dll'
    CmdletsToExport = @(
        'Get-VMSwitch', 'Get-VMNetworkAdapter', 'New-VM', 'Remove-VM',
        'Get-VMSwitchExtensionSwitchFeature', 'Get-VMSystemSwitchExtensionSwitchFeature', 'Add-VMSwitchExtensionSwitchFeature',
        'Set-VMSwitchExtensionSwitchFeature', 'Remove-VMSwitchExtensionSwitchFeature',
        'Get-VMSwitchExtensionPortFeature', 'Get-VMSystemSwitchExtensionPortFeature', 'Add-VMSwitchExtensionPortFeature',
        'Set-VMSwitchExtensionPortFeature', 'Remove-VMSwitchExtensionPortFeature')
    FunctionsToExport = @()
    AliasesToExport = @()
    VariablesToExport = @()
}
