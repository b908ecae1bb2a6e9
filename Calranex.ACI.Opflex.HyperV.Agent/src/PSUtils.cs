/*
 * Runs Hyper-V PowerShell cmdlets in-process to read and change the switch-level and port-level
 * feature settings of a virtual switch extension. It also enables that extension on a named
 * switch. Every public operation goes through one shared runspace: ValidateRunspaceState
 * re-creates it when needed, and Init opens it and imports the Hyper-V module. RunCmd and
 * RunScriptBlock run one pipeline, dispose it, and then call FlushRunspace so the next call starts
 * without leftover variables or errors. The script blocks return PSScriptResult objects, and
 * sometimes SwitchFilterOpaqueData, built from the agent's own types. The C# callers unwrap these
 * through BaseObject and write their log lines out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;


// Below is example powershell to query and modify extension properties on a hyper-v switch.

//Get-VMSwitchExtension -VMSwitchName testsw5  | where-object { $_.Id -like "*b21fc3b3*"}
//Id                      : b21fc3b3-f6b1-4dba-be2b-a2df747a7293
//Name                    : Calranex ACI Opflex PropData
//Vendor                  : Calranex
//Running                 : True
//Enabled                 : True
//ExtensionType           : Forwarding
//ParentExtensionId       :
//ParentExtensionName     :
//SwitchId                : 5bf5f809-67e3-403d-9a90-d924e1927213
//FwRevealOptionSetting   :
//SwitchName              : testsw5
//EnforceDefaultIsolation :
//DefaultIsolationId      :

//Get-VMSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293 -VMNetworkAdapter (Get-VMNetworkAdapter win19gui) -ErrorAction SilentlyContinue | Select -ExpandProperty SettingData | Format-List


//OperationMode       : 1
//AccessVlanId        : 101
//NativeVlanId        : 0
//TrunkedVlanListLow  : 0
//TrunkedVlanListHigh : 0
//PVlanMode           : 0
//PrimaryVlanId       : 0
//SecondaryVlanId     : 0
//ScopeData           : 0
//


//Get-VMSwitchExtensionPortFeature -FeatureId bef29350-6d3f-4660-ad2c-c42c2e96fd76 -VMNetworkAdapter (Get-VMNetworkAdapter win19gui) | Select -ExpandProperty SettingData | Format-List

/*
Key           :
SettingType   : Logging
SwitchID      : 5bf5f809-67e3-403d-9a90-d924e1927213
FriendlyName  : ACI logging section
LogFile       : C:\ProgramData\opflexagent-ovs\logs\opflex_extension.txt
MaxFileSizeMB : 100
LogTypeFlags  : 0
LogLevel      : 0
*/


//https://docs.microsoft.com/en-us/dotnet/framework/winforms/controls/how-to-run-power-shell-commands-from-c-sharp-sample
// https://docs.microsoft.com/en-us/windows/win32/api/vmswitch/ne-vmswitch-ndis_switch_port_pvlan_mode
// https://powershell.org/forums/topic/cannot-validate-argument-on-parameter-name-the-argument-is-null/
// https://social.technet.microsoft.com/Forums/ie/en-US/5e266cd5-246b-447b-9d53-fe13aff3d1e9/trying-to-enable-the-vm-switch-extension?forum=winserverhyperv


namespace Calranex.ACI.Opflex.HyperV.Agent
{
    using Utils.Logger;
    /// <summary>
    /// Wraps a single PowerShell runspace. Every public method on this class creates pipelines on
    /// it, so they all share its loaded Hyper-V module and its session state.
    /// </summary>
    class PSUtils
    { 
        /// <summary>
        /// Stays null until the first Init. ValidateRunspaceState replaces it with a new one
        /// whenever it is missing or unusable.
        /// </summary>
        Runspace runspace = null;

