# Stand-in for the Service Provider Foundation spfadmin PowerShell module: Get-SCSPFStamp, the VMM servers SPF knows as
# stamps, read from the SCVMM stand-in store (CALRANEX_SCVMM_STORE). The cmdlet lives in (a copy of) the VirtualMachineManager
# stand-in assembly.
@{
    ModuleVersion = '3.2.0'
    GUID = '0b8f2d64-9e41-4c3a-8f5b-7a2e6d1c9b42'
    Author = 'Calranex ACI stand-in'
    Description = 'Stand-in for Service Provider Foundation admin cmdlets'
    RequiredAssemblies = @('Microsoft.SystemCenter.VirtualMachineManager.dll')
    RootModule = 'Microsoft.SystemCenter.VirtualMachineManager.Cmdlets.dll'
    CmdletsToExport = @('Get-SCSPFStamp')
    AliasesToExport = @()
    FunctionsToExport = @()
    VariablesToExport = @()
}
