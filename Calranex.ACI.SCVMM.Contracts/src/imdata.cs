namespace Calranex.ACI.SCVMM.Contracts
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class imdata {
        
        private object[] itemsField;
        
        [System.Xml.Serialization.XmlElementAttribute("vmmEpPD", typeof(imdataVmmEpPD), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmOrchsProvPlan", typeof(imdataVmmOrchsProvPlan), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("orchsSvcsIp", typeof(imdataOrchsSvcsIp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("aaaVMMCertificateRule", typeof(imdataAaaVMMCertificateRule), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("arpAdjEp", typeof(imdataArpAdjEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("compCtrlr", typeof(imdataCompCtrlr), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("compEpPD", typeof(imdataCompEpPD), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("compPolCont", typeof(imdataCompPolCont), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("compVm", typeof(imdataCompVm), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("epmMacEp", typeof(imdataEpmMacEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("error", typeof(imdataError), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("firmwareCtrlrRunning", typeof(imdataFirmwareCtrlrRunning), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvAEPg", typeof(imdataFvAEPg), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvBD", typeof(imdataFvBD), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvCEp", typeof(imdataFvCEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzRtProv", typeof(imdataVzRtProv), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvCtx", typeof(imdataFvCtx), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvOptedPlanSrvc", typeof(imdataFvOptedPlanSrvc), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvOrchsInfo", typeof(imdataFvOrchsInfo), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvOrchsLBCfg", typeof(imdataFvOrchsLBCfg), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsBd", typeof(imdataFvRsBd), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsCEpToPathEp", typeof(imdataFvRsCEpToPathEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsCons", typeof(imdataFvRsCons), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsConsIf", typeof(imdataFvRsConsIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsCtx", typeof(imdataFvRsCtx), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvRsProv", typeof(imdataFvRsProv), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvSubnet", typeof(imdataFvSubnet), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvTenant", typeof(imdataFvTenant), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvnsEncapBlk", typeof(imdataFvnsEncapBlk), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("healthInst", typeof(imdataHealthInst), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("infraAccBndlGrp", typeof(imdataInfraAccBndlGrp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("infraRsFuncToEpg", typeof(imdataInfraRsFuncToEpg), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("infraWiNode", typeof(imdataInfraWiNode), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("l1PhysIf", typeof(imdataL1PhysIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("l2BrIf", typeof(imdataL2BrIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("l3extOut", typeof(imdataL3extOut), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("l3extRsEctx", typeof(imdataL3extRsEctx), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("lacpLagPol", typeof(imdataLacpLagPol), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("lacpLagPolDef", typeof(imdataLacpLagPolDef), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("nwPathEp", typeof(imdataNwPathEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("opflexIDEp", typeof(imdataOpflexIDEp), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("opflexODev", typeof(imdataOpflexODev), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("opflexScopeCont", typeof(imdataOpflexScopeCont), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("orchsLDevVipCfg", typeof(imdataOrchsLDevVipCfg), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("orchsRsAbsGraphRef", typeof(imdataOrchsRsAbsGraphRef), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("orchsSvcAlloc", typeof(imdataOrchsSvcAlloc), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("orchsSvcRsrcPool", typeof(imdataOrchsSvcRsrcPool), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("pcAggrIf", typeof(imdataPcAggrIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("pconsBootStrap", typeof(imdataPconsBootStrap), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("stpIf", typeof(imdataStpIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("topSystem", typeof(imdataTopSystem), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmAgtStatus", typeof(imdataVmmAgtStatus), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmCtrlrP", typeof(imdataVmmCtrlrP), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("fvCepNetCfgPol", typeof(imdataFvCepNetCfgPol), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmOrchsProvPlanFW", typeof(imdataVmmOrchsProvPlanFW), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmOrchsProvPlanLB", typeof(imdataVmmOrchsProvPlanLB), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmOrchsProvPlanSrvc", typeof(imdataVmmOrchsProvPlanSrvc), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmPlInf", typeof(imdataVmmPlInf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vmmSvcVM", typeof(imdataVmmSvcVM), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsAbsGraph", typeof(imdataVnsAbsGraph), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsAbsNode", typeof(imdataVnsAbsNode), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsAbsParam", typeof(imdataVnsAbsParam), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsCMgmt", typeof(imdataVnsCMgmt), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsFolderInst", typeof(imdataVnsFolderInst), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsLBRNatReq", typeof(imdataVnsLBRNatReq), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsLBVSvrReq", typeof(imdataVnsLBVSvrReq), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsLDevVip", typeof(imdataVnsLDevVip), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsNATPATReq", typeof(imdataVnsNATPATReq), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsRsMDevAtt", typeof(imdataVnsRsMDevAtt), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vnsRsNodeToAbsFuncProf", typeof(imdataVnsRsNodeToAbsFuncProf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vpcDom", typeof(imdataVpcDom), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vpcIf", typeof(imdataVpcIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzBrCP", typeof(imdataVzBrCP), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzEntry", typeof(imdataVzEntry), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzGraphCont", typeof(imdataVzGraphCont), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzGraphDef", typeof(imdataVzGraphDef), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzRsIf", typeof(imdataVzRsIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzRsSubjFiltAtt", typeof(imdataVzRsSubjFiltAtt), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzRtConsIf", typeof(imdataVzRtConsIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlElementAttribute("vzRtIf", typeof(imdataVzRtIf), Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataAaaVMMCertificateRule {
        
        private string certDnField;
        
        private string childActionField;
        
        private string descrField;
        
        private string dnField;
        
        private string lcOwnField;
        
        private string modTsField;
        
        private string nameField;
        
        private string ownerKeyField;
        
        private string ownerTagField;
        
        private string statusField;
        
        private string uidField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string certDn {
            get {
                return this.certDnField;
            }
            set {
                this.certDnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string childAction {
            get {
                return this.childActionField;
            }
            set {
                this.childActionField = value;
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
        public string lcOwn {
            get {
                return this.lcOwnField;
            }
            set {
                this.lcOwnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string modTs {
            get {
                return this.modTsField;
            }
            set {
                this.modTsField = value;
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
        public string ownerKey {
            get {
                return this.ownerKeyField;
            }
            set {
                this.ownerKeyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ownerTag {
            get {
                return this.ownerTagField;
            }
            set {
                this.ownerTagField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string uid {
            get {
                return this.uidField;
            }
            set {
                this.uidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataArpAdjEp {
        
        private string dnField;
        
        private string ifIdField;
        
        private string ipField;
        
        private string macField;
        
        private string physIfIdField;
        
        private string statusField;
        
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
        public string ifId {
            get {
                return this.ifIdField;
            }
            set {
                this.ifIdField = value;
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
        public string mac {
            get {
                return this.macField;
            }
            set {
                this.macField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string physIfId {
            get {
                return this.physIfIdField;
            }
            set {
                this.physIfIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class imdataCompCtrlr {
        
        private string apiVerField;
        
        private string childActionField;
        
        private string ctrlrPKeyField;
        
        private string deployIssuesField;
        
        private string descrField;
        
        private string dnField;
        
        private string domNameField;
        
        private string dvsVersionField;
        
        private string hostOrIpField;
        
        private string idField;
        
        private string inventoryStartTSField;
        
        private string inventoryTrigStField;
        
        private string keyField;
        
        private string lastEventIdField;
        
        private string lastEventTSField;
        
        private string lastInventoryStField;
        
        private string lastInventoryTSField;
        
        private string lcOwnField;
        
        private string modTsField;
        
        private string modeField;
        
        private string modelField;
        
        private string monPolDnField;
        
        private string nameField;
        
        private string operStField;
        
        private string portField;
        
        private string remoteErrMsgField;
        
        private string remoteOperIssuesField;
        
        private string revField;
        
        private string rootContNameField;
        
        private string scopeField;
        
        private string serField;
        
        private string setDeployIssuesField;
        
        private string setRemoteOperIssuesField;
        
        private string statusField;
        
        private string unsetDeployIssuesField;
        
        private string unsetRemoteOperIssuesField;
        
        private string usrField;
        
        private string vendorField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string apiVer {
            get {
                return this.apiVerField;
            }
            set {
                this.apiVerField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string childAction {
            get {
                return this.childActionField;
            }
            set {
                this.childActionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ctrlrPKey {
            get {
                return this.ctrlrPKeyField;
            }
            set {
                this.ctrlrPKeyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string deployIssues {
            get {
                return this.deployIssuesField;
            }
            set {
                this.deployIssuesField = value;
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
        public string domName {
            get {
                return this.domNameField;
            }
            set {
                this.domNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dvsVersion {
            get {
                return this.dvsVersionField;
            }
            set {
                this.dvsVersionField = value;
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
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string inventoryStartTS {
            get {
                return this.inventoryStartTSField;
            }
            set {
                this.inventoryStartTSField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string inventoryTrigSt {
            get {
                return this.inventoryTrigStField;
            }
            set {
                this.inventoryTrigStField = value;
            }
        }
        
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
        public string lastEventId {
            get {
                return this.lastEventIdField;
            }
            set {
                this.lastEventIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lastEventTS {
            get {
                return this.lastEventTSField;
            }
            set {
                this.lastEventTSField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lastInventorySt {
            get {
                return this.lastInventoryStField;
            }
            set {
                this.lastInventoryStField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lastInventoryTS {
            get {
                return this.lastInventoryTSField;
            }
            set {
                this.lastInventoryTSField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lcOwn {
            get {
                return this.lcOwnField;
            }
            set {
                this.lcOwnField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string modTs {
            get {
                return this.modTsField;
            }
            set {
                this.modTsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mode {
            get {
                return this.modeField;
            }
            set {
                this.modeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string model {
            get {
                return this.modelField;
            }
            set {
                this.modelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string monPolDn {
            get {
                return this.monPolDnField;
            }
            set {
                this.monPolDnField = value;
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
        public string operSt {
            get {
                return this.operStField;
            }
            set {
                this.operStField = value;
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
        public string remoteErrMsg {
            get {
                return this.remoteErrMsgField;
            }
            set {
                this.remoteErrMsgField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string remoteOperIssues {
            get {
                return this.remoteOperIssuesField;
            }
            set {
                this.remoteOperIssuesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string rev {
            get {
                return this.revField;
            }
            set {
                this.revField = value;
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
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string scope {
            get {
                return this.scopeField;
            }
            set {
                this.scopeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ser {
            get {
                return this.serField;
            }
            set {
                this.serField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string setDeployIssues {
            get {
                return this.setDeployIssuesField;
            }
            set {
                this.setDeployIssuesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string setRemoteOperIssues {
            get {
                return this.setRemoteOperIssuesField;
            }
            set {
                this.setRemoteOperIssuesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string unsetDeployIssues {
            get {
                return this.unsetDeployIssuesField;
            }
            set {
                this.unsetDeployIssuesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string unsetRemoteOperIssues {
            get {
                return this.unsetRemoteOperIssuesField;
            }
            set {
                this.unsetRemoteOperIssuesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string usr {
            get {
                return this.usrField;
            }
            set {
                this.usrField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vendor {
            get {
                return this.vendorField;
            }
            set {
                this.vendorField = value;
            }
        }
    }
}