        /// <summary>
        /// Called before each command runs, unless the caller opts out. It calls Init when there is
        /// no runspace yet, or when the current one is in a state that cannot run a pipeline.
        /// </summary>
        private void ValidateRunspaceState()
        {
            if (runspace == null)
            {
                Logger.Writeline("Runspace not yet initialized");
                this.Init();
            }
            else 
            {
                // States not listed below, such as Opened, BeforeOpen, Opening or Closing, keep
                // the current runspace. Only the four listed states cause a new one to be created.
                RunspaceState currentState = runspace.RunspaceStateInfo.State;
                if (currentState == RunspaceState.Closed ||
                    currentState == RunspaceState.Broken ||
                    currentState == RunspaceState.Disconnected ||
                    currentState == RunspaceState.Disconnecting)
                {
                    Logger.Writeline("Runspace not in Acceptable State: {0}", runspace.RunspaceStateInfo.State);
                    this.Init();
                }
            }
        }
        /// <summary>
        /// Creates and opens a new runspace with the default session state, then loads the Hyper-V
        /// module into it. It overwrites the field, so any later command uses the new runspace.
        /// </summary>
        public void Init()
        {
            Logger.Writeline("Initializing new Runspace for Hyper-V");
            InitialSessionState iss = InitialSessionState.CreateDefault();
            // Gives the session the standard PowerShell shell id for authorization. Script and
            // module loading then follow the same execution policy rules as a normal PowerShell
            // session.
            iss.AuthorizationManager = new System.Management.Automation.AuthorizationManager("Microsoft.PowerShell");
            this.runspace = RunspaceFactory.CreateRunspace(iss);
            runspace.Open();

            // Import the module on the runspace
            string cmd = "Import-Module Hyper-V -RequiredVersion 1.1";
            // Passes validate as false because ValidateRunspaceState itself calls Init. Validating
            // here would re-check the runspace we are still setting up. RunCmd still flushes
            // afterwards, which removes variables but keeps the imported module.
            RunCmd(cmd, false);
        }

        /// <summary>
        /// Returns the only element of a result collection. It returns null when the collection is
        /// null or empty, holds more than one object, or its single element is null.
        /// </summary>
        private PSObject GetSingleObj(Collection<PSObject> psObjColl)
        {
            if(psObjColl == null || psObjColl.Count != 1 || psObjColl[0] == null)
            {
                return null;
            }

            return psObjColl[0];
        }

        /// <summary>
        /// Clears the session after each command. It removes every variable, ignoring those that
        /// cannot be removed, and empties the $error list, so one call's script state cannot leak
        /// into the next.
        /// </summary>
        private void FlushRunspace()
        {
            Pipeline pipeLine = runspace.CreatePipeline();

            // Remove all the currently set variable to get a stable rerun environment
            string removeCurrsessionVariables = "Remove-Variable * -ErrorAction SilentlyContinue; $error.Clear();";

            // Runs on a fresh pipeline of its own, because the command's pipeline has already been
            // disposed by the time this is called.
            pipeLine.Commands.AddScript(removeCurrsessionVariables);
            try
            {
                // The results are not used; only the side effect of clearing the session matters.
                // A failure is logged and rethrown to the caller of RunCmd or RunScriptBlock.
                Collection<PSObject> results = pipeLine.Invoke();
            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error executing PS command {0} with exception {1}", removeCurrsessionVariables, ex.Message);
                throw ex;
            }
            finally
            {
                pipeLine.Dispose();
            }
        }

        /// <summary>
        /// Runs a script string on the shared runspace and returns whatever objects the pipeline
        /// produced. An exception from the invoke is logged with the command text and rethrown.
        /// </summary>
        private Collection<PSObject> RunCmd(String cmd, bool validate=true)
        {
            // Only Init passes false here, because at that point the runspace has just been
            // opened.
            if(validate) { 
                ValidateRunspaceState();
            }

            Collection<PSObject> results = null; 
            Pipeline pipeLine = runspace.CreatePipeline();
            pipeLine.Commands.AddScript(cmd);

            try
            {
                results = pipeLine.Invoke();
            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error executing PS command {0} with exception {1}", cmd, ex.Message );
                throw ex;
            }
            finally
            {
                pipeLine.Dispose();
                // Runs even when the invoke threw, so the session is reset after both success and
                // failure.
                FlushRunspace();
            }

            return results;
        }

