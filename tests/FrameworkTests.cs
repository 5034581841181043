/*
 * Tests the plug-in with the framework loaded first. Each test registers framework weapons, raises
 * Ready, then checks the [Weights] lines in the config file against the framework's tickets per
 * weapon.
 */
using System.IO;
using HarmonyLib;
using WeaponFramework;
using Xunit;

namespace SpawnRates.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public void HandsTheWeightsUnderWeightsToTheFramework()
        {
            Host.Load(true, "[Weights]\nrifle = 2\n");
            // With the framework present, the plug-in owns no Harmony patches.
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            WeaponInfo pistol = Host.FrameworkWeapon("pistol", "Pistol", 10, null);
            Host.FrameworkWeapon("rifle", "Rifle", 5, null);
            Host.FrameworkWeapon("[=]", "Odd", 1, null);
            WeaponRegistry.RaiseReady();

            // -1 means the weapon keeps its default, so Pistol gives 10 tickets. Rifle takes its 2
            // from the file. The "[=]" weapon is stored under "weapon 2", its index.
            Assert.Equal(-1, Host.FileValue("Weights", "pistol"));
            Assert.Equal(-1, Host.FileValue("Weights", "weapon 2"));
            Assert.Equal("10,2,1", Host.FrameworkTickets());

            // SetWeight writes through to the file and the bag.
            SpawnWeights.SetWeight(pistol, 0);
            Assert.Equal(0, Host.FileValue("Weights", "pistol"));
            Assert.Equal("0,2,1", Host.FrameworkTickets());
        }

        [Fact]
        public void EditsToTheFileReachTheFramework()
        {
            Host.Load(true, null);
            Host.FrameworkWeapon("pistol", "Pistol", 10, null);
            WeaponRegistry.RaiseReady();

            File.WriteAllText(Host.ConfigPath, "[Weights]\npistol = 4\n");
            // A file edited on disk reaches the framework while frames run, within the limit
            // given.
            Assert.True(Host.RunFramesUntil(delegate { return Host.FrameworkTickets() == "4"; }, 5));
        }

        [Fact]
        public void CarriesOverOldWeightsAndDropsTheirLines()
        {
            Host.Load(true, "[Guns]\nPistol = 7\n\n[Misc]\nKeep = 1\n");
            Host.FrameworkWeapon("pistol", "Pistol", 10, null);
            WeaponRegistry.RaiseReady();

            // Pistol's old [Guns] value of 7 moves to [Weights] and its old line goes, while the
            // unrelated [Misc] line stays.
            Assert.Equal(7, Host.FileValue("Weights", "pistol"));
            Assert.Equal(int.MinValue, Host.FileValue("Guns", "Pistol"));
            Assert.Equal(1, Host.FileValue("Misc", "Keep"));
            Assert.Equal("7", Host.FrameworkTickets());
        }

        [Fact]
        public void CarryOverTakesTheLabelFirstAndOnlyWholeNumbersIntoUnsetEntries()
        {
            Host.Load(true, "[Guns]\nBig Rifle = 5000\nRifle = 2\nKnife = abc\nBow = -3\nSpear = 9\n\n[Weights]\nspear = 4\n");
            Host.FrameworkWeapon("rifle", "Rifle", 5, "Big Rifle");
            Host.FrameworkWeapon("knife", "Knife", 5, null);
            Host.FrameworkWeapon("bow", "Bow", 5, null);
            Host.FrameworkWeapon("spear", "Spear", 5, null);
            WeaponRegistry.RaiseReady();

            // The menu label "Big Rifle" is looked up before the name, and 5000 ends up as 1000.
            // "abc" and -3 are not carried over, so those entries stay -1.
            Assert.Equal(1000, Host.FileValue("Weights", "rifle"));
            Assert.Equal(-1, Host.FileValue("Weights", "knife"));
            Assert.Equal(-1, Host.FileValue("Weights", "bow"));
            // Spear already has 4 under [Weights], so its old 9 is ignored, yet its old line is
            // still dropped.
            Assert.Equal(4, Host.FileValue("Weights", "spear"));
            Assert.Equal(int.MinValue, Host.FileValue("Guns", "Spear"));
            // The rifle's line under its original name isn't its old line, so it stays.
            Assert.Equal(2, Host.FileValue("Guns", "Rifle"));
        }
    }
}
