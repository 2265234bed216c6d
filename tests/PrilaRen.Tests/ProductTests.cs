using System;
using Microsoft.Win32;
using PrilaRen;
using Xunit;

namespace PrilaRen.Tests
{
    public class ProductTests : IDisposable
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string productName = "PrilaRenTest_" + Guid.NewGuid().ToString("N");
        private readonly InstallerMetadataConfig metadata;

        public ProductTests()
        {
            metadata = new InstallerMetadataConfig { ProductName = productName, Version = "2.3.4.5" };
        }

        public void Dispose()
        {
            // The false argument keeps this from throwing when a test wrote no entry.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath + @"\" + productName, false);
        }

        private void Install(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKeyPath + @"\" + productName))
            {
                key.SetValue("DisplayName", productName);
                key.SetValue("DisplayVersion", version);
            }
        }

        [Fact]
        public void NothingInstalled()
        {
            Product.Detect(metadata);

            Assert.False(Product.IsInstalled);
            Assert.Null(Product.InstalledVersion);
            Assert.False(Product.SameMajMinRevVersion);
            Assert.False(Product.UpgradeAvailable);
        }

        [Fact]
        public void NoMetadataMatchesNoEntryWithoutAName()
        {
            // An entry with no values at all; with null metadata it must still not match.
            Registry.LocalMachine.CreateSubKey(UninstallKeyPath + @"\" + productName).Dispose();

            Product.Detect(null);

            Assert.False(Product.IsInstalled);
            Assert.False(Product.SameMajMinRevVersion);
        }

        [Fact]
        public void SameFirstThreePartsIsTheSameVersion()
        {
            // Differs from the offered version only in the fourth part.
            Install("2.3.4.1");

            Product.Detect(metadata);

            Assert.True(Product.IsInstalled);
            Assert.Equal("2.3.4.1", Product.InstalledVersion);
            Assert.True(Product.SameMajMinRevVersion);
            Assert.False(Product.UpgradeAvailable);
        }

        [Fact]
        public void OlderVersionGivesAnUpgrade()
        {
            Install("2.3.3.9");

            Product.Detect(metadata);

            Assert.False(Product.SameMajMinRevVersion);
            Assert.True(Product.UpgradeAvailable);
        }

        [Fact]
        public void NewerVersionGivesNeither()
        {
            // Newer than the offered version, because minor 10 beats 3 numerically, even though
            // 2.10 sorts before 2.3 as text.
            Install("2.10.0.0");

            Product.Detect(metadata);

            Assert.True(Product.IsInstalled);
            Assert.False(Product.SameMajMinRevVersion);
            Assert.False(Product.UpgradeAvailable);
        }
    }
}