        /// <summary>
        /// Runs a ScriptBlock through Invoke-Command on the shared runspace. The objects passed in
        /// argList bind by position to the script's param() list, so their order must match it.
        /// Like RunCmd, it validates the runspace first, disposes the pipeline, and flushes the
        /// session in all cases.
        /// </summary>
        public Collection<PSObject> RunScriptBlock(ScriptBlock sb, object[] argList, bool validate=true)
        {
            if (validate)
            {
                ValidateRunspaceState();
            }

            Collection<PSObject> results = null;
            Pipeline pipeLine = runspace.CreatePipeline();

            // The ScriptBlock object is passed as a real parameter value, not spliced into script
            // text. Callers' values therefore reach the script as arguments and are never parsed
            // as code.
            Command sbCommand = new Command("Invoke-Command");
            sbCommand.Parameters.Add("ScriptBlock", sb);
            sbCommand.Parameters.Add("ArgumentList", argList);
            try
            {
                pipeLine.Commands.Add(sbCommand);
                results = pipeLine.Invoke();
            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error executing ScriptBlock with exception {0}", ex.Message);
                throw ex;
            }
            finally
            {
                pipeLine.Dispose();
                FlushRunspace();
            }

            return results;
        }

        /// <summary>
        /// Reads the switch-level feature holding the domain, controller, host-or-IP, anycast and
        /// NonEnglish values for the named switch. If nothing is found or any step throws, it
        /// returns a new SwitchFilterOpaqueData with default fields. Failures are logged here and
        /// never reach the caller.
        /// </summary>
        public SwitchFilterOpaqueData GetSwitchPropertyOpaqueData(string SwitchName)
        {
            // Created up front so the method has a non-null result even when the script returns no
            // data object or the call fails.
            SwitchFilterOpaqueData opaqueData = new SwitchFilterOpaqueData();
            try
            {
                // The script creates the agent's own .NET types with New-Object. This works
                // because the runspace runs in this process, where those types are loaded. Only
                // the first feature instance is copied, because of the break. ExitCode becomes 0
                // only in that case, and the data object is added to the output only then.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($switchName);
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $switchOpaqueData = New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.SwitchFilterOpaqueData;
                                    $switchProps = Get-VMSwitchExtensionSwitchFeature -FeatureId 10EAE36B-E9BE-41BA-A024-3BD5F5755B6A -SwitchName $switchName;
                                    if( $switchProps -ne $null ) {
                                        foreach( $switchProp in $switchProps ) {
                                            $logOut += 'VMMDOM: ' + $switchProp.SettingData['VMMDomain'] +
                                                        ' CTRLR: ' + $switchProp.SettingData['VMMCtrlr'] +
                                                        ' HOSTORIP: ' + $switchProp.SettingData['VMMCtrlrHostOrIP'] +
                                                        ' AnyCAST: ' + $switchProp.SettingData['AnyCastIP'] +
                                                        ' NonEnglish: ' + $switchProp.SettingData['NonEnglish'];  
                                            $switchOpaqueData.VMMDomain        = $switchProp.SettingData['VMMDomain'];
                                            $switchOpaqueData.VMMController    = $switchProp.SettingData['VMMCtrlr'];
                                            $switchOpaqueData.VMMCtrlrHostOrIP = $switchProp.SettingData['VMMCtrlrHostOrIP'];
                                            $switchOpaqueData.AnyCastIP        = $switchProp.SettingData['AnyCastIP'];
                                            $switchOpaqueData.NonEnglish       = $switchProp.SettingData['NonEnglish'];
                                            $exitCode = 0;
                                            break; 
                                        }
                                    }
                                    else {
                                        $logOut += 'Error: No opaque data present on switch.';
                                    }

                                    $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    if( $exitCode -eq 0 ) {
                                        $returnData += $switchOpaqueData;
                                    }
                                    return $returnData;
                                ");

                object[] args = { SwitchName };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);
                // The output always starts with one PSScriptResult carrying the script's log
                // lines, followed by the opaque data object when the feature existed. BaseObject
                // gives back the actual .NET instances, so type tests decide how each item is
                // handled.
                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                    // Replaces the default object only when the script found the feature, so a
                    // switch without it still yields the empty instance created above.
                    if (psResult.BaseObject is SwitchFilterOpaqueData)
                    {
                        opaqueData = psResult.BaseObject as SwitchFilterOpaqueData;
                    }
                }               
            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: ACIOpaqueData: Failed to query Opaque Data. Switch: {0} ", SwitchName);
                Logger.Writeline("{0}", ex.ToString()); 
            }

