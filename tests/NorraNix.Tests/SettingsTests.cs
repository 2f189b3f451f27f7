/*
 * Checks the JSON settings reader. A string holding only some fields gets those values, keeps the
 * defaults for the rest and gives no message. Reading from a file gives null with a message both
 * when the JSON is cut off and when the file does not exist.
 */
using System;
using System.IO;
using NorraNix.Shared;
using Xunit;

namespace NorraNix.Tests
{
    /// <summary>Settings read from settings.json.</summary>
    public class SettingsTests
    {
        [Fact]
        public void MissingFieldsKeepTheirDefaults()
        {
            var key = Guid.NewGuid();
            var settings = ("{\"UserAccessKey\":\"" + key + "\",\"IsDebug\":true}").DeserialiseSettingsFromJson(out var message);
            Assert.Null(message);
            Assert.Equal(key, settings.UserAccessKey);
            Assert.True(settings.IsDebug);
            Assert.Equal("Profile Outside", settings.LayerProfileOutsideName);
            Assert.Equal(6.35, settings.StraightBitDiameter);
            Assert.Equal(NorraNix.Shared.Settings.NorraNixAppDataLogsFolder, settings.LogDirectory);
            Assert.Null(settings.RhinoComputeUrl);
        }

        [Fact]
        public void BrokenFileGivesItsMessage()
        {
            // The temp file holds truncated JSON. It is then deleted, so the same path can test
            // the not-found message.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"IsDebug\":");
            Assert.Null(path.DeserialiseSettingsFromFile(out var message));
            Assert.False(string.IsNullOrEmpty(message));
            File.Delete(path);
            Assert.Null(path.DeserialiseSettingsFromFile(out message));
            Assert.Equal($"Settings file not found at {path}", message);
        }
    }
}
