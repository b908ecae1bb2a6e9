/*
 * Drives Hyper-V virtual switch extension features through PowerShell: it reads a switch-level
 * feature into a SwitchFilterOpaqueData, adds, sets or removes switch-level and port-level feature
 * instances, and writes per-port VLAN settings. Each public method follows one path: a
 * RunspaceInvoke turns an embedded script text into a ScriptBlock, an Invoke-Command wraps that
 * block with an ArgumentList that binds to the script's param() list by position, and RunCmd runs
 * it in a fresh runspace. Each script returns a PSScriptResult whose LogMessages the method prints
 * to the console. Exceptions are caught and logged in each public method rather than passed to its
 * caller. After writing a scope, UpdateSwitchPropertyOpflexScopeData calls
 * UpdateSwitchPropertyACIConfigData.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Calranex.ACI.vSwitch.Util {
    /// <summary>
    /// The class has no fields, so calls share no state; every public method builds and disposes
    /// its own RunspaceInvoke, and every RunCmd call builds and disposes its own runspace.
    /// </summary>
    class PSUtils{


        /// <summary>
        /// Returns the only element of a command result, or null when the collection is null, holds
        /// zero or several elements, or holds one null element. For example, a two-item result
        /// gives null rather than its first item.
        /// </summary>
        PSObject GetSingleObj(Collection<PSObject> psObjColl) {
            if (psObjColl == null ||
                psObjColl.Count != 1 ||
                psObjColl[0] == null) {
                return null;
            }
            return (psObjColl[0]);
        }


        /// <summary>
        /// Runs script text in a runspace created and opened for this call alone, and returns
        /// whatever objects the pipeline emits. The pipeline and runspace are disposed in the
        /// finally block on both success and failure, so the returned PSObjects are all that
        /// outlives the call. A failing Invoke is logged with the script text and then rethrown.
        /// </summary>
        Collection<PSObject> RunCmd(string cmd) {

            Runspace runspace;
            // Default configuration; this code registers nothing extra, so each embedded script
            // imports the Hyper-V module itself before using its cmdlets.
            RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
            // Gives the variable a value before the try; on success Invoke's result replaces it.
            Collection<PSObject> psObjColl = new Collection<PSObject>();

            runspace = RunspaceFactory.CreateRunspace(rsConfig);
            runspace.Open();
            Pipeline pipeline = runspace.CreatePipeline();

            // AddScript treats cmd as script text, unlike the Command overload below, which adds a
            // prepared command together with its bound parameters.
            pipeline.Commands.AddScript(cmd);

            try {
                psObjColl = pipeline.Invoke();
                Console.WriteLine("## PS output: {0}", psObjColl.ToString());
            } catch (Exception e) {
                Console.WriteLine("Error executing PS command {0} with exception {1}", cmd, e.Message);
                // Rethrowing lets the public methods' own catch blocks log the failure with the
                // switch name or MAC address that was involved.
                throw e;
            } finally{
                // Runs after Invoke has either returned or thrown. The pipeline is disposed before
                // the runspace that created it.
                pipeline.Stop();
                pipeline.Dispose();
                runspace.Dispose();
            }
            return(psObjColl);
        }


        /// <summary>
        /// Same flow as the string overload, but it runs a prepared Command. Each public method in
        /// this class passes an Invoke-Command carrying a ScriptBlock and an ArgumentList. When a
        /// failure is logged, the Command is formatted through its ToString.
        /// </summary>
        Collection<PSObject> RunCmd(Command cmd) {

            Runspace runspace;
            RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
            Collection<PSObject> psObjColl = new Collection<PSObject>();

            runspace = RunspaceFactory.CreateRunspace(rsConfig);
            runspace.Open();
            Pipeline pipeline = runspace.CreatePipeline();

            // Commands.Add keeps the parameters attached to cmd, so the ScriptBlock and
            // ArgumentList reach Invoke-Command as bound parameters rather than as text to parse.
            pipeline.Commands.Add(cmd);
            
            try
            {
                psObjColl = pipeline.Invoke();
                Console.WriteLine("## PS output: {0}", psObjColl.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("Error executing PS command {0} with exception {1}", cmd, e.Message);
                throw e;
            }
            finally
            {
                pipeline.Stop();
                pipeline.Dispose();
                runspace.Dispose();
            }
            return (psObjColl);
        }

        // Reads Opaque Data from Switch.
        public SwitchFilterOpaqueData GetSwitchPropertyOpaqueData( string SwitchName ){
            // Starts as an empty object, so the caller gets a non-null result with unset fields
            // when the switch has no such feature or when the query throws.
            SwitchFilterOpaqueData ret = new SwitchFilterOpaqueData();
            try { 
                // This RunspaceInvoke only evaluates the script text below into a ScriptBlock. The
                // script body runs later, in the separate runspace that RunCmd creates.
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // Invoking text wrapped in braces evaluates a script-block literal, so the first
                // result's BaseObject is the ScriptBlock itself rather than any output. The script
                // copies five SettingData entries from the first feature instance only, because of
                // the break. It then returns a PSScriptResult with ExitCode 0 followed by the
                // filled object. With no feature on the switch, it returns only a PSScriptResult
                // with ExitCode 1 and an error line.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($switchName);
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();                                    
                                    Import-module Hyper-V -RequiredVersion 1.1;
                                    $switchOpaqueData = New-Object -TypeName Calranex.ACI.vSwitch.Util.SwitchFilterOpaqueData;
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

                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    if( $exitCode -eq 0 ) {
                                        $returnData += $switchOpaqueData; 
                                    }                                      
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // The single element binds by position to $switchName, the first name in the
                // script's param() list.
                Object[] args = { SwitchName };
                // Invoke-Command given a ScriptBlock and no computer name runs the block in
                // RunCmd's runspace, passing ArgumentList in order.
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                // An exception here skips the rest of the try and goes to the catch below, which
                // leaves ret as the empty object.
                ICollection<PSObject> results = RunCmd(cmd);
                runSpace.Dispose();

                // Results are matched by BaseObject type, so their order in the output does not
                // matter. The PSScriptResult only supplies log lines; the SwitchFilterOpaqueData,
                // present only when the script set ExitCode 0, becomes the result.
                foreach (var r in results) { 
                    if (r.BaseObject is PSScriptResult) {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages){
                            Console.WriteLine("{0}", msg );
                        }                        
                    }
                    if (r.BaseObject is SwitchFilterOpaqueData)
                    {
                        // A later match would overwrite an earlier one, but the script emits at
                        // most one such object.
                        ret = r.BaseObject as SwitchFilterOpaqueData;
                    }                                                            
                }
            }
            catch (Exception e)
            {
                // Failures appear only on the console; the method still returns ret, so the return
                // value looks the same as for a switch without the feature.
                Console.WriteLine("Error: ACIOpaqueData: Failed to query Opaque Data. Switch: {0} ", SwitchName);
                Console.WriteLine("{0}", e.ToString());
            }

            return (ret);
        }


        /// <summary>
        /// Sets two settings of one switch feature. Flags selects which apply: bit 0x1 lets
        /// DFWEnable update DFWEnabled, and bit 0x2 lets uSegEnable update IPuSegEnabled. A value
        /// is written only when it differs from the stored one. For example, Flags 3 can change
        /// both settings, while Flags 2 ignores DFWEnable. Nothing is returned, and failures are
        /// only logged.
        /// </summary>
        public void UpdateSwitchPropertyACIConfigData(string SwitchName, int Flags, int DFWEnable, int uSegEnable ) {
            try
            {
                // Used only to turn the script text into a ScriptBlock; it is disposed after the
                // results have been printed.
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // If the switch lacks the feature, the script takes a default instance from the
                // system template and sets $updateNeeded at once, so Add runs even when Flags
                // selects neither bit. Otherwise Set rewrites the existing instance, and only when
                // a selected setting changed. In a test such as $dfwEnable -eq $true, the boolean
                // converts to the int on the left, so 1 means true and 0 means false. A value like
                // 2 matches neither and leaves the setting unchanged.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($switchName,$Flags, $dfwEnable,$uSegEnable);    
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();
                                    $updateNeeded = $false;
                                    $addFeature = $false;
                                    Import-module Hyper-V -RequiredVersion 1.1;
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
    
                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // Order must match param($switchName,$Flags,$dfwEnable,$uSegEnable); each int
                // arrives in the script as a number, not as a boolean.
                Object[] args = { SwitchName, Flags, DFWEnable, uSegEnable };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                // Only the LogMessages are read from the script's result. The confirmation line
                // after the loop is printed whenever RunCmd returned without throwing.
                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }                    
                }
                runSpace.Dispose();
                Console.WriteLine("ACIConfig: Scope Updated Switch:{0} DFW:{1} uSeg:{2}" ,SwitchName, DFWEnable, uSegEnable );
            }
            catch (Exception e){
                // Logs the requested values, not the ones stored on the switch, because nothing
                // here reads them back.
                Console.WriteLine("Error: ACIConfig: Failed to update ACI Config. Switch:{0} DFW:{1} uSeg:{2}", SwitchName, DFWEnable, uSegEnable);
                Console.WriteLine("{0}", e.ToString());
            }
        }

        /// <summary>
        /// Writes one scope entry as a switch feature instance keyed by its scopeid. An instance
        /// whose scopeid equals ScopeId is rewritten with the new ScopeValArray; otherwise a new
        /// instance is added. A second call with the same ScopeId therefore updates that instance
        /// rather than adding another. After the write, the method switches on the IPuSegEnabled
        /// setting through UpdateSwitchPropertyACIConfigData.
        /// </summary>
        public void UpdateSwitchPropertyOpflexScopeData( string SwitchName, ulong ScopeId, byte [] ScopeData, int len ){
            try {
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // The foreach loop variable doubles as the search result: break leaves it on the
                // match, and setting it to $null on each miss leaves $null when nothing matches.
                // Since it starts as $null, it also stays null when the switch has no instances at
                // all. No match takes a fresh instance from the system template and uses Add; a
                // match uses Set. ScopeValArray receives the byte array as passed in.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($switchName, $ScopeId, $scopeData );
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();    
                                    $scopeFeature = $null;
                                    $addFeature = $false;
                                    Import-module Hyper-V -RequiredVersion 1.1;
                                    $scopeFeatures = Get-VMSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50 -SwitchName $switchName;
                                    foreach( $scopeFeature in $scopeFeatures ){
                                        if( $scopeFeature.SettingData['scopeid'] -eq $ScopeId ){           
                                            break;
                                        } else {
                                            $scopeFeature = $null;
                                        }
                                    }

                                    if( $scopeFeature -eq $null ) {
                                        $scopeFeature = Get-VMSystemSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50;                 
                                        $addFeature = $true;
                                    }

                                    $scopeFeature.SettingData['scopeid'] = $ScopeId;
                                    $scopeFeature.SettingData['ScopeValArray'] = $scopeData;
     
                                    if( $addFeature ){
                                        $results = Add-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $scopeFeature;
                                    }
                                    else {
                                        $results = Set-VMSwitchExtensionSwitchFeature -SwitchName $switchName -VMSwitchExtensionFeature $scopeFeature;
                                    }         
                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // Positional order matches param($switchName, $ScopeId, $scopeData) in the script
                // above.
                Object[] args = { SwitchName, ScopeId, ScopeData };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }                    
                }
                runSpace.Dispose();
                // Reached only when RunCmd did not throw, so the ACI config call below also runs
                // only after a scope write completed without an exception.
                Console.WriteLine("ScopeUpdate: Scope Updated Switch: {0} Scope Cont: {1}", SwitchName,ScopeId);

                // Flags 2 selects only the IPuSegEnabled bit (2 AND 0x1 is 0, 2 AND 0x2 is 2), so
                // DFWEnable 0 is ignored and IPuSegEnabled becomes 1 if it differs. That method
                // catches its own exceptions, so a failure there is logged by it and never reaches
                // the catch below.
                UpdateSwitchPropertyACIConfigData(SwitchName, 2, 0, 1);

            }
            catch (Exception e)
            {
                Console.WriteLine("Error: ScopeUpdate: Failed to update scope. Switch: {0} Scope Cont: {1}", SwitchName, ScopeId );
                Console.WriteLine("{0}", e.ToString());
            }
        }

        /// <summary>
        /// Removes the switch feature instance whose scopeid equals ScopeId; the break stops at the
        /// first match, so only one instance is removed. When nothing matches, nothing is removed
        /// and the method still prints its update line.
        /// </summary>
        public void RemoveSwitchPropertyOpflexScopeData(string SwitchName, ulong ScopeId )
        {
            try
            {
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // The script walks the instances of the scope feature, keeps the first one whose
                // scopeid matches, and passes it to Remove-VMSwitchExtensionSwitchFeature. With no
                // instances on the switch, it only adds an error line to the log.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($switchName, $ScopeId );
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();    
                                    $scopeFeature = $null;
                                    Import-module Hyper-V -RequiredVersion 1.1;
                                    $switchProps = Get-VMSwitchExtensionSwitchFeature -FeatureId cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50 -SwitchName $switchName;
                                    if( $switchProps -ne $null ) {
                                        foreach( $switchProp in $switchProps ) {
                                            if( $switchProp.SettingData['scopeid'] -eq $ScopeId ){
                                                $scopeFeature = $switchProp;
                                                break;
                                                $exitCode = 0;
                                            }           
                                        }
                                    }
                                    else {
                                        $logOut += 'Error: No opaque data present on switch.';
                                    }                                       
                                    if( $scopeFeature -ne $null ){
                                        Remove-VMSwitchExtensionSwitchFeature -VMSwitchExtensionFeature $scopeFeature
                                    }
                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // Binds by position to param($switchName, $ScopeId).
                Object[] args = { SwitchName, ScopeId };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }
                }
                runSpace.Dispose();
                Console.WriteLine("ScopeUpdate: Scope Updated Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: ScopeUpdate: Failed to update scope. Switch: {0} Scope Cont: {1}", SwitchName, ScopeId);
                Console.WriteLine("{0}", e.ToString());
            }
        }


        /// <summary>
        /// Tags a network adapter, found by MAC address, with a scope id through a port feature. An
        /// existing instance on the adapter is rewritten with Set; otherwise an instance from the
        /// system template is added. Get-VMNetworkAdapter -All searches adapters across all VMs
        /// rather than one VM. String -eq in PowerShell ignores case, but MacAddress must otherwise
        /// match the adapter's own string form.
        /// </summary>
        public void UpdateSwitchPortProperyOpflexData( string MacAddress, ulong ScopeId ) {

            try
            {
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // The adapter lookup happens inside the script, so the MAC search and the feature
                // write run in the same runspace. scopeid is the only setting this script writes
                // on the port feature.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($MACAddress, $ScopeId );
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();    
                                    $scopeFeature = $null;
                                    $addFeature = $false;
                                    Import-module Hyper-V -RequiredVersion 1.1;
                                    $netAdapter = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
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

                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // Binds by position to param($MACAddress, $ScopeId).
                Object[] args = { MacAddress, ScopeId };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }
                }
                // Disposed only on the success path, after the log lines have been printed.
                runSpace.Dispose();
                Console.WriteLine("PortUpdate: ScopeID Changed MAC: {0} ScopeID: {1}", MacAddress, ScopeId);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: PortUpdate: Failed to change ScopeId. MAC: {0} VLAN: {1}", MacAddress, ScopeId);
                Console.WriteLine("{0}", e.ToString());
            }
        }

        /// <summary>
        /// Removes the port feature from the adapter with this MAC address when the adapter has
        /// one. When it has none, nothing changes and the removal line is still printed.
        /// </summary>
        public void RemoveSwitchPortProperyOpflexData( string MacAddress ) {

            try
            {
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // Unlike the update scripts, this one never uses the system template; it acts only
                // on an instance already on the adapter.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($MACAddress);
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();     
                                    Import-module Hyper-V -RequiredVersion 1.1;  
                                    $netAdapter = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
                                    $portFeature = Get-VMSwitchExtensionPortFeature -FeatureId b21fc3b3-f6b1-4dba-be2b-a2df747a7293 -VMNetworkAdapter $netAdapter;
    
                                    if( $portFeature -ne $null ) {
                                        $results = Remove-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                    }
                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // The single element binds to $MACAddress.
                Object[] args = { MacAddress };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }
                }
                runSpace.Dispose();
                Console.WriteLine("PortUpdate: ScopeID removed MAC: {0}", MacAddress);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: PortUpdate: Failed to remove ScopeId. MAC: {0}", MacAddress);
                Console.WriteLine("{0}", e.ToString());
            }
        }

        /// <summary>
        /// Sets a port's VLAN through a port feature, adding the feature from the system template
        /// when the adapter has none. PvlanMode chooses the layout. A mode whose value is 1 writes
        /// OperationMode 3, puts vlan in PrimaryVlanId and SecondaryVlanId as given, and clears
        /// AccessVlanId. Any other mode writes OperationMode 1, puts vlan in AccessVlanId, and
        /// zeroes the three PVLAN fields.
        /// </summary>
        public void UpdateSwitchPortProperyVlan(string MacAddress, short vlan,  NDIS_SWITCH_PORT_PVLAN_MODE PvlanMode = NDIS_SWITCH_PORT_PVLAN_MODE.NdisSwitchPortPvlanModeUndefined, short SecondaryVlanId = 0 )
        {
            try
            {
                RunspaceInvoke runSpace = new RunspaceInvoke();

                // Example: vlan 100 with a mode other than 1 gives AccessVlanId 100, with
                // PvlanMode, PrimaryVlanId and SecondaryVlanId all 0. Vlan 100 with mode 1 and
                // SecondaryVlanId 200 gives PrimaryVlanId 100, SecondaryVlanId 200 and
                // AccessVlanId 0. Both branches write all five fields, so no value from an earlier
                // layout survives a change between them.
                ScriptBlock scriptBlock = runSpace.Invoke(@"{
                                    param($MACAddress, $vlan, $pvlanMode, $secondaryvlanid );
                                    $logOut = @();                                       
                                    $exitCode = 1;
                                    $returnData = @();    
                                    $scopeFeature = $null;
                                    $addFeature = $false;
                                    Import-module Hyper-V -RequiredVersion 1.1; 
                                    $netAdapter = Get-VMNetworkAdapter -All | Where-Object {$_.MacAddress -eq $MACAddress };
                                    $portFeature = Get-VMSwitchExtensionPortFeature -FeatureId 952c5004-4465-451c-8cb8-fa9ab382b773 -VMNetworkAdapter $netAdapter;
    
                                    if( $portFeature -eq $null ) {
                                        $portFeature = Get-VMSystemSwitchExtensionPortFeature -FeatureId 952c5004-4465-451c-8cb8-fa9ab382b773;
                                        $addFeature = $true;
                                    }
    
                                    if($pvlanMode -eq 1){
                                        $portFeature.SettingData['OperationMode'] = 3;
                                        $portFeature.SettingData['PvlanMode'] = $pvlanMode;
                                        $portFeature.SettingData['PrimaryVlanId'] = $vlan;
                                        $portFeature.SettingData['SecondaryVlanId'] = $secondaryvlanid;
                                        $portFeature.SettingData['AccessVlanId'] = 0;
                                    }
                                    else{
                                        $portFeature.SettingData['OperationMode'] = 1;
                                        $portFeature.SettingData['AccessVlanId'] = $vlan;
                                        $portFeature.SettingData['PvlanMode'] = 0;
                                        $portFeature.SettingData['PrimaryVlanId'] = 0;
                                        $portFeature.SettingData['SecondaryVlanId'] = 0;
                                    }

                                    if( $addFeature ) {
                                        $results = Add-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                    } else {
                                        $results = Set-VMSwitchExtensionPortFeature -VMNetworkAdapter $netAdapter -VMSwitchExtensionFeature $portFeature;
                                    }

                                    $returnData += New-Object -TypeName Calranex.ACI.vSwitch.Util.PSScriptResult -Property @{ExitCode=$exitCode; LogMessages=$logOut}; 
                                    return $returnData;
                                }")[0].BaseObject as ScriptBlock;

                // Order matches param($MACAddress, $vlan, $pvlanMode, $secondaryvlanid). The enum
                // value is compared with 1 inside the script, so its numeric value decides the
                // branch.
                Object[] args = { MacAddress, vlan, PvlanMode, SecondaryVlanId };
                Command cmd = new Command("Invoke-Command");
                CommandParameter cmdParam0 = new CommandParameter("ScriptBlock", scriptBlock);
                CommandParameter cmdParam1 = new CommandParameter("ArgumentList", args);
                cmd.Parameters.Add(cmdParam0);
                cmd.Parameters.Add(cmdParam1);

                ICollection<PSObject> results = RunCmd(cmd);

                foreach (var r in results)
                {
                    if (r.BaseObject is PSScriptResult)
                    {
                        var scriptResult = r.BaseObject as PSScriptResult;
                        foreach (string msg in scriptResult.LogMessages)
                        {
                            Console.WriteLine("{0}", msg);
                        }
                    }                    
                }                
                runSpace.Dispose();
                // Prints the requested vlan only; the layout chosen by PvlanMode and
                // SecondaryVlanId is not echoed here.
                Console.WriteLine("PortUpdate: Vlan Changed MAC: {0} VLAN: {1}", MacAddress, vlan );
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: PortUpdate: Failed to change Vlan. MAC: {0} VLAN: {1}", MacAddress, vlan);
                Console.WriteLine("{0}", e.ToString());
            }
        }
    }        
}
