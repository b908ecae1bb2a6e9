# The SCVMM PowerShell module: cmdlets that set and read the APIC settings of the Apic VMM Service and the opflex state of hosts.
@{
    ModuleVersion = '1.0.0'
    GUID = '3f6d2a8e-1c4b-4e7a-9b52-7d0e6c1a4f93'
    Author = 'Calranex'
    Description = 'Calranex ACI SCVMM cmdlets'
    RequiredAssemblies = @('Calranex.ACI.Utils.Logger.dll', 'Calranex.ACI.WAP.ApiClient.dll', 'Calranex.ACI.Apic.RestClient.dll')
    RootModule = 'Calranex.ACI.SCVMM.PowerShell.dll'
    CmdletsToExport = @('Set-ApicCredentials', 'Get-ApicCredentials', 'Set-ApicConnInfo', 'Get-ApicConnInfo', 'Get-ACIScvmmOpflexInfo')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
