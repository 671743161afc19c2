using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using WindowsInstaller;
using Xunit;

namespace ProcIDInstallerCustomActions.Tests
{
    // WMI_CPUINFO is process-wide, so every test stays in this one class and runs in turn.
    public class CustomActionsTests
    {
        private const string Flags = "flags\t\t: fpu vme de pse tsc msr pae mce cx8 apic sep mtrr pge mca cmov pat pse36 clflush dts acpi mmx fxsr sse sse2 ss ht tm pbe\n";
        private static readonly string IntelI7 = Block("Intel(R) Core(TM) i7-4900MQ CPU @ 2.80GHz", 60, 3);

        // One processor block of family 6, as /proc/cpuinfo gives it.
        private static string Block(string name, int model, int stepping) =>
            $"model name\t: {name}\ncpu family\t: 6\nmodel\t\t: {model}\nstepping\t: {stepping}\n" + Flags;

        private static InstallerSession Run(string cpuinfo, params string[] actions)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, cpuinfo);
            Environment.SetEnvironmentVariable("WMI_CPUINFO", path);
            var session = new InstallerSession();
            foreach (string action in actions)
                Assert.Equal(ActionResult.Success, session.Run(action));
            File.Delete(path);
            return session;
        }

        [Fact]
        public void IsIntelProcessor_IntelName_SetsTrue()
        {
            var session = Run(IntelI7, "IsIntelProcessor");
            Assert.Equal("true", session.Properties["IS_INTEL_PROCESSOR"]);
            Assert.Contains("IsIntelProcessor: PASS for the Intel CPU = Intel(R) Core(TM) i7-4900MQ CPU @ 2.80GHz", session.Log);
        }

        [Fact]
        public void IsLegacySupportedProcessor_SignatureInRange_SetsOne()
        {
            var session = Run(IntelI7, "IsLegacySupportedProcessor");
            Assert.Equal("#1", session.Properties["IS_LEGACY_PROCESSOR"]);
            Assert.Contains("IsLegacySupportedProcessor: PASS for CPUID = 198339", session.Log);
        }

        [Theory]
        [InlineData("AMD Ryzen 9 5950X 16-Core Processor", "false")]
        [InlineData("Genuine PENTIUM(R) CPU", "true")]
        [InlineData("Celeron(R) N4020", "true")]
        public void IsIntelProcessor_MatchesIntelPentiumOrCeleronInAnyCase(string name, string expected)
        {
            // Model 60 and stepping 3 keep the signature of the Intel block, so only the name
            // differs between cases.
            var session = Run(Block(name, 60, 3), "IsIntelProcessor");
            Assert.Equal(expected, session.Properties["IS_INTEL_PROCESSOR"]);
        }

        [Fact]
        public void IsLegacySupportedProcessor_SignatureInNoRange_SetsZero()
        {
            // family 6, model 143, stepping 8: signature 0x806F8
            var session = Run(Block("Intel(R) Xeon(R) Platinum 8480+", 143, 8), "IsLegacySupportedProcessor");
            Assert.Equal("#0", session.Properties["IS_LEGACY_PROCESSOR"]);
            Assert.Contains("IsLegacySupportedProcessor: This CPU is not Supported = 526072", session.Log);
        }

        [Fact]
        public void NoNameAndNoSignature_LogEmptyValuesAndSetFalseAndZero()
        {
            // an Arm processor block: no model name, no cpu family
            var session = Run("processor\t: 0\nFeatures\t: fp asimd\nCPU part\t: 0xd0c\n", "IsIntelProcessor", "IsLegacySupportedProcessor");
            Assert.Equal("false", session.Properties["IS_INTEL_PROCESSOR"]);
            Assert.Equal("#0", session.Properties["IS_LEGACY_PROCESSOR"]);
            Assert.Contains("Error: IsIntelProcessor failed for Processor with empty Brandstring", session.Log);
            Assert.Contains("Error: IsLegacySupportedProcessor failed for Processor with empty CPUID", session.Log);
        }
    }
}
