using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Xml.Serialization;
using Calranex.ACI.SCVMM.Contracts;

namespace Calranex.ACI.Opflex.HyperV.Agent
{
    using Utils.Logger;

    /// <summary>The ACI opaque data of the APIC switch (switch feature 10EAE36B-…, written by SCVMM).</summary>
    public class SwitchFilterOpaqueData
    {
        public string VMMDomain { get; set; }
        public string VMMController { get; set; }
        public string VMMCtrlrHostOrIP { get; set; }
        public string AnyCastIP { get; set; }
        public string NonEnglish { get; set; }
    }

    /// <summary>What each PSUtils script returns besides its data.</summary>
    public class PSScriptResult
    {
        public int ExitCode { get; set; }
        public string[] LogMessages { get; set; }
    }

    /// <summary>
    /// Private VLAN mode of a switch port as the agent programs it: a private-VLAN EPG's port is a community port, the
    /// mode PSUtils' VLAN script puts the port in private VLAN mode for (1).
    /// </summary>
    public enum NDIS_SWITCH_PORT_PVLAN_MODE : uint
    {
        NdisSwitchPortPvlanModeUndefined = 0,
        NdisSwitchPortPVlanModeCommunity = 1
    }

    /// <summary>The agent's PowerShell runspace on the Hyper-V host (the Hyper-V module imported).</summary>
    class HypervNvgreUtils : PSUtils
    {
        public void InitRunspace()
        {
            Init();
        }
    }

    /// <summary>NVGRE routing on the host, through the agent's runspace.</summary>
    class HypervNvgreRouting
    {
        readonly HypervNvgreUtils psHelper;

        public HypervNvgreRouting(HypervNvgreUtils psHelper)
        {
            this.psHelper = psHelper;
        }
    }

    /// <summary>
    /// The agent's settings on the APIC switch and its ports (the ACI switch extension's switch and port features),
    /// made through PSUtils on the agent's runspace.
    /// </summary>
    class SwitchFilterBroker
    {
        readonly PSUtils ps = Service.PsHelper;
        string knownSwitchId;

        public SwitchFilterOpaqueData GetSwitchPropertyOpaqueData(string switchName)
        {
            return ps.GetSwitchPropertyOpaqueData(switchName);
        }

        // True when the switch was removed and added again since the last look (a new switch ID): its ACI data is cleaned up.
        public bool CleanupSwitch(string switchName)
        {
            Collection<PSObject> ids = ps.RunScriptBlock(ScriptBlock.Create("param($switchName); (Get-VMSwitch -Name $switchName).Id.ToString()"), new object[] { switchName });
            string id = ids.Count == 1 && ids[0] != null ? ids[0].ToString() : string.Empty;
            // knownSwitchId stays null until the first call, so the first look only records the ID
            // and never reports a reinsertion. The compare ignores case. An empty ID (no switch,
            // or not exactly one result) differs from any recorded non-empty ID, so it also counts
            // as reinserted.
            bool reinserted = knownSwitchId != null && !String.Equals(id, knownSwitchId, StringComparison.OrdinalIgnoreCase);
            knownSwitchId = id;
            if (reinserted)
            {
                Logger.Writeline("Switch {0} was inserted again (ID {1}), cleaning up its ACI data", switchName, id);
                ps.CleanupSwitchACIData(switchName);
            }
            return reinserted;
        }

        public void UpdateSwitchPortVlanID(string macAddress, Int16 vlan, NDIS_SWITCH_PORT_PVLAN_MODE pvlanMode, Int16 secondaryVlan)
        {
            ps.UpdateSwitchPortProperyVlan(macAddress, vlan, pvlanMode, secondaryVlan);
        }

        public void UpdateSwitchDFWFeature(string switchName, int dfwEnable)
        {
            // dfwEnable is passed on unchanged; ReconcileCompFeatures only ever sends 0 or 1.
            ps.UpdateSwitchPropertyACIConfigData(switchName, 0x1, dfwEnable, 0);
        }

        // The scope container as the leaf sent it (XML), under the scope ID that ends its DN.
        public void UpdateSwitchOpflexScopeContainerData(string switchName, imdataOpflexScopeCont scopeCont)
        {
            // The scope ID is the text after the last '-' of the DN, so a DN ending in "-42" gives
            // 42. A tail that is not an unsigned number makes ulong.Parse throw to the caller.
            ulong scopeId = ulong.Parse(scopeCont.dn.Substring(scopeCont.dn.LastIndexOf('-') + 1));
            var stream = new MemoryStream();
            new XmlSerializer(typeof(imdataOpflexScopeCont)).Serialize(stream, scopeCont);
            // The serialized XML bytes go to the switch together with their length.
            byte[] data = stream.ToArray();
            ps.UpdateSwitchPropertyOpflexScopeData(switchName, scopeId, data, data.Length);
        }

        public void RemoveSwitchOpflexScopeConatainerData(string switchName, ulong scopeId)
        {
            ps.RemoveSwitchPropertyOpflexScopeData(switchName, scopeId);
        }

        public void UpdateSwitchPortOpflexScopeID(string macAddress, ulong scopeId)
        {
            ps.UpdateSwitchPortProperyOpflexData(macAddress, scopeId);
        }

        public void RemoveSwitchPortOpflexScopeID(string macAddress, ulong scopeId)
        {
            // Removal is by MAC alone; scopeId is not passed on.
            ps.RemoveSwitchPortProperyOpflexData(macAddress);
        }

        // Port events pending in the switch extension's filter driver: the Hyper-V host offers no channel to it
        // through PowerShell, so none are read.
        public void ReadPendingVLANPortData(ref bool anyProcessed, HashSet<string> dpAttrPortList)
        {
            // Always reports nothing processed and leaves dpAttrPortList untouched.
            anyProcessed = false;
        }
    }
}
