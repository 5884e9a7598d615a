/*
 * Runs the built BraviMex program against fake machine files and checks what it prints and the XML
 * it writes. MakeTree fills a temporary folder with sys and proc files. Run starts the program in
 * a child process with WMI_ROOT set to that folder, so the System.Management classes read those
 * files. The last test drives InformationExtractor directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BraviMex;
using Xunit;

namespace BraviMex.Tests
{
    public class ProgramTests
    {
        // Makes a WMI_ROOT tree in a new temporary folder from pairs of relative path and content.
        private static string MakeTree(params string[] files)
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            // Arguments are read as path/content pairs, so an odd count throws on the last path,
            // and no arguments give an empty folder.
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return root;
        }

        // Runs the built BraviMex.dll as a user does and returns what it prints.
        private static string Run(string root, string workingDirectory, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BraviMex.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["WMI_ROOT"] = root;
            using Process process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a child that fills the pipe cannot
            // stall waiting for a reader.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public void WritesTheIdentityToTheGivenPath()
        {
            string root = MakeTree(
                "sys/class/dmi/id/sys_vendor", " Acme Corp\n",
                "proc/cpuinfo",
                "processor\t: 0\nvendor_id\t: GenuineIntel\nmodel\t\t: 85\nmodel name\t: Xeon\nstepping\t: 4\nphysical id\t: 0\ncpu cores\t: 1\n\n" +
                "processor\t: 1\nvendor_id\t: AuthenticAMD\nmodel\t\t: 49\nmodel name\t: EPYC\nstepping\t: 2\nphysical id\t: 1\ncpu cores\t: 4\n\n" +
                "processor\t: 2\nvendor_id\t: AuthenticAMD\nmodel\t\t: 49\nmodel name\t: EPYC\nstepping\t: 2\nphysical id\t: 1\ncpu cores\t: 4\n",
                "sys/devices/system/cpu/cpu0/regs/identification/midr_el1", "0x00000000413fd0c1\n",
                "sys/class/net/eth0/address", "0a:1b:2c:3d:4e:5f\n",
                "sys/class/net/eth0/operstate", "up\n",
                "sys/class/net/wlan0/address", "0a:00:00:00:00:01\n",
                "sys/class/net/wlan0/operstate", "down\n");
            string path = Path.Combine(root, "identity.xml");

            string output = Run(root, root, path);

            Assert.Contains("Output File: " + path, output);
            Assert.Contains("Elapsed time is", output);
            XElement information = XDocument.Load(path).Element("LICENSE").Element("INFORMATION");
            // sys_vendor is read trimmed, so " Acme Corp\n" becomes "Acme Corp". product_name is
            // absent, so Model reaches the program as null and is expected as "Unsupported".
            Assert.Equal("Acme Corp", (string)information.Element("SYSTEM").Element("Manufacturer"));
            Assert.Equal("Unsupported", (string)information.Element("SYSTEM").Element("Model"));
            XElement cpu = information.Element("CPU");
            Assert.Equal(
                new[] { "Description", "ProcessorId", "ProcessorType", "Revision", "Manufacturer", "NumberOfCores", "NumberOfLogicalProcessors" },
                cpu.Elements().Select(e => e.Name.LocalName));
            // Entries are grouped by physical id: "0" holds the Xeon and "1" both EPYC entries.
            // The expected values are those of package "1", the later object.
            Assert.Equal("EPYC", (string)cpu.Element("Description"));
            // On x86 two 8-digit CPUID words are joined. Elsewhere midr_el1 is parsed as hex and
            // printed as 16 digits, so either path matches this pattern.
            Assert.Matches("^[0-9A-F]{16}$", (string)cpu.Element("ProcessorId"));
            Assert.Equal("3", (string)cpu.Element("ProcessorType"));
            // Revision is model * 256 + stepping: 49 * 256 + 2 = 12546.
            Assert.Equal("12546", (string)cpu.Element("Revision"));
            Assert.Equal("AuthenticAMD", (string)cpu.Element("Manufacturer"));
            // Cores come from the package's "cpu cores" field (4), while logical processors count
            // its entries (2).
            Assert.Equal("4", (string)cpu.Element("NumberOfCores"));
            Assert.Equal("2", (string)cpu.Element("NumberOfLogicalProcessors"));
            // eth0 is up and wlan0 down, and the expected address is eth0's, upper-cased by the
            // stub.
            Assert.Equal("0A:1B:2C:3D:4E:5F", (string)information.Element("NETWORK").Element("MacAddress"));
        }

        [Fact]
        public void WritesToTheDefaultFileNameWithoutAnArgument()
        {
            string folder = MakeTree();

            string output = Run(folder, folder);

            // On Linux, C:\ssew.dat is a relative name containing a backslash, so it is written to
            // the working directory, the temp folder here, where Path.Combine finds it.
            Assert.Contains(@"Output File: C:\ssew.dat", output);
            Assert.Equal("LICENSE", XDocument.Load(Path.Combine(folder, @"C:\ssew.dat")).Root.Name.LocalName);
        }

        [Fact]
        public void TakesTheMacAddressFromTheMachineWhenNoAdapterIsUp()
        {
            string root = MakeTree(
                "sys/class/net/eth0/address", "0a:1b:2c:3d:4e:5f\n",
                "sys/class/net/eth0/operstate", "down\n");
            string path = Path.Combine(root, "identity.xml");

            Run(root, root, path);

            string mac = (string)XDocument.Load(path).Descendants("MacAddress").Single();
            // With eth0 down, no stub adapter is IPEnabled, so the address must come from
            // elsewhere. It is either six uppercase hex pairs or the fixed text the pattern also
            // allows, but never eth0's.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$|^NO:EN:AB:LE:DM:AC$", mac);
            Assert.NotEqual("0A:1B:2C:3D:4E:5F", mac);
        }

        [Fact]
        public void WritesEachGroupOnceWhateverTheCallOrder()
        {
            string path = Path.Combine(MakeTree(), "identity.xml");
            InformationExtractor extractor = new InformationExtractor();

            // Before ExtractInformation is called, only an empty SYSTEM element is written.
            extractor.MakeXMLFile(path);
            XElement information = XDocument.Load(path).Element("LICENSE").Element("INFORMATION");
            Assert.Equal(new[] { "SYSTEM" }, information.Elements().Select(e => e.Name.LocalName));
            Assert.True(information.Element("SYSTEM").IsEmpty);

            // Calling ExtractInformation twice must still give one SYSTEM, CPU and NETWORK each,
            // in that order.
            extractor.ExtractInformation();
            extractor.ExtractInformation();
            extractor.MakeXMLFile(path);
            information = XDocument.Load(path).Element("LICENSE").Element("INFORMATION");
            Assert.Equal(new[] { "SYSTEM", "CPU", "NETWORK" }, information.Elements().Select(e => e.Name.LocalName));
        }
    }
}
