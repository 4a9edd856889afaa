namespace EvbeFen.BilingualManager.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void DeviceCodeIsStableUnderOrderCaseAndSpacingAndDiffersByProduct()
    {
        DeviceIdentity identity = DeviceIdentity.Create("griptape-nodes-bilingual", new FixedComponents(
            ("smbios-system-uuid", "3d1219c7-c4c5-404a"), ("smbios-processor-id-0", "178BFBFF 00B00F21")));
        DeviceIdentity reordered = DeviceIdentity.Create(" Griptape-Nodes-Bilingual ", new FixedComponents(
            (" SMBIOS-PROCESSOR-ID-0", "  178bfbff   00b00f21 "), ("smbios-system-uuid", "3D1219C7-C4C5-404A"), ("disk-serial", "X")));

        Assert.Matches(@"^NBH(-[A-HJ-NP-Z2-9]{4}){5}$", identity.DeviceCode);
        Assert.Equal(identity, reordered);
        Assert.NotEqual(identity.DeviceCode, DeviceIdentity.Create("other-product", new FixedComponents(
            ("smbios-system-uuid", "3d1219c7-c4c5-404a"), ("smbios-processor-id-0", "178BFBFF 00B00F21"))).DeviceCode);
    }

    [Fact]
    public void NoApprovedComponentIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => DeviceIdentity.Create("griptape-nodes-bilingual",
            new FixedComponents(("machine-guid", "1234"), ("smbios-baseboard-serial", "   "))));
    }
}
