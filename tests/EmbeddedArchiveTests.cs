/*
 * Opens two zip archives embedded as manifest resources in the assembly that defines JLinkDevice
 * and checks their layout. config.zip must yield exactly three MCU keys, taken from its .icf file
 * names. JLinkDevices.zip must hold an XML device list that deserializes to JLinkDevice, with
 * every other file at least two folders deep. Each test gets its archive from OpenResource and
 * disposes it when done.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using EVRIRIX;
using Xunit;

namespace EVRIRIX.Tests
{
    /// <summary>
    /// MainWindow needs WPF, which does not load under Mono, so these tests read the archives that
    /// the window and both patches read from the built program's own assembly.
    /// </summary>
    public class EmbeddedArchiveTests
    {
        /// <summary>
        /// The resource name is the assembly's simple name, a dot, then the file name. A missing
        /// resource fails the assertion here rather than throwing inside ZipArchive.
        /// </summary>
        private static ZipArchive OpenResource(string name)
        {
            var assembly = typeof(JLinkDevice).Assembly;
            var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + "." + name);
            Assert.NotNull(stream);
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }

        [Fact]
        public void ConfigZipListsTheMcusByWindowLoadedsRule()
        {
            using (ZipArchive archive = OpenResource("config.zip"))
            {
                var mcu = new List<string>();
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An empty Name marks a folder entry, which has no file to check.
                    if (entry.Name == "")
                        continue;
                    // Every file must sit inside a folder.
                    Assert.Contains("/", entry.FullName);
                    // The extension check ignores case. The key is the name's first eight
                    // characters, so "HC32L136ab.icf" and "HC32L136cd.icf" add "HC32L136" only
                    // once.
                    if (entry.Name.Substring(entry.Name.LastIndexOf(".")).ToLower() == ".icf" &&
                        !mcu.Contains(entry.Name.Substring(0, 8)))
                        mcu.Add(entry.Name.Substring(0, 8));
                }
                // Sorting makes the check independent of entry order.
                Assert.Equal(new[] { "HC32F46x", "HC32L136", "HC32L160" }, mcu.OrderBy(m => m));
            }
        }

        [Fact]
        public void JLinkDevicesZipHoldsADeviceListAndDeepLoaders()
        {
            using (ZipArchive archive = OpenResource("JLinkDevices.zip"))
            {
                JLinkDevice devices = null;
                foreach (ZipArchiveEntry entry in archive.Entries.Where(en => en.Name != ""))
                {
                    // If several entries contain ".xml", the last one deserialized is the one
                    // checked.
                    if (entry.Name.ToLower().Contains(".xml"))
                    {
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                        using (Stream stream = entry.Open())
                        using (XmlReader reader = XmlReader.Create(stream, settings))
                            devices = (JLinkDevice)new XmlSerializer(typeof(JLinkDevice)).Deserialize(reader);
                    }
                    else
                    {
                        // JLinkPatch drops the first folder level, so two are needed.
                        Assert.True(entry.FullName.Count(c => c == '/') >= 2, entry.FullName);
                    }
                }
                Assert.NotNull(devices);
                // Each device is printed as vendor, name, work RAM address and size, in the XML's
                // list order.
                Assert.Equal(
                    new[] { "HDSC HC32L136 536870912 8192", "HDSC HC32L160 536870912 8192", "HDSC HC32F460 536870912 131072" },
                    devices.DeviceList.Select(d => $"{d.ChipInfo.Vendor} {d.ChipInfo.Name} {d.ChipInfo.WorkRAMAddr} {d.ChipInfo.WorkRAMSize}"));
            }
        }
    }
}
