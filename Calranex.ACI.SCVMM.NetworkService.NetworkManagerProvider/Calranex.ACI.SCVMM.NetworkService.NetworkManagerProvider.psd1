# The SCVMM network-service provider module: the VSEM cmdlets SCVMM calls, each picked by its [ManagedName].
@{
    ModuleVersion = '1.0.0'
    GUID = '9c4e2b17-5d3a-4f86-a1e0-6b8d7c2f5a34'
    Author = 'Calranex'
    Description = 'Calranex ACI Network Manager provider'
    RequiredAssemblies = @('Microsoft.SystemCenter.NetworkService.dll')
    RootModule = 'Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider.dll'
    CmdletsToExport = @('*')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
