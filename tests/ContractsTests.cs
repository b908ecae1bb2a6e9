/*
 * Checks that the SCVMM contract types read APIC data. An imdata reply deserializes through
 * XmlSerializer into one typed item per child element, in document order. Abbreviation takes its
 * infra pool from the shipped ApicVMMInfraConfig.xml and its anycast address from its argument.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Calranex.ACI.SCVMM.Contracts;
using Xunit;

namespace Calranex.ACI.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void ApicReplyDeserializesIntoTypedItems()
        {
            const string reply = @"<imdata totalCount=""4"">
  <vmmCtrlrP dn=""uni/vmmp-Microsoft/dom-d1/ctrlr-c1"" name=""c1"" hostOrIp=""127.0.0.1"" rootContName=""cloud1""/>
  <fvTenant name=""t1"" descr=""acme""><vmmOrchsExtTenant accountName=""a@b"" guid=""g-1""/></fvTenant>
  <fvSubnet dn=""uni/tn-t1/BD-b1/subnet-[10.1.0.1/24]"" ip=""10.1.0.1/24"" scope=""public"">
    <fvCepNetCfgPol name=""p1"" startIp=""10.1.0.10"" endIp=""10.1.0.20""/>
  </fvSubnet>
  <fvBD name=""b1""><fvRsCtx tnFvCtxName=""ctx1""/></fvBD>
</imdata>";
            // XmlSerializer picks each item's class by element name, so vmmCtrlrP becomes
            // imdataVmmCtrlrP; attributes fill same-named fields and nested elements fill arrays,
            // as the asserts below read them.
            var data = (imdata)new XmlSerializer(typeof(imdata)).Deserialize(new StringReader(reply));

            Assert.Equal(4, data.Items.Length);
            var ctrlr = Assert.IsType<imdataVmmCtrlrP>(data.Items[0]);
            Assert.Equal("cloud1", ctrlr.rootContName);
            Assert.Equal("127.0.0.1", ctrlr.hostOrIp);
            var tenant = Assert.IsType<imdataFvTenant>(data.Items[1]);
            Assert.Equal("t1", tenant.name);
            Assert.Equal("g-1", tenant.vmmOrchsExtTenant.Single().guid);
            var subnet = Assert.IsType<imdataFvSubnet>(data.Items[2]);
            Assert.Equal("10.1.0.1/24", subnet.ip);
            Assert.Equal("10.1.0.20", subnet.fvCepNetCfgPol[0].endIp);
            Assert.Equal("ctx1", Assert.IsType<imdataFvBD>(data.Items[3]).fvRsCtx[0].tnFvCtxName);
        }

        [Fact]
        public void AbbreviationTakesTheShippedInfraConfig()
        {
            Abbreviation.InitApicVMMAbbreviation(string.Empty);

            // The test reads the same shipped file, so it follows whatever subnet and gateway that
            // file holds instead of fixed values.
            var pool = XDocument.Load(Path.Combine(Abbreviation.xmlAssemblyDirectory, "ApicVMMInfraConfig.xml"))
                .Descendants("SCVMMIPPool").Single();
            Assert.Equal((string)pool.Element("IpSubnetAddr"), Abbreviation.ipPool_IpSubnetAddr);
            Assert.NotEqual(Abbreviation.tenantIpPool_IpSubnetAddr, Abbreviation.ipPool_IpSubnetAddr);
            Assert.Equal((string)pool.Element("DefaultGateway"), Abbreviation.ipPool_DefaultGateway);
            Assert.Equal("127.0.0.1", Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP);
            Assert.Equal("apicInfraNetwork", Abbreviation.PREFIX_InfraVMNetwork_2);
            Assert.Equal(SCVMMEncapType.ENCAPT_VLAN, Abbreviation.PREFIX_InfraVMNetwork_EncapType);

            // A second call with an address replaces the anycast IP, so initialization can be
            // repeated in one process.
            Abbreviation.InitApicVMMAbbreviation("198.51.100.7");
            Assert.Equal("198.51.100.7", Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP);
        }
    }
}
