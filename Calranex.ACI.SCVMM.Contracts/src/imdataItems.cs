namespace Calranex.ACI.SCVMM.Contracts
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompEpPD {
        
        private string dnField;
        
        private string encapField;
        
        private string encapModeField;
        
        private string primaryEncapField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encap {
            get {
                return this.encapField;
            }
            set {
                this.encapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encapMode {
            get {
                return this.encapModeField;
            }
            set {
                this.encapModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string primaryEncap {
            get {
                return this.primaryEncapField;
            }
            set {
                this.primaryEncapField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompPolCont {
        
        private imdataCompPolContNwsFwPolDef[] nwsFwPolDefField;
        
        [System.Xml.Serialization.XmlElementAttribute("nwsFwPolDef", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataCompPolContNwsFwPolDef[] nwsFwPolDef {
            get {
                return this.nwsFwPolDefField;
            }
            set {
                this.nwsFwPolDefField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompPolContNwsFwPolDef {
        
        private string modeField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mode {
            get {
                return this.modeField;
            }
            set {
                this.modeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompVm {
        
        private imdataCompVmCompVNic[] compVNicField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("compVNic", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataCompVmCompVNic[] compVNic {
            get {
                return this.compVNicField;
            }
            set {
                this.compVNicField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompVmCompVNic {
        
        private string macField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataEpmMacEp {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataError {
        
        private string codeField;
        
        private string textField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string code {
            get {
                return this.codeField;
            }
            set {
                this.codeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFirmwareCtrlrRunning {
        
        private string versionField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvAEPg {
        
        private imdataFvSubnet[] fvSubnetField;
        
        private imdataHealthInst[] healthInstField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("fvSubnet", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvSubnet[] fvSubnet {
            get {
                return this.fvSubnetField;
            }
            set {
                this.fvSubnetField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("healthInst", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataHealthInst[] healthInst {
            get {
                return this.healthInstField;
            }
            set {
                this.healthInstField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvBD {
        
        private imdataFvRsCtx[] fvRsCtxField;
        
        private imdataFvSubnet[] fvSubnetField;
        
        private imdataHealthInst[] healthInstField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("fvRsCtx", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvRsCtx[] fvRsCtx {
            get {
                return this.fvRsCtxField;
            }
            set {
                this.fvRsCtxField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("fvSubnet", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvSubnet[] fvSubnet {
            get {
                return this.fvSubnetField;
            }
            set {
                this.fvSubnetField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("healthInst", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataHealthInst[] healthInst {
            get {
                return this.healthInstField;
            }
            set {
                this.healthInstField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvCEp {
        
        private imdataFvCEpFvIp[] fvIpField;
        
        private string dnField;
        
        private string ipField;
        
        private string lcCField;
        
        private string macField;
        
        [System.Xml.Serialization.XmlElementAttribute("fvIp", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvCEpFvIp[] fvIp {
            get {
                return this.fvIpField;
            }
            set {
                this.fvIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ip {
            get {
                return this.ipField;
            }
            set {
                this.ipField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lcC {
            get {
                return this.lcCField;
            }
            set {
                this.lcCField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvCEpFvIp {
        
        private string addrField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string addr {
            get {
                return this.addrField;
            }
            set {
                this.addrField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvCepNetCfgPol {
        
        private string dnField;
        
        private string dnsSearchSuffixField;
        
        private string dnsServersField;
        
        private string dnsSuffixField;
        
        private string endIpField;
        
        private string nameField;
        
        private string startIpField;
        
        private string winsServersField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dnsSearchSuffix {
            get {
                return this.dnsSearchSuffixField;
            }
            set {
                this.dnsSearchSuffixField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dnsServers {
            get {
                return this.dnsServersField;
            }
            set {
                this.dnsServersField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dnsSuffix {
            get {
                return this.dnsSuffixField;
            }
            set {
                this.dnsSuffixField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string endIp {
            get {
                return this.endIpField;
            }
            set {
                this.endIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string startIp {
            get {
                return this.startIpField;
            }
            set {
                this.startIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string winsServers {
            get {
                return this.winsServersField;
            }
            set {
                this.winsServersField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvCtx {
        
        private imdataHealthInst[] healthInstField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("healthInst", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataHealthInst[] healthInst {
            get {
                return this.healthInstField;
            }
            set {
                this.healthInstField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvnsEncapBlk {
        
        private string fromField;
        
        private string toField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string from {
            get {
                return this.fromField;
            }
            set {
                this.fromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string to {
            get {
                return this.toField;
            }
            set {
                this.toField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvOptedPlanSrvc {
        
        private string descrField;
        
        private string dnField;
        
        private string nameField;
        
        private string srvcDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string srvcDn {
            get {
                return this.srvcDnField;
            }
            set {
                this.srvcDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvOrchsInfo {
        
        private string addrNsNameField;
        
        private string dnField;
        
        private string planField;
        
        private string vipField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string addrNsName {
            get {
                return this.addrNsNameField;
            }
            set {
                this.addrNsNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string plan {
            get {
                return this.planField;
            }
            set {
                this.planField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vip {
            get {
                return this.vipField;
            }
            set {
                this.vipField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvOrchsLBCfg {
        
        private string dnField;
        
        private string mntrField;
        
        private string nameField;
        
        private string portField;
        
        private string protField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mntr {
            get {
                return this.mntrField;
            }
            set {
                this.mntrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string port {
            get {
                return this.portField;
            }
            set {
                this.portField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string prot {
            get {
                return this.protField;
            }
            set {
                this.protField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsBd {
        
        private string dnField;
        
        private string tDnField;
        
        private string tnFvBDNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tnFvBDName {
            get {
                return this.tnFvBDNameField;
            }
            set {
                this.tnFvBDNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsCEpToPathEp {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsCons {
        
        private string dnField;
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsConsIf {
        
        private string dnField;
        
        private string tnVzCPIfNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tnVzCPIfName {
            get {
                return this.tnVzCPIfNameField;
            }
            set {
                this.tnVzCPIfNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsCtx {
        
        private string dnField;
        
        private string stateField;
        
        private string tDnField;
        
        private string tnFvCtxNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tnFvCtxName {
            get {
                return this.tnFvCtxNameField;
            }
            set {
                this.tnFvCtxNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvRsProv {
        
        private string dnField;
        
        private string tnVzBrCPNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tnVzBrCPName {
            get {
                return this.tnVzBrCPNameField;
            }
            set {
                this.tnVzBrCPNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvSubnet {
        
        private imdataFvCepNetCfgPol[] fvCepNetCfgPolField;
        
        private string dnField;
        
        private string ipField;
        
        private string rnField;
        
        private string scopeField;
        
        [System.Xml.Serialization.XmlElementAttribute("fvCepNetCfgPol", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvCepNetCfgPol[] fvCepNetCfgPol {
            get {
                return this.fvCepNetCfgPolField;
            }
            set {
                this.fvCepNetCfgPolField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ip {
            get {
                return this.ipField;
            }
            set {
                this.ipField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string rn {
            get {
                return this.rnField;
            }
            set {
                this.rnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string scope {
            get {
                return this.scopeField;
            }
            set {
                this.scopeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvTenant {
        
        private imdataFvTenantVmmOrchsExtTenant[] vmmOrchsExtTenantField;
        
        private string descrField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("vmmOrchsExtTenant", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataFvTenantVmmOrchsExtTenant[] vmmOrchsExtTenant {
            get {
                return this.vmmOrchsExtTenantField;
            }
            set {
                this.vmmOrchsExtTenantField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataFvTenantVmmOrchsExtTenant {
        
        private string accountNameField;
        
        private string guidField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string accountName {
            get {
                return this.accountNameField;
            }
            set {
                this.accountNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string guid {
            get {
                return this.guidField;
            }
            set {
                this.guidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataHealthInst {
        
        private string curField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cur {
            get {
                return this.curField;
            }
            set {
                this.curField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataInfraAccBndlGrp {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataInfraRsFuncToEpg {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataInfraWiNode {
        
        private string addrField;
        
        private string adminStField;
        
        private string dnField;
        
        private string healthField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string addr {
            get {
                return this.addrField;
            }
            set {
                this.addrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string adminSt {
            get {
                return this.adminStField;
            }
            set {
                this.adminStField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string health {
            get {
                return this.healthField;
            }
            set {
                this.healthField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataL1PhysIf {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataL2BrIf {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataL3extOut {
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataL3extRsEctx {
        
        private string dnField;
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataLacpLagPol {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataLacpLagPolDef {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataNwPathEp {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOpflexIDEp {
        
        private imdataOpflexIDEpOpflexIDEpScopeCont[] opflexIDEpScopeContField;
        
        private string dnField;
        
        private string dpAttrField;
        
        private string encapField;
        
        private string encapModeField;
        
        private string eppdnField;
        
        private string nameField;
        
        private string primaryEncapField;
        
        private string staleField;
        
        [System.Xml.Serialization.XmlElementAttribute("opflexIDEpScopeCont", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataOpflexIDEpOpflexIDEpScopeCont[] opflexIDEpScopeCont {
            get {
                return this.opflexIDEpScopeContField;
            }
            set {
                this.opflexIDEpScopeContField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dpAttr {
            get {
                return this.dpAttrField;
            }
            set {
                this.dpAttrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encap {
            get {
                return this.encapField;
            }
            set {
                this.encapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encapMode {
            get {
                return this.encapModeField;
            }
            set {
                this.encapModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string eppdn {
            get {
                return this.eppdnField;
            }
            set {
                this.eppdnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string primaryEncap {
            get {
                return this.primaryEncapField;
            }
            set {
                this.primaryEncapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string stale {
            get {
                return this.staleField;
            }
            set {
                this.staleField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOpflexIDEpOpflexIDEpScopeCont {
        
        private imdataOpflexIDEpOpflexIDEpScopeContOpflexIDEpScope[] opflexIDEpScopeField;
        
        [System.Xml.Serialization.XmlElementAttribute("opflexIDEpScope", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataOpflexIDEpOpflexIDEpScopeContOpflexIDEpScope[] opflexIDEpScope {
            get {
                return this.opflexIDEpScopeField;
            }
            set {
                this.opflexIDEpScopeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOpflexIDEpOpflexIDEpScopeContOpflexIDEpScope {
        
        private string scopeContDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string scopeContDn {
            get {
                return this.scopeContDnField;
            }
            set {
                this.scopeContDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOpflexODev {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOpflexScopeCont {
        
        private string dnField;
        
        private string lastUpdateTsField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lastUpdateTs {
            get {
                return this.lastUpdateTsField;
            }
            set {
                this.lastUpdateTsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsLDevVipCfg {
        
        private imdataOrchsLDevVipCfgOrchsLDevVipAttr[] orchsLDevVipAttrField;
        
        private string nodeTypeField;
        
        [System.Xml.Serialization.XmlElementAttribute("orchsLDevVipAttr", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataOrchsLDevVipCfgOrchsLDevVipAttr[] orchsLDevVipAttr {
            get {
                return this.orchsLDevVipAttrField;
            }
            set {
                this.orchsLDevVipAttrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string nodeType {
            get {
                return this.nodeTypeField;
            }
            set {
                this.nodeTypeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsLDevVipCfgOrchsLDevVipAttr {
        
        private string nodeAttrField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string nodeAttr {
            get {
                return this.nodeAttrField;
            }
            set {
                this.nodeAttrField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsRsAbsGraphRef {
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsSvcAlloc {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsSvcRsrcPool {
        
        private string dnField;
        
        private string enableSharedGraphsField;
        
        private string nameField;
        
        private string versionField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string enableSharedGraphs {
            get {
                return this.enableSharedGraphsField;
            }
            set {
                this.enableSharedGraphsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataOrchsSvcsIp {
        
        private string addressField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string address {
            get {
                return this.addressField;
            }
            set {
                this.addressField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataPcAggrIf {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataPconsBootStrap {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataStpIf {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataTopSystem {
        
        private string dnField;
        
        private string idField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmAgtStatus {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmCtrlrP {
        
        private string dnField;
        
        private string hostOrIpField;
        
        private string nameField;
        
        private string rootContNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hostOrIp {
            get {
                return this.hostOrIpField;
            }
            set {
                this.hostOrIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string rootContName {
            get {
                return this.rootContNameField;
            }
            set {
                this.rootContNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmEpPD {
        
        private string crtrnEnabledField;
        
        private string customEpgNameField;
        
        private string dnField;
        
        private string encapField;
        
        private string encapModeField;
        
        private string epgPKeyField;
        
        private string eppDnField;
        
        private string nameField;
        
        private string operDelimiterField;
        
        private string pcEnfPrefField;
        
        private string primaryEncapField;
        
        private string typeField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string crtrnEnabled {
            get {
                return this.crtrnEnabledField;
            }
            set {
                this.crtrnEnabledField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string customEpgName {
            get {
                return this.customEpgNameField;
            }
            set {
                this.customEpgNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encap {
            get {
                return this.encapField;
            }
            set {
                this.encapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encapMode {
            get {
                return this.encapModeField;
            }
            set {
                this.encapModeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string epgPKey {
            get {
                return this.epgPKeyField;
            }
            set {
                this.epgPKeyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string eppDn {
            get {
                return this.eppDnField;
            }
            set {
                this.eppDnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string operDelimiter {
            get {
                return this.operDelimiterField;
            }
            set {
                this.operDelimiterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string pcEnfPref {
            get {
                return this.pcEnfPrefField;
            }
            set {
                this.pcEnfPrefField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string primaryEncap {
            get {
                return this.primaryEncapField;
            }
            set {
                this.primaryEncapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmOrchsProvPlan {
        
        private string creShrdSvcField;
        
        private string dnField;
        
        private string mapFvTenantField;
        
        private string maxBDAllowedField;
        
        private string maxCtxAllowedField;
        
        private string maxEPGAllowedField;
        
        private string maxPublicIPAllowedField;
        
        private string nameField;
        
        private string svcRsrcPoolNameField;
        
        private string vpcEnabledField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string creShrdSvc {
            get {
                return this.creShrdSvcField;
            }
            set {
                this.creShrdSvcField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mapFvTenant {
            get {
                return this.mapFvTenantField;
            }
            set {
                this.mapFvTenantField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string maxBDAllowed {
            get {
                return this.maxBDAllowedField;
            }
            set {
                this.maxBDAllowedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string maxCtxAllowed {
            get {
                return this.maxCtxAllowedField;
            }
            set {
                this.maxCtxAllowedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string maxEPGAllowed {
            get {
                return this.maxEPGAllowedField;
            }
            set {
                this.maxEPGAllowedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string maxPublicIPAllowed {
            get {
                return this.maxPublicIPAllowedField;
            }
            set {
                this.maxPublicIPAllowedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string svcRsrcPoolName {
            get {
                return this.svcRsrcPoolNameField;
            }
            set {
                this.svcRsrcPoolNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vpcEnabled {
            get {
                return this.vpcEnabledField;
            }
            set {
                this.vpcEnabledField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmOrchsProvPlanFW {
        
        private string devClusterField;
        
        private string devMgmtIpField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string devCluster {
            get {
                return this.devClusterField;
            }
            set {
                this.devClusterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string devMgmtIp {
            get {
                return this.devMgmtIpField;
            }
            set {
                this.devMgmtIpField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmOrchsProvPlanLB {
        
        private string devClusterField;
        
        private string devMgmtIpField;
        
        private string dipEpgField;
        
        private string dnField;
        
        private string nameField;
        
        private string vipRangeField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string devCluster {
            get {
                return this.devClusterField;
            }
            set {
                this.devClusterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string devMgmtIp {
            get {
                return this.devMgmtIpField;
            }
            set {
                this.devMgmtIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dipEpg {
            get {
                return this.dipEpgField;
            }
            set {
                this.dipEpgField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vipRange {
            get {
                return this.vipRangeField;
            }
            set {
                this.vipRangeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmOrchsProvPlanSrvc {
        
        private string ctrctDnField;
        
        private string descrField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ctrctDn {
            get {
                return this.ctrctDnField;
            }
            set {
                this.ctrctDnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string descr {
            get {
                return this.descrField;
            }
            set {
                this.descrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmPlInf {
        
        private string encapField;
        
        private string epgPKeyField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string encap {
            get {
                return this.encapField;
            }
            set {
                this.encapField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string epgPKey {
            get {
                return this.epgPKeyField;
            }
            set {
                this.epgPKeyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmSvcVM {
        
        private imdataVmmSvcVMVmmVNicPD[] vmmVNicPDField;
        
        private string ctrlrNameField;
        
        private string dnField;
        
        private string vmNameField;
        
        [System.Xml.Serialization.XmlElementAttribute("vmmVNicPD", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataVmmSvcVMVmmVNicPD[] vmmVNicPD {
            get {
                return this.vmmVNicPDField;
            }
            set {
                this.vmmVNicPDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ctrlrName {
            get {
                return this.ctrlrNameField;
            }
            set {
                this.ctrlrNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vmName {
            get {
                return this.vmNameField;
            }
            set {
                this.vmNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVmmSvcVMVmmVNicPD {
        
        private string rnField;
        
        private string vnicNameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string rn {
            get {
                return this.rnField;
            }
            set {
                this.rnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vnicName {
            get {
                return this.vnicNameField;
            }
            set {
                this.vnicNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsAbsGraph {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsAbsNode {
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsAbsParam {
        
        private string srcMappingField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string srcMapping {
            get {
                return this.srcMappingField;
            }
            set {
                this.srcMappingField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsCMgmt {
        
        private string hostField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string host {
            get {
                return this.hostField;
            }
            set {
                this.hostField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsFolderInst {
        
        private imdataVnsFolderInst[] vnsFolderInstField;
        
        private imdataVnsFolderInstVnsParamInst[] vnsParamInstField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("vnsFolderInst", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataVnsFolderInst[] vnsFolderInst {
            get {
                return this.vnsFolderInstField;
            }
            set {
                this.vnsFolderInstField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("vnsParamInst", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataVnsFolderInstVnsParamInst[] vnsParamInst {
            get {
                return this.vnsParamInstField;
            }
            set {
                this.vnsParamInstField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsFolderInstVnsParamInst {
        
        private string keyField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsLBRNatReq {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsLBVSvrReq {
        
        private string ctrctField;
        
        private string graphField;
        
        private string lbNameField;
        
        private string nameField;
        
        private string nodeField;
        
        private string provField;
        
        private string svcGrpPortField;
        
        private string vipIpField;
        
        private string vipPortField;
        
        private string vipSvcTypeField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ctrct {
            get {
                return this.ctrctField;
            }
            set {
                this.ctrctField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string graph {
            get {
                return this.graphField;
            }
            set {
                this.graphField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lbName {
            get {
                return this.lbNameField;
            }
            set {
                this.lbNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string node {
            get {
                return this.nodeField;
            }
            set {
                this.nodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string prov {
            get {
                return this.provField;
            }
            set {
                this.provField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string svcGrpPort {
            get {
                return this.svcGrpPortField;
            }
            set {
                this.svcGrpPortField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vipIp {
            get {
                return this.vipIpField;
            }
            set {
                this.vipIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vipPort {
            get {
                return this.vipPortField;
            }
            set {
                this.vipPortField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vipSvcType {
            get {
                return this.vipSvcTypeField;
            }
            set {
                this.vipSvcTypeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsLDevVip {
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsNATPATReq {
        
        private string consField;
        
        private string ctrctField;
        
        private string graphField;
        
        private string mappedIpField;
        
        private string mappedPortField;
        
        private string natRuleField;
        
        private string nodeField;
        
        private string orderField;
        
        private string provField;
        
        private string realIpField;
        
        private string realPortField;
        
        private string serviceField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cons {
            get {
                return this.consField;
            }
            set {
                this.consField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ctrct {
            get {
                return this.ctrctField;
            }
            set {
                this.ctrctField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string graph {
            get {
                return this.graphField;
            }
            set {
                this.graphField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mappedIp {
            get {
                return this.mappedIpField;
            }
            set {
                this.mappedIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mappedPort {
            get {
                return this.mappedPortField;
            }
            set {
                this.mappedPortField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string natRule {
            get {
                return this.natRuleField;
            }
            set {
                this.natRuleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string node {
            get {
                return this.nodeField;
            }
            set {
                this.nodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string order {
            get {
                return this.orderField;
            }
            set {
                this.orderField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string prov {
            get {
                return this.provField;
            }
            set {
                this.provField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string realIp {
            get {
                return this.realIpField;
            }
            set {
                this.realIpField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string realPort {
            get {
                return this.realPortField;
            }
            set {
                this.realPortField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string service {
            get {
                return this.serviceField;
            }
            set {
                this.serviceField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsRsMDevAtt {
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVnsRsNodeToAbsFuncProf {
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVpcDom {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVpcIf {
        
        private string dnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVzBrCP {
        
        private imdataVzBrCPVzRtCons[] vzRtConsField;
        
        private imdataVzRtProv[] vzRtProvField;
        
        private string dnField;
        
        private string nameField;
        
        [System.Xml.Serialization.XmlElementAttribute("vzRtCons", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataVzBrCPVzRtCons[] vzRtCons {
            get {
                return this.vzRtConsField;
            }
            set {
                this.vzRtConsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("vzRtProv", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public imdataVzRtProv[] vzRtProv {
            get {
                return this.vzRtProvField;
            }
            set {
                this.vzRtProvField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dn {
            get {
                return this.dnField;
            }
            set {
                this.dnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataVzBrCPVzRtCons {
        
        private string tDnField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tDn {
            get {
                return this.tDnField;
            }
            set {
                this.tDnField = value;
            }
        }
    }
}
