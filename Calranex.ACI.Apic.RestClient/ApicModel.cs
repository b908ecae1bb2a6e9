// APIC policy model classes posted by ApicClient (PolUpdate, CompProvUpdate and the service updates):
// the policy universe (polUni), tenant trees (fvTenant), the compute controller inventory (compCtrlr) and the
// L4-7 folder instances (vnsFolderInst). Same XML shape as the xsd-generated classes of 009 (APIC class names as
// element names, attributes as strings, children as arrays); global namespace like 009's APCConfig_XMLTypes.cs,
// so that every caller sees them whatever namespaces it imports.
using System.Xml.Schema;
using System.Xml.Serialization;

[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public partial class fvTenant
{
    /// <summary>
    /// Each XML attribute name is the property name itself, so renaming a property here changes the
    /// XML that is written. A null string is left out, so only the attributes that were set appear.
    /// Because XmlRoot has no ElementName, the document element takes the class name,
    /// &lt;fvTenant&gt;. This makes the class name part of the XML too, unlike the nested classes,
    /// whose element names come from the strings in their parent's XmlElement attributes.
    /// </summary>
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    /// <summary>
    /// An array marked with XmlElement is written as flat siblings with no wrapper element, and a
    /// null or empty array writes nothing. For example, fvAp holding two items, with every other
    /// array null, gives &lt;fvTenant name="t"&gt;&lt;fvAp name="a"/&gt;&lt;fvAp
    /// name="b"/&gt;&lt;/fvTenant&gt;. The Unqualified form keeps the children in no namespace, the
    /// same as the root.
    /// </summary>
    [XmlElement("fvAp", Form = XmlSchemaForm.Unqualified)] public fvTenantFvAp[] fvAp { get; set; }
    /// <summary>
    /// XmlSerializer writes the element groups in the order the properties are declared, so every
    /// fvAp is written before any fvBD. Moving a property moves its whole group in the output. On
    /// reading, each child element is matched to its property by the string given in XmlElement.
    /// </summary>
    [XmlElement("fvBD", Form = XmlSchemaForm.Unqualified)] public fvTenantFvBD[] fvBD { get; set; }
    [XmlElement("fvCtx", Form = XmlSchemaForm.Unqualified)] public fvTenantFvCtx[] fvCtx { get; set; }
    [XmlElement("fvnsAddrInst", Form = XmlSchemaForm.Unqualified)] public fvTenantFvnsAddrInst[] fvnsAddrInst { get; set; }
    [XmlElement("l3extOut", Form = XmlSchemaForm.Unqualified)] public fvTenantL3extOut[] l3extOut { get; set; }
    [XmlElement("vmmOrchsExtTenant", Form = XmlSchemaForm.Unqualified)] public fvTenantVmmOrchsExtTenant[] vmmOrchsExtTenant { get; set; }
    [XmlElement("vnsLDevIf", Form = XmlSchemaForm.Unqualified)] public fvTenantVnsLDevIf[] vnsLDevIf { get; set; }
    [XmlElement("vzFilter", Form = XmlSchemaForm.Unqualified)] public fvTenantVzFilter[] vzFilter { get; set; }
    [XmlElement("vzBrCP", Form = XmlSchemaForm.Unqualified)] public fvTenantVzBrCP[] vzBrCP { get; set; }
    [XmlElement("vzCPIf", Form = XmlSchemaForm.Unqualified)] public fvTenantVzCPIf[] vzCPIf { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvAp
{
    /// <summary>
    /// The C# class name never appears in the XML, because the element is named by the string
    /// "fvAp" in the parent's XmlElement. So this class can be renamed freely, but that string
    /// cannot be changed without changing the XML. AnonymousType only stops the type from being
    /// exported to schemas as a named type.
    /// </summary>
    [XmlAttribute] public string name { get; set; }
    [XmlElement("fvAEPg", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPg[] fvAEPg { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPg
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string pcEnfPref { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("fvRsBd", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvRsBd[] fvRsBd { get; set; }
    [XmlElement("fvRsDomAtt", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvRsDomAtt[] fvRsDomAtt { get; set; }
    [XmlElement("fvRsCons", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvRsCons[] fvRsCons { get; set; }
    /// <summary>
    /// This property and the next two use top-level class names instead of nested ones. Two of
    /// those classes are reused elsewhere: fvRsConsIf under l3extInstP, and fvSubnet under fvBD.
    /// Adding a member to either class changes the XML in every place it appears.
    /// </summary>
    [XmlElement("fvRsConsIf", Form = XmlSchemaForm.Unqualified)] public fvRsConsIf[] fvRsConsIf { get; set; }
    [XmlElement("fvRsProv", Form = XmlSchemaForm.Unqualified)] public fvRsProv[] fvRsProv { get; set; }
    /// <summary>
    /// fvSubnet also carries XmlRoot, but that only matters when a subnet is serialized on its own.
    /// Nested here, its element name comes from this XmlElement string.
    /// </summary>
    [XmlElement("fvSubnet", Form = XmlSchemaForm.Unqualified)] public fvSubnet[] fvSubnet { get; set; }
    [XmlElement("fvOrchsInfo", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvOrchsInfo[] fvOrchsInfo { get; set; }
    /// <summary>
    /// Each service policy entry can carry a whole vnsFolderInst tree, with folders nested inside
    /// folders. The recursion is declared in the vnsFolderInst class itself.
    /// </summary>
    [XmlElement("vnsSvcPol", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgVnsSvcPol[] vnsSvcPol { get; set; }
    [XmlElement("vnsNATPATReq", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgVnsNATPATReq[] vnsNATPATReq { get; set; }
    [XmlElement("vnsLBVSvrReq", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgVnsLBVSvrReq[] vnsLBVSvrReq { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvRsBd
{
    [XmlAttribute] public string tnFvBDName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvRsDomAtt
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvRsCons
{
    [XmlAttribute] public string status { get; set; }
    [XmlAttribute] public string tnVzBrCPName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvOrchsInfo
{
    [XmlAttribute] public string addrNsName { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string needVip { get; set; }
    [XmlAttribute] public string plan { get; set; }
    /// <summary>
    /// When both arrays are set, every fvOrchsLBCfg element is written before any fvOptedPlanSrvc
    /// element, because that is the declaration order.
    /// </summary>
    [XmlElement("fvOrchsLBCfg", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvOrchsInfoFvOrchsLBCfg[] fvOrchsLBCfg { get; set; }
    [XmlElement("fvOptedPlanSrvc", Form = XmlSchemaForm.Unqualified)] public fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc[] fvOptedPlanSrvc { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvOrchsInfoFvOrchsLBCfg
{
    [XmlAttribute] public string mntr { get; set; }
    [XmlAttribute] public string name { get; set; }
    /// <summary>
    /// Ports and protocols are plain strings, written and read back exactly as they are, with no
    /// numeric parsing. A caller sets port to "443" rather than to a number, and nothing in this
    /// class checks the range.
    /// </summary>
    [XmlAttribute] public string port { get; set; }
    [XmlAttribute] public string prot { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc
{
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string srvcDn { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgVnsSvcPol
{
    [XmlAttribute] public string ctrct { get; set; }
    [XmlAttribute] public string graph { get; set; }
    [XmlAttribute] public string node { get; set; }
    [XmlAttribute] public string status { get; set; }
    /// <summary>
    /// A property can share its type's name here because the enclosing class is a different one.
    /// Inside vnsFolderInst itself, the same child list has to be named vnsFolderInst1.
    /// </summary>
    [XmlElement("vnsFolderInst", Form = XmlSchemaForm.Unqualified)] public vnsFolderInst[] vnsFolderInst { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgVnsNATPATReq
{
    /// <summary>
    /// Every NAT field, including the addresses, ports and order, is a string written exactly as
    /// set; order "1" is emitted as order="1". Comparing or sorting these values requires parsing
    /// them first, because string order puts "10" before "2".
    /// </summary>
    [XmlAttribute] public string cons { get; set; }
    [XmlAttribute] public string ctrct { get; set; }
    [XmlAttribute] public string graph { get; set; }
    [XmlAttribute] public string mappedIp { get; set; }
    [XmlAttribute] public string mappedPort { get; set; }
    [XmlAttribute] public string natRule { get; set; }
    [XmlAttribute] public string node { get; set; }
    [XmlAttribute] public string order { get; set; }
    [XmlAttribute] public string prov { get; set; }
    [XmlAttribute] public string realIp { get; set; }
    [XmlAttribute] public string realPort { get; set; }
    [XmlAttribute] public string service { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvApFvAEPgVnsLBVSvrReq
{
    [XmlAttribute] public string ctrct { get; set; }
    [XmlAttribute] public string graph { get; set; }
    [XmlAttribute] public string lbName { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string node { get; set; }
    [XmlAttribute] public string prov { get; set; }
    /// <summary>
    /// svcGrpPort and vipPort are text like the other ports. An unset one is null, so it is left
    /// out of the element rather than written as zero.
    /// </summary>
    [XmlAttribute] public string svcGrpPort { get; set; }
    [XmlAttribute] public string svcGrpSvcType { get; set; }
    [XmlAttribute] public string vipIp { get; set; }
    [XmlAttribute] public string vipPort { get; set; }
    [XmlAttribute] public string vipSvcType { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvBD
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("fvRsCtx", Form = XmlSchemaForm.Unqualified)] public fvTenantFvBDFvRsCtx[] fvRsCtx { get; set; }
    /// <summary>
    /// This list uses the same fvSubnet class as the EPG's subnet list, so both places accept the
    /// same attributes and fvCepNetCfgPol children.
    /// </summary>
    [XmlElement("fvSubnet", Form = XmlSchemaForm.Unqualified)] public fvSubnet[] fvSubnet { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvBDFvRsCtx
{
    [XmlAttribute] public string tnFvCtxName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvCtx
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvnsAddrInst
{
    [XmlAttribute] public string addrType { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string skipGwVal { get; set; }
    [XmlAttribute] public string status { get; set; }
    /// <summary>
    /// Each address block is written as its own &lt;fvnsUcastAddrBlk&gt; sibling. A pool with two
    /// ranges needs two array items, not one element holding both.
    /// </summary>
    [XmlElement("fvnsUcastAddrBlk", Form = XmlSchemaForm.Unqualified)] public fvTenantFvnsAddrInstFvnsUcastAddrBlk[] fvnsUcastAddrBlk { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantFvnsAddrInstFvnsUcastAddrBlk
{
    /// <summary>
    /// In C#, from is only a contextual keyword, so it is a legal property name and maps to the
    /// attribute from. Both bounds are text, and this class does not compare them with each other.
    /// </summary>
    [XmlAttribute] public string from { get; set; }
    [XmlAttribute] public string to { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantL3extOut
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("l3extInstP", Form = XmlSchemaForm.Unqualified)] public fvTenantL3extOutL3extInstP[] l3extInstP { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantL3extOutL3extInstP
{
    [XmlAttribute] public string name { get; set; }
    /// <summary>
    /// This reuses the top-level fvRsConsIf class that fvAEPg also uses, so its status and
    /// tnVzCPIfName attributes are written the same way in both places.
    /// </summary>
    [XmlElement("fvRsConsIf", Form = XmlSchemaForm.Unqualified)] public fvRsConsIf[] fvRsConsIf { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVmmOrchsExtTenant
{
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVnsLDevIf
{
    [XmlAttribute] public string ldev { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzFilter
{
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("vzEntry", Form = XmlSchemaForm.Unqualified)] public fvTenantVzFilterVzEntry[] vzEntry { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzFilterVzEntry
{
    /// <summary>
    /// Every entry field is a string written exactly as set. Setting only dFromPort leaves dToPort
    /// null, so the element carries the first attribute and omits the second.
    /// </summary>
    [XmlAttribute] public string dFromPort { get; set; }
    [XmlAttribute] public string dToPort { get; set; }
    [XmlAttribute] public string etherT { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string prot { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzBrCP
{
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string scope { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("vzSubj", Form = XmlSchemaForm.Unqualified)] public fvTenantVzBrCPVzSubj[] vzSubj { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzBrCPVzSubj
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("vzRsSubjFiltAtt", Form = XmlSchemaForm.Unqualified)] public fvTenantVzBrCPVzSubjVzRsSubjFiltAtt[] vzRsSubjFiltAtt { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzBrCPVzSubjVzRsSubjFiltAtt
{
    [XmlAttribute] public string tnVzFilterName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzCPIf
{
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("vzRsIf", Form = XmlSchemaForm.Unqualified)] public fvTenantVzCPIfVzRsIf[] vzRsIf { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvTenantVzCPIfVzRsIf
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public partial class fvSubnet
{
    /// <summary>
    /// Like fvTenant, this class can be a root: serialized on its own, it produces a
    /// &lt;fvSubnet&gt; document element in no namespace. The same class is also used as a nested
    /// child of both fvBD and fvAEPg.
    /// </summary>
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string ip { get; set; }
    [XmlAttribute] public string scope { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("fvCepNetCfgPol", Form = XmlSchemaForm.Unqualified)] public fvSubnetFvCepNetCfgPol[] fvCepNetCfgPol { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvSubnetFvCepNetCfgPol
{
    [XmlAttribute] public string dnsServers { get; set; }
    [XmlAttribute] public string endIp { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string startIp { get; set; }
    [XmlAttribute] public string winsServers { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvRsConsIf
{
    /// <summary>
    /// This class is top-level because both fvAEPg and l3extInstP use it. Its class name is never
    /// written; only the element name fvRsConsIf given by each parent appears.
    /// </summary>
    [XmlAttribute] public string status { get; set; }
    [XmlAttribute] public string tnVzCPIfName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class fvRsProv
{
    [XmlAttribute] public string status { get; set; }
    [XmlAttribute] public string tnVzBrCPName { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class vnsFolderInst
{
    /// <summary>
    /// Each folder has its own string attributes, a list of subfolders and a list of parameters. A
    /// service configuration therefore forms a tree of these objects that can be any depth.
    /// </summary>
    [XmlAttribute] public string ctrctNameOrLbl { get; set; }
    [XmlAttribute] public string graphNameOrLbl { get; set; }
    [XmlAttribute] public string key { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string nodeNameOrLbl { get; set; }
    [XmlAttribute] public string status { get; set; }
    /// <summary>
    /// C# does not allow a member to have the same name as its enclosing type, hence the suffix 1.
    /// The XmlElement string keeps the element name as vnsFolderInst, so the suffix never appears
    /// in the XML. Serialization recurses through this list, writing each subfolder inside its
    /// parent, and a null list ends the recursion at that folder.
    /// </summary>
    [XmlElement("vnsFolderInst", Form = XmlSchemaForm.Unqualified)] public vnsFolderInst[] vnsFolderInst1 { get; set; }
    /// <summary>
    /// Within a folder, every subfolder element is written before any vnsParamInst element, because
    /// vnsFolderInst1 is declared first.
    /// </summary>
    [XmlElement("vnsParamInst", Form = XmlSchemaForm.Unqualified)] public vnsFolderInstVnsParamInst[] vnsParamInst { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class vnsFolderInstVnsParamInst
{
    [XmlAttribute] public string key { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string value { get; set; }
}

[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public partial class polUni
{
    /// <summary>
    /// polUni is another root class, written as &lt;polUni&gt; in no namespace. Its tenants use
    /// polUniFvTenant, a separate and smaller tenant class than the root fvTenant. Members added to
    /// fvTenant therefore do not appear in tenants written under polUni, and the reverse also
    /// holds.
    /// </summary>
    [XmlAttribute] public string dn { get; set; }
    /// <summary>
    /// The element name here is fvTenant, the same as the root class name, but the type written is
    /// polUniFvTenant. That type has only dn, name, fvAp, fvCtx and orchsSvcRsrcPool.
    /// </summary>
    [XmlElement("fvTenant", Form = XmlSchemaForm.Unqualified)] public polUniFvTenant[] fvTenant { get; set; }
    [XmlElement("vmmProvP", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvP[] vmmProvP { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenant
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    /// <summary>
    /// This is a different class from fvTenantFvAp. Its EPGs carry only a name and orchsLDevVipCfg
    /// children, with none of the contract, subnet or service children found in the fvTenant model.
    /// </summary>
    [XmlElement("fvAp", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvAp[] fvAp { get; set; }
    [XmlElement("fvCtx", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvCtx[] fvCtx { get; set; }
    [XmlElement("orchsSvcRsrcPool", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantOrchsSvcRsrcPool[] orchsSvcRsrcPool { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvAp
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("fvAEPg", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvApFvAEPg[] fvAEPg { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvApFvAEPg
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("orchsLDevVipCfg", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvApFvAEPgOrchsLDevVipCfg[] orchsLDevVipCfg { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvApFvAEPgOrchsLDevVipCfg
{
    [XmlAttribute] public string nodeType { get; set; }
    [XmlElement("orchsLDevVipAttr", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr[] orchsLDevVipAttr { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr
{
    [XmlAttribute] public string nodeAttr { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvCtx
{
    [XmlAttribute] public string name { get; set; }
    /// <summary>
    /// Contexts here carry orchsConfig children instead of the dn and status attributes of
    /// fvTenantFvCtx. The two context classes share only name.
    /// </summary>
    [XmlElement("orchsConfig", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvCtxOrchsConfig[] orchsConfig { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvCtxOrchsConfig
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("orchsSvcsIp", Form = XmlSchemaForm.Unqualified)] public polUniFvTenantFvCtxOrchsConfigOrchsSvcsIp[] orchsSvcsIp { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantFvCtxOrchsConfigOrchsSvcsIp
{
    /// <summary>
    /// address is copied as a plain string, with no format check in this class.
    /// </summary>
    [XmlAttribute] public string address { get; set; }
    [XmlAttribute] public string name { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniFvTenantOrchsSvcRsrcPool
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvP
{
    /// <summary>
    /// vendor is the only attribute on vmmProvP. Beneath it, each domain holds controller profiles
    /// with their vmmPlInf entries, and orchestrator providers with their plans.
    /// </summary>
    [XmlAttribute] public string vendor { get; set; }
    [XmlElement("vmmDomP", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomP[] vmmDomP { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomP
{
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    /// <summary>
    /// Within each domain, all controller profiles are written before any orchestrator provider
    /// because of declaration order. Either list can be null, and is then omitted.
    /// </summary>
    [XmlElement("vmmCtrlrP", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmCtrlrP[] vmmCtrlrP { get; set; }
    [XmlElement("vmmOrchsProv", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmOrchsProv[] vmmOrchsProv { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmCtrlrP
{
    [XmlAttribute] public string hostOrIp { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string scope { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlElement("vmmPlInf", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf[] vmmPlInf { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf
{
    /// <summary>
    /// These fields are strings like all the rest. On writing, a null field is omitted; on reading,
    /// a field absent from the XML stays null.
    /// </summary>
    [XmlAttribute] public string encap { get; set; }
    [XmlAttribute] public string epgPKey { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string remoteErrMsg { get; set; }
    [XmlAttribute] public string remoteOperIssues { get; set; }
    [XmlAttribute] public string state { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmOrchsProv
{
    [XmlAttribute] public string name { get; set; }
    [XmlElement("vmmOrchsProvPlan", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan[] vmmOrchsProvPlan { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan
{
    /// <summary>
    /// Limits such as maxBDAllowed and maxEPGAllowed are strings, not numbers. A value like "5" is
    /// written exactly as set and must be parsed by whoever reads it. A null limit is omitted
    /// entirely rather than written as zero.
    /// </summary>
    [XmlAttribute] public string creShrdSvc { get; set; }
    [XmlAttribute] public string mapFvTenant { get; set; }
    [XmlAttribute] public string maxBDAllowed { get; set; }
    [XmlAttribute] public string maxCtxAllowed { get; set; }
    [XmlAttribute] public string maxEPGAllowed { get; set; }
    [XmlAttribute] public string maxPublicIPAllowed { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlAttribute] public string svcRsrcPoolName { get; set; }
    [XmlAttribute] public string vpcEnabled { get; set; }
    /// <summary>
    /// A plan can list firewall, load balancer and service entries, written in that order: FW
    /// first, then LB, then Srvc.
    /// </summary>
    [XmlElement("vmmOrchsProvPlanFW", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanFW[] vmmOrchsProvPlanFW { get; set; }
    [XmlElement("vmmOrchsProvPlanLB", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB[] vmmOrchsProvPlanLB { get; set; }
    [XmlElement("vmmOrchsProvPlanSrvc", Form = XmlSchemaForm.Unqualified)] public polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanSrvc[] vmmOrchsProvPlanSrvc { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanFW
{
    [XmlAttribute] public string devCluster { get; set; }
    [XmlAttribute] public string devMgmtIp { get; set; }
    [XmlAttribute] public string name { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB
{
    /// <summary>
    /// This class has the same devCluster and devMgmtIp attributes as the FW class, plus dipEpg and
    /// vipRange. The two classes are unrelated types, so a change meant for both must be made in
    /// each.
    /// </summary>
    [XmlAttribute] public string devCluster { get; set; }
    [XmlAttribute] public string devMgmtIp { get; set; }
    [XmlAttribute] public string dipEpg { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string vipRange { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanSrvc
{
    [XmlAttribute] public string ctrctDn { get; set; }
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string status { get; set; }
}

[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public partial class compCtrlr
{
    /// <summary>
    /// compCtrlr is the last root class. When it is read back, XmlSerializer by default skips
    /// attributes and elements that have no matching property, so extra data in a reply does not
    /// fail deserialization. Anything absent from the reply leaves its property null.
    /// </summary>
    [XmlAttribute] public string apiVer { get; set; }
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string domName { get; set; }
    [XmlAttribute] public string hostOrIp { get; set; }
    [XmlAttribute] public string lastInventorySt { get; set; }
    [XmlAttribute] public string lastInventoryTS { get; set; }
    [XmlAttribute] public string model { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string operSt { get; set; }
    [XmlAttribute] public string rev { get; set; }
    [XmlAttribute] public string rootContName { get; set; }
    [XmlAttribute] public string scope { get; set; }
    [XmlAttribute] public string ser { get; set; }
    [XmlAttribute] public string status { get; set; }
    [XmlAttribute] public string vendor { get; set; }
    /// <summary>
    /// The four child groups are independent arrays. Label definitions sit here at controller
    /// level, separate from the label values attached to each VM.
    /// </summary>
    [XmlElement("hvsLNode", Form = XmlSchemaForm.Unqualified)] public compCtrlrHvsLNode[] hvsLNode { get; set; }
    [XmlElement("compHv", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompHv[] compHv { get; set; }
    [XmlElement("compVm", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVm[] compVm { get; set; }
    [XmlElement("compLabelDef", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompLabelDef[] compLabelDef { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrHvsLNode
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string lacpEnable { get; set; }
    [XmlAttribute] public string lacpMode { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlElement("hvsExtPol", Form = XmlSchemaForm.Unqualified)] public compCtrlrHvsLNodeHvsExtPol[] hvsExtPol { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrHvsLNodeHvsExtPol
{
    /// <summary>
    /// This is the only attribute property whose C# name differs from its XML name. The explicit
    /// "operSt" fixes the XML name, so renaming this property has no effect on the XML, whereas
    /// renaming any property without an explicit name does change it.
    /// </summary>
    [XmlAttribute("operSt")] public string OperSt { get; set; }
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string corrEpPD { get; set; }
    [XmlAttribute] public string endEncap { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlAttribute] public string startEncap { get; set; }
    [XmlAttribute] public string type { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompHv
{
    /// <summary>
    /// A hypervisor lists its host NICs and management NICs as separate arrays. Host NICs hold
    /// compRsUlPol children and management NICs hold compRsMgmtPol children, each with its own
    /// class.
    /// </summary>
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string countUplink { get; set; }
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlAttribute] public string os { get; set; }
    [XmlAttribute] public string state { get; set; }
    [XmlElement("compHpNic", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompHvCompHpNic[] compHpNic { get; set; }
    [XmlElement("compMgmtNic", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompHvCompMgmtNic[] compMgmtNic { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompHvCompHpNic
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string displayName { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string duplexMode { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string linkSpeed { get; set; }
    [XmlAttribute] public string mac { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlAttribute] public string operSt { get; set; }
    [XmlElement("compRsUlPol", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompHvCompHpNicCompRsUlPol[] compRsUlPol { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompHvCompHpNicCompRsUlPol
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompHvCompMgmtNic
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string displayName { get; set; }
    [XmlAttribute] public string ip { get; set; }
    [XmlAttribute] public string mac { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string operSt { get; set; }
    [XmlElement("compRsMgmtPol", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompHvCompMgmtNicCompRsMgmtPol[] compRsMgmtPol { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompHvCompMgmtNicCompRsMgmtPol
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVm
{
    /// <summary>
    /// A VM points to its hypervisor through compRsHv children that carry a tDn string. Nothing in
    /// these classes resolves that string to a compCtrlrCompHv object.
    /// </summary>
    [XmlAttribute] public string cfgdOs { get; set; }
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlAttribute] public string os { get; set; }
    [XmlAttribute] public string state { get; set; }
    [XmlElement("compRsHv", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompRsHv[] compRsHv { get; set; }
    [XmlElement("compLabelVal", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompLabelVal[] compLabelVal { get; set; }
    [XmlElement("compVNic", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompVNic[] compVNic { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompRsHv
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompLabelVal
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
    [XmlAttribute] public string value { get; set; }
    [XmlElement("compRsDef", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompLabelValCompRsDef[] compRsDef { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompLabelValCompRsDef
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompVNic
{
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string descr { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string ip { get; set; }
    [XmlAttribute] public string mac { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string operSt { get; set; }
    /// <summary>
    /// A vNIC's ip attribute and its compIp children are independent properties. Deserialization
    /// fills each as it finds it, and does not reconcile the two.
    /// </summary>
    [XmlElement("compIp", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompVNicCompIp[] compIp { get; set; }
    [XmlElement("compRsDlPol", Form = XmlSchemaForm.Unqualified)] public compCtrlrCompVmCompVNicCompRsDlPol[] compRsDlPol { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompVNicCompIp
{
    [XmlAttribute] public string addr { get; set; }
    [XmlAttribute] public string childAction { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompVmCompVNicCompRsDlPol
{
    [XmlAttribute] public string tDn { get; set; }
}

[XmlType(AnonymousType = true)]
public partial class compCtrlrCompLabelDef
{
    /// <summary>
    /// Label definitions are read as a flat list under compCtrlr. A compLabelVal on a VM refers to
    /// them only through the tDn string of its compRsDef children, which these classes never
    /// resolve to a definition object.
    /// </summary>
    [XmlAttribute] public string childAction { get; set; }
    [XmlAttribute] public string dn { get; set; }
    [XmlAttribute] public string guid { get; set; }
    [XmlAttribute] public string name { get; set; }
    [XmlAttribute] public string oid { get; set; }
}