            return opaqueData;
        }

        /// <summary>
        /// Sets the DFW and IP micro-segmentation switches in the switch-level config feature.
        /// Flags chooses which of the two values to apply: bit 0x1 applies DFWEnable and bit 0x2
        /// applies uSegEnable, and a value whose bit is clear is ignored. Errors are logged and
        /// swallowed.
        /// </summary>
        public void UpdateSwitchPropertyACIConfigData(string SwitchName, int Flags, int DFWEnable, int uSegEnable)
        {            
            try
            {
                // If the switch lacks the feature, the system template is fetched and will be
                // added, even if no flag changes a value. A value is written only when the stored
                // one is the exact opposite. For example, Flags=2, uSegEnable=1, stored
                // IPuSegEnabled false: 1 -eq $true is true in PowerShell, so the value becomes 1
                // and Set runs. Flags=1 with the same input leaves IPuSegEnabled alone.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($switchName,$Flags, $dfwEnable,$uSegEnable);
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $updateNeeded = $false;
                                    $addFeature = $false;
                                    $logOut += 'input params: ' + $switchName + ' : ' + $Flags + ' : ' + $dfwEnable + ' : ' + $uSegEnable;
                                    $aciConfig = Get-VMSwitchExtensionSwitchFeature -FeatureId 61097E76-544D-44AC-90C0-CDB2B95AAAAA -SwitchName $switchName;
                                    if( $aciConfig -eq $null ) {
                                        $aciConfig = Get-VMSystemSwitchExtensionSwitchFeature -FeatureId 61097E76-544D-44AC-90C0-CDB2B95AAAAA;
                                        $updateNeeded = $true;
                                        $addFeature = $true;
                                    }
                                    if( $Flags -band 0x1 )
                                    {
                                        if(( $aciConfig.SettingData['DFWEnabled'] -eq $false -and $dfwEnable -eq $true ) -or 
                                           ( $aciConfig.SettingData['DFWEnabled'] -eq $true -and $dfwEnable -eq $false ) ) {
                                             $aciConfig.SettingData['DFWEnabled'] = $dfwEnable;
                                             $updateNeeded = $true;
                                           }
                                    }
                                    if( $Flags -band 0x2 )
                                    {
                                        if(( $aciConfig.SettingData['IPuSegEnabled'] -eq $false -and $uSegEnable -eq $true ) -or
                                           ( $aciConfig.SettingData['IPuSegEnabled'] -eq $true -and $uSegEnable -eq $false ) ) {
                                             $aciConfig.SettingData['IPuSegEnabled'] = $uSegEnable;
                                             $updateNeeded = $true;
                                           }
                                    }

                                    if( $updateNeeded )
                                    {
                                        if( $addFeature ){
                                            $results = Add-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $aciConfig;
                                        }
                                        else {
                                            $results = Set-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $aciConfig;
                                        }         
                                    }

                                    $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    return $returnData;
                                ");

                // Order must match param($switchName,$Flags,$dfwEnable,$uSegEnable). The ints stay
                // ints in the script, which is why the script compares them with $true and $false
                // instead of testing them directly.
                object[] args = { SwitchName, Flags, DFWEnable, uSegEnable };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                // Logged after any script run that did not throw, whether or not the script
                // decided an update was needed.
                Logger.Writeline("ACIConfig: Scope Updated Switch:{0} DFW:{1} uSeg:{2}", SwitchName, DFWEnable, uSegEnable);
            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: ACIConfig: Failed to update ACI Config. Switch:{0} DFW:{1} uSeg:{2}", SwitchName, DFWEnable, uSegEnable);
                Logger.Writeline("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Stores ScopeData under ScopeId in a switch-level scope feature. It updates the instance
        /// whose scopeid already matches, or adds a new instance from the system template. It then
        /// turns on IP micro-segmentation for the switch. Failures are logged, not thrown.
        /// </summary>
        public void UpdateSwitchPropertyOpflexScopeData(string SwitchName, ulong ScopeId, Byte[] ScopeData, int len)
        {
            try
            {
                // When no instance matches, the loop leaves the last instance in $scopeFeature,
                // but $addFeature is still true, so the template replaces it before any write.
                // Only the first matching instance is updated, so ScopeId acts as the key among
                // several instances on one switch.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($switchName, $ScopeId, $scopeData );
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $scopeFeature = $null;
                                    $addFeature = $true;
                                    $scopeFeatures = Get-VMSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50 -SwitchName $switchName;
                                    foreach( $scopeFeature in $scopeFeatures ){
                                        if( $scopeFeature.SettingData['scopeid'] -eq $ScopeId ){
                                            $addFeature = $false;
                                            break;
                                        }
                                    }

                                    if( $addFeature ) {
                                        $scopeFeature = Get-VMSystemSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50;
                                    }

                                    $scopeFeature.SettingData['scopeid'] = $ScopeId;
                                    $scopeFeature.SettingData['ScopeValArray'] = $scopeData;

                                    if( $addFeature ){
                                        $results = Add-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $scopeFeature;
                                    }
                                    else {
                                        $results = Set-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $scopeFeature;
                                    }
                                    $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    return $returnData;
                                ");

                // Order matches param($switchName, $ScopeId, $scopeData). The byte array goes in
                // as the ScopeValArray setting.
                object[] args = { SwitchName, ScopeId, ScopeData };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                // The call below passes Flags 0x2, so only IPuSegEnabled is changed, to 1, and the
                // DFW value 0 is ignored. That method catches its own exceptions, so a failure
                // there is logged by it and never reaches the catch below.
                Logger.Writeline("ScopeUpdate: Scope Updated Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);

                // Enable ACI IP micro-segmentation on this switch
                UpdateSwitchPropertyACIConfigData(SwitchName, 0x2, 0, 1);

            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: ScopeUpdate: Failed to update scope. Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);
                Logger.Writeline("{0}", ex.ToString());
            }
        }


        /// <summary>
        /// Removes the switch-level scope feature instance whose scopeid equals ScopeId. If no
        /// instance matches, the switch is left as it is and the script reports ExitCode 1 with no
        /// log lines. Errors are logged and swallowed.
        /// </summary>
        public void RemoveSwitchPropertyOpflexScopeData(string SwitchName, ulong ScopeId)
        {
            try
            {
                // Only the first instance with a matching scopeid is removed, so duplicates with
                // the same id would survive one call.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($switchName, $ScopeId );
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $scopeFeature = $null;
                                    $switchProps = Get-VMSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50 -SwitchName $switchName;
                                    if( $switchProps -ne $null ) {
                                        foreach( $switchProp in $switchProps ) {
                                            if( $switchProp.SettingData['scopeid'] -eq $ScopeId ){
                                                $scopeFeature = $switchProp;
                                                break;
                                            }
                                        }
                                    }
                                    if( $scopeFeature -ne $null ){
                                        Remove-VMSwitchExtensionSwitchFeature -VMSwitchExtensionFeature $scopeFeature -SwitchName $switchName;
                                        $logOut += 'Removed Switch property for scopeid: ' + $ScopeId;
                                        $exitCode = 0;
                                    }
                                    $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    return $returnData;
                                ");

                object[] args = { SwitchName, ScopeId };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                // Written whenever the script ran without throwing, including when no matching
                // scope was found.
                Logger.Writeline("ScopeUpdate: Scope Updated Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);

            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: ScopeUpdate: Failed to update scope. Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);
                Logger.Writeline("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Sets the scopeid port setting on every VM network adapter whose MAC equals MacAddress.
        /// Adapters in the management OS are included through -All. When an adapter has no such
        /// port feature, it is added from the system template; otherwise it is updated. Errors are
        /// logged and swallowed.
        /// </summary>
        public void UpdateSwitchPortProperyOpflexData(string MacAddress, ulong ScopeId)
        {
            try
            {
                // PowerShell -eq on strings ignores case but not format, so MacAddress must use
                // the same layout as the adapter's MacAddress property. One PSScriptResult is
                // emitted per matching adapter, so no adapter means empty output. $addFeature is
                // set once and not reset inside the loop.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($MACAddress, $ScopeId );
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $scopeFeature = $null;
                                    $addFeature = $false;
                                    $netAdapters = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
                                    foreach ($netAdapter in $netAdapters) {
                                        $portFeature = Get-VMSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293 -VMNetworkAdapter $netAdapter;
    
                                        if( $portFeature -eq $null ) {
                                            $portFeature = Get-VMSystemSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293;
                                            $addFeature = $true;
                                        }
                                        $portFeature.SettingData['scopeid'] = $ScopeId;
                                        if( $addFeature ) {
                                            $results = Add-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                        } else {
                                            $results = Set-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                        }

                                        $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    }
                                    return $returnData;
                                ");

                // Order matches param($MACAddress, $ScopeId). The ulong ScopeId is stored as is in
                // the scopeid setting.
                object[] args = { MacAddress, ScopeId };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                Logger.Writeline("PortUpdate: ScopeID Changed MAC: {0} ScopeID: {1}", MacAddress, ScopeId);

            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: PortUpdate: Failed to change ScopeId. MAC: {0} VLAN: {1}", MacAddress, ScopeId);
                Logger.Writeline("{0}", ex.ToString());
            }
        }
        /// <summary>
        /// Removes the port feature holding the scope setting from every adapter with the given
        /// MAC. Adapters without it are skipped. The success line is logged even when no adapter
        /// matched, and errors are logged and swallowed.
        /// </summary>
        public void RemoveSwitchPortProperyOpflexData(string MacAddress)
        {
            try
            {
                // Uses the same feature id that UpdateSwitchPortProperyOpflexData writes, so it
                // reverses that method for all adapters with the MAC.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($MACAddress);
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $netAdapters = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
                                    foreach ($netAdapter in $netAdapters) {
                                        $portFeature = Get-VMSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293 -VMNetworkAdapter $netAdapter;

                                        if( $portFeature -ne $null ) {
                                            $results = Remove-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                        }
                                        $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    }
                                    return $returnData;
                                ");

                object[] args = { MacAddress };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                Logger.Writeline("PortUpdate: ScopeID removed MAC: {0}", MacAddress);

            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: PortUpdate: Failed to remove ScopeId. MAC: {0}", MacAddress);
                Logger.Writeline("{0}", ex.ToString());
            }
        }


        /// <summary>
        /// Sets the VLAN port feature on every adapter with the given MAC. The PvlanMode whose
        /// numeric value is 1 selects the private-VLAN layout, using vlan as the primary id and
        /// SecondaryVlanId as the secondary. Every other mode, including the default Undefined,
        /// sets an access VLAN of vlan and zeroes the private-VLAN fields. Errors are logged and
        /// swallowed.
        /// </summary>
        public void UpdateSwitchPortProperyVlan(string MacAddress, Int16 vlan, 
                                                NDIS_SWITCH_PORT_PVLAN_MODE PvlanMode = NDIS_SWITCH_PORT_PVLAN_MODE.NdisSwitchPortPvlanModeUndefined, 
                                                Int16 SecondaryVlanId = 0)
        {
            try
            {
                // The feature is fetched per adapter and added from the system template when
                // missing. In the mode-1 branch, OperationMode becomes 3 and AccessVlanId becomes
                // 0. Otherwise OperationMode becomes 1 and PvlanMode, PrimaryVlanId and
                // SecondaryVlanId become 0. PowerShell converts the 1 in "-eq 1" to the enum type,
                // so the enum argument compares by its numeric value.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($MACAddress, $vlan, $pvlanMode, $secondaryvlanid );
                                    $logOut = @();
                                    $exitCode = 1;
                                    $returnData = @();
                                    $scopeFeature = $null;
                                    $addFeature = $false;
                                    $netAdapters = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
                                    foreach ($netAdapter in $netAdapters) {
                                        $portFeature = Get-VMSwitchExtensionPortFeature -FeatureId 952c5004-4465-451c-8cb8-fa9ab382b773 -VMNetworkAdapter $netAdapter;

                                        if( $portFeature -eq $null ) {
                                            $portFeature = Get-VMSystemSwitchExtensionPortFeature -FeatureId 952c5004-4465-451c-8cb8-fa9ab382b773;
                                            $addFeature = $true;
                                        }
                                        if($pvlanMode -eq 1){
                                            $portFeature.SettingData.OperationMode = 3;
                                            $portFeature.SettingData.PvlanMode = $pvlanMode;
                                            $portFeature.SettingData.PrimaryVlanId = $vlan;
                                            $portFeature.SettingData.SecondaryVlanId = $secondaryvlanid;
                                            $portFeature.SettingData.AccessVlanId = 0;
                                        }
                                        else{
                                            $portFeature.SettingData.OperationMode = 1;
                                            $portFeature.SettingData.AccessVlanId = $vlan;
                                            $portFeature.SettingData.PvlanMode = 0;
                                            $portFeature.SettingData.PrimaryVlanId = 0;
                                            $portFeature.SettingData.SecondaryVlanId = 0;
                                        }

                                        if( $addFeature ) {
                                            $results = Add-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                        } else {
                                            $results = Set-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                        }
                                        $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    }
                                    return $returnData;
                                    Stop-Transcript
                                ");

                // Order must match param($MACAddress, $vlan, $pvlanMode, $secondaryvlanid). The
                // values pass through as Int16 and the enum, with no conversion on the C# side.
                object[] args = { MacAddress, vlan, PvlanMode, SecondaryVlanId };
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
                Logger.Writeline("PortUpdate: Vlan Changed MAC: {0} VLAN: {1} pvlan {2} sVlan {3}", MacAddress, vlan, PvlanMode, SecondaryVlanId);

            }
            catch (System.Exception ex)
            {
                Logger.Writeline("Error: PortUpdate: Failed to change Vlan. MAC: {0} VLAN: {1} pvlan {2} sVlan {3}", MacAddress, vlan, PvlanMode, SecondaryVlanId);
                Logger.Writeline("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Enables, on the named switch, the extension whose ID is the same id that the
        /// port-feature scripts use, but only if that extension is currently disabled. Unlike the
        /// other public methods, it does not catch exceptions, so failures from RunCmd reach the
        /// caller.
        /// </summary>
        public void EnableSwitchExtension(string switchName)
        {   
            //https://social.technet.microsoft.com/Forums/ie/en-US/5e266cd5-246b-447b-9d53-fe13aff3d1e9/trying-to-enable-the-vm-switch-extension?forum=winserverhyperv
            String cmd = "Get-VMSwitchExtension -VMSwitchName '" + CodeGeneration.EscapeSingleQuotedStringContent(switchName ?? String.Empty) + "' | Where-Object {$_.ID -eq 'b21fc3b3-f6b1-4dba-be2b-a2df747a7293' -and $_.Enabled -eq $false } | % {Enable-VMSwitchExtension $_ }";
            
            // The switch name is placed in a single-quoted literal with its quotes escaped, and a
            // null name becomes an empty string. A name containing a quote therefore cannot end
            // the literal and add script text.
            Collection<PSObject> result = RunCmd(cmd);
            // Logs only when the pipeline produced at least one object. An empty result just skips
            // the message.
            if(result.Count > 0) {
                Logger.Writeline("Enabled ACI switch extension on virtual switch");
            }
        }

        /// <summary>
        /// Removes every instance of both switch-level features (the ACI config and the scope data)
        /// from the named switch. It then removes the scope port feature from each adapter attached
        /// to that switch. Errors are logged and swallowed, and a partial cleanup is not rolled
        /// back.
        /// </summary>
        public void CleanupSwitchACIData(string switchName)
        {
            try
            {
                // Unlike the single-instance removal above, this loops over all instances, so
                // duplicates are cleared too. Adapters are matched by SwitchName with -All, which
                // includes management OS adapters connected to the switch.
                ScriptBlock sb = ScriptBlock.Create(@"
                                    param($switchName);
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();
                                    $switchOpaqueData = New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.SwitchFilterOpaqueData -Property @{VMMDomain=''; VMMController=''; VMMCtrlrHostOrIP=''; AnyCastIP=''; NonEnglish='';}; 
                                    $switchProps = Get-VMSwitchExtensionSwitchFeature -FeatureId 61097E76-544D-44AC-90C0-CDB2B95AAAAA -SwitchName $switchName;
                                    if( $switchProps -ne $null ) {
                                        foreach( $switchProp in $switchProps ) {
                                            $logOut += 'PropUpdate: Clean up switch config data';
                                            $results = Remove-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $switchProp;
                                        }
                                    }

                                    $switchProps = Get-VMSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50 -SwitchName $switchName;
                                    if( $switchProps -ne $null ) {
                                        foreach( $switchProp in $switchProps ) {
                                            $logOut += 'PropUpdate: Clean up switch opflex scope cont data';
                                            $results = Remove-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $switchProp;
                                        }
                                    }

                                    $vmNics =  Get-VMNetworkAdapter -all | where-object {$_.SwitchName -eq $switchName};
                                    foreach( $vmNic in $vmNics ){
                                       $portFeatures = Get-VMSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293 -VMNetworkAdapter $vmNic;
                                       foreach( $portFeature in $portFeatures ){
                                           $logOut += 'PropUpdate: Clean up port property data ' + $vmNic.MacAddress;
                                           $results = Remove-VMSwitchExtensionPortFeature -VMSwitchExtensionFeature $portFeature -VMNetworkAdapter $vmNic;
                                       }
                                    }
                                    
                                    $returnData += New-Object -TypeName Calranex.ACI.Opflex.HyperV.Agent.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut};
                                    return $returnData;
                                ");

                object[] args = { switchName };
                // The single argument binds to param($switchName). That name is used both for the
                // feature cmdlets and for the adapter filter.
                Collection<PSObject> psResults = RunScriptBlock(sb, args);

                foreach (PSObject psResult in psResults)
                {
                    if (psResult.BaseObject is PSScriptResult)
                    {
                        PSScriptResult scriptResult = psResult.BaseObject as PSScriptResult;
                        foreach (string logMessage in scriptResult.LogMessages)
                        {
                            Logger.Writeline("{0}", logMessage);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception text is logged here, with no separate line naming the switch.
                Logger.Writeline("{0}", ex.ToString());
            }
        }
    }
}
