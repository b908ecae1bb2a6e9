using System;


/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzEntry {
    
    private string dFromPortField;
    
    private string dToPortField;
    
    private string descrField;
    
    private string dnField;
    
    private string etherTField;
    
    private string nameField;
    
    private string protField;
    
    private string sFromPortField;
    
    private string sToPortField;
    
    private string statusField;
    
    private string tcpRulesField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dFromPort {
        get {
            return this.dFromPortField;
        }
        set {
            this.dFromPortField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dToPort {
        get {
            return this.dToPortField;
        }
        set {
            this.dToPortField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string descr {
        get {
            return this.descrField;
        }
        set {
            this.descrField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string etherT {
        get {
            return this.etherTField;
        }
        set {
            this.etherTField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string prot {
        get {
            return this.protField;
        }
        set {
            this.protField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string sFromPort {
        get {
            return this.sFromPortField;
        }
        set {
            this.sFromPortField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string sToPort {
        get {
            return this.sToPortField;
        }
        set {
            this.sToPortField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tcpRules {
        get {
            return this.tcpRulesField;
        }
        set {
            this.tcpRulesField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzGraphCont {
    
    private string childActionField;
    
    private string descrField;
    
    private string dnField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string monPolDnField;
    
    private string nameField;
    
    private string ownerKeyField;

    private string ownerTagField;
    
    private string statusField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string descr {
        get {
            return this.descrField;
        }
        set {
            this.descrField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string monPolDn {
        get {
            return this.monPolDnField;
        }
        set {
            this.monPolDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ownerKey {
        get {
            return this.ownerKeyField;
        }
        set {
            this.ownerKeyField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ownerTag {
        get {
            return this.ownerTagField;
        }
        set {
            this.ownerTagField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzGraphDef {
    
    private string childActionField;
    
    private string descrField;
    
    private string dnField;
    
    private string graphDnField;
    
    private string graphTermDnField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string monPolDnField;
    
    private string nameField;
    
    private string ownerDnField;
    
    private string ownerKeyField;
    
    private string ownerTagField;
    
    private string statusField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string descr {
        get {
            return this.descrField;
        }
        set {
            this.descrField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string graphDn {
        get {
            return this.graphDnField;
        }
        set {
            this.graphDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string graphTermDn {
        get {
            return this.graphTermDnField;
        }
        set {
            this.graphTermDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string monPolDn {
        get {
            return this.monPolDnField;
        }
        set {
            this.monPolDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ownerDn {
        get {
            return this.ownerDnField;
        }
        set {
            this.ownerDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ownerKey {
        get {
            return this.ownerKeyField;
        }
        set {
            this.ownerKeyField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ownerTag {
        get {
            return this.ownerTagField;
        }
        set {
            this.ownerTagField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzRsIf {
    
    private string dnField;
    
    private string tDnField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzRsSubjFiltAtt {
    
    private string childActionField;
    
    private string dnField;
    
    private string forceResolveField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string monPolDnField;
    
    private string pPKeyField;
    
    private string rTypeField;
    
    private string stateField;
    
    private string stateQualField;
    
    private string statusField;
    
    private string tClField;
    
    private string tContextDnField;
    
    private string tDnField;
    
    private string tRnField;
    
    private string tTypeField;
    
    private string tnVzFilterNameField;
    
    private string uidField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string forceResolve {
        get {
            return this.forceResolveField;
        }
        set {
            this.forceResolveField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string monPolDn {
        get {
            return this.monPolDnField;
        }
        set {
            this.monPolDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string pPKey {
        get {
            return this.pPKeyField;
        }
        set {
            this.pPKeyField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string rType {
        get {
            return this.rTypeField;
        }
        set {
            this.rTypeField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string state {
        get {
            return this.stateField;
        }
        set {
            this.stateField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string stateQual {
        get {
            return this.stateQualField;
        }
        set {
            this.stateQualField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tCl {
        get {
            return this.tClField;
        }
        set {
            this.tClField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tContextDn {
        get {
            return this.tContextDnField;
        }
        set {
            this.tContextDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tDn {
        get {
            return this.tDnField;
        }
        set {
            this.tDnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tRn {
        get {
            return this.tRnField;
        }
        set {
            this.tRnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tType {
        get {
            return this.tTypeField;
        }
        set {
            this.tTypeField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tnVzFilterName {
        get {
            return this.tnVzFilterNameField;
        }
        set {
            this.tnVzFilterNameField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzRtConsIf {
    
    private string childActionField;
    
    private string dnField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string statusField;
    
    private string tClField;
    
    private string tDnField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tCl {
        get {
            return this.tClField;
        }
        set {
            this.tClField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzRtIf {
    
    private string childActionField;
    
    private string dnField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string statusField;
    
    private string tClField;
    
    private string tDnField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tCl {
        get {
            return this.tClField;
        }
        set {
            this.tClField = value;
        }
    }
    
    /// <remarks/>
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

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
public class imdataVzRtProv {
    
    private string childActionField;
    
    private string dnField;
    
    private string lcOwnField;
    
    private string modTsField;
    
    private string statusField;
    
    private string tClField;
    
    private string tDnField;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string childAction {
        get {
            return this.childActionField;
        }
        set {
            this.childActionField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string dn {
        get {
            return this.dnField;
        }
        set {
            this.dnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string lcOwn {
        get {
            return this.lcOwnField;
        }
        set {
            this.lcOwnField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string modTs {
        get {
            return this.modTsField;
        }
        set {
            this.modTsField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string tCl {
        get {
            return this.tClField;
        }
        set {
            this.tClField = value;
        }
    }
    
    /// <remarks/>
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
