/*
 * Checks that the built installer assembly embeds a PNG icon and a managed executable, reading
 * both straight from its metadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Cartouche.Installer.Tests
{
    public class ResourceTests
    {
        // The bytes of a manifest resource, read from the PE file without loading WPF.
        static byte[] Resource(PEReader pe, string name)
        {
            var md = pe.GetMetadataReader();
            var found = md.ManifestResources.Select(md.GetManifestResource).Where(r => md.GetString(r.Name) == name).ToList();
            // Fails when no resource, or more than one, has the name.
            Assert.Single(found);
            // The resource offset counts from the CLI resources directory.
            var start = pe.GetSectionData(pe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress + (int)found[0].Offset).GetReader();
            // Each embedded resource starts with a four-byte length, followed by that many bytes.
            return start.ReadBytes(start.ReadInt32());
        }

        [Fact]
        public void TheInstallerEmbedsTheIconAndTheSetupTheWindowReads()
        {
            using var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "CartoucheInstaller.dll")));

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Resource(pe, "icon.png")[..4]);

            // The embedded setup must itself parse as an executable, not a DLL, and must carry a
            // CLR header.
            using var setup = new PEReader(new MemoryStream(Resource(pe, "setup.exe")));
            Assert.False(setup.PEHeaders.IsDll);
            Assert.NotNull(setup.PEHeaders.CorHeader);
        }
    }
}
