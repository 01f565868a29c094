/*
 * Checks that settings written under one folder name are read back by a new Settings instance, and
 * that an unset key yields the default passed in.
 */
namespace PostgisArchiveManager.Tests
{
    using System;
    using Xunit;

    public class SettingsTests
    {
        [Fact]
        public void AValueSetIsReadBackByANewSettingsOnTheSameFolder()
        {
            // A new GUID makes the folder unique, so values left by earlier runs cannot be read.
            string folder = "Settings " + Guid.NewGuid();
            new Settings(folder).Set("Server", "gis.example");

            Settings reopened = new Settings(folder);
            Assert.Equal("gis.example", reopened.Get("Server", ""));
            Assert.Equal("5432", reopened.Get("Port", "5432"));
        }
    }
}
