/*
 * Checks how UserSettings and TrayClientSettings persist. The tests cover a save and reload of
 * scalar values and feed mappings, the defaults for an unreadable file, tray settings kept in a
 * file of their own, and restore from a .tar backup or a bare .dat settings file. Every test opens
 * an OutlookUser first and then works on the files at Controller.SettingsFile and
 * Controller.WorkingDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsAndMappingsSurviveSaveAndLoad_AndLoadDropsUnsavedEdits()
        {
            using (new OutlookUser(outlook: false))
            {
                var s = new UserSettings(Controller.SettingsFile);
                s.ENABLE_LOG = true;
                s.SYNCTASK_LASTSYNC = new DateTime(2026, 3, 4, 5, 6, 7);
                // A mapping with a keyword filter carries a nested list and enums through saving
                // and loading.
                s.CalendarCalDavMapping.Add(new CalendarFeedMapping { FeedName = "work", EnableKeywordFilter = true, KeywordAction = KeywordAction.Exclude,
                    KeywordConditions = new List<KeywordCondition> { new KeywordCondition { FieldName = "subject", ConditionType = KeywordConditionType.startswith, Value = "x" } } });
                // Enabled = false checks that a false flag survives the save.
                s.TaskMappingsTodoist.Add(new TaskFeedMapping { Enabled = false });
                s.Save();

                // A second instance on the same path reads the file that the first one wrote.
                var read = new UserSettings(Controller.SettingsFile);
                Assert.True(read.ENABLE_LOG);
                Assert.Equal(s.SYNCTASK_LASTSYNC, read.SYNCTASK_LASTSYNC);
                Assert.Equal("work", read.CalendarCalDavMapping[0].FeedName);
                // FeedId is never assigned in this test, yet whatever value the mapping holds must
                // be saved and read back unchanged.
                Assert.Equal(s.CalendarCalDavMapping[0].FeedId, read.CalendarCalDavMapping[0].FeedId);
                Assert.Equal(KeywordConditionType.startswith, read.CalendarCalDavMapping[0].KeywordConditions[0].ConditionType);
                Assert.False(read.TaskMappingsTodoist[0].Enabled);
                // Nothing was added to FeedMappings, so it must come back empty and pick up no
                // entries from the other lists.
                Assert.Empty(read.FeedMappings);

                // These edits stay in memory only. Load rereads the file and discards them, so the
                // saved true and the single mapping return.
                read.ENABLE_LOG = false;
                read.CalendarCalDavMapping.Clear();
                read.Load();
                Assert.True(read.ENABLE_LOG);
                Assert.Single(read.CalendarCalDavMapping);
            }
        }

        [Fact]
        public void UnreadableSettingsFileGivesTheDefaults()
        {
            using (new OutlookUser(outlook: false))
            {
                // With a file that is not XML, the constructor must not throw and must fall back
                // to the defaults checked below.
                File.WriteAllText(Controller.SettingsFile, "not xml");
                var s = new UserSettings(Controller.SettingsFile);
                // The defaults are background sync on, no last sync (MinValue) and no people
                // mappings.
                Assert.True(s.SYNCTASK_BACKGROUND);
                Assert.Equal(DateTime.MinValue, s.SYNCTASK_LASTSYNC);
                Assert.Empty(s.PeopleMappings);
            }
        }

        [Fact]
        public void TraySettingsLiveOutsideTheSettingsFile()
        {
            using (new OutlookUser(outlook: false))
            {
                // For a fresh user, Get returns settings with AutoSync off and no profile name.
                var t = TrayClientSettings.Get();
                Assert.False(t.AutoSync);
                Assert.Null(t.ProfileName);

                TrayClientSettings.Set(new TrayClientSettings.TraySettings { AutoSync = true, ProfileName = "Work" });
                // Saving UserSettings afterwards must leave the tray values alone, which shows
                // they live in a separate file.
                new UserSettings(Controller.SettingsFile).Save();
                Assert.True(TrayClientSettings.Get().AutoSync);
                Assert.Equal("Work", TrayClientSettings.Get().ProfileName);

                // A broken traysettings.xml makes Get return null, where UserSettings falls back
                // to defaults.
                File.WriteAllText(Path.Combine(Controller.WorkingDir, "traysettings.xml"), "<broken");
                Assert.Null(TrayClientSettings.Get());
            }
        }

        [Fact]
        public void BackupThenRestoreBringsBackSettingsAndTraySettings()
        {
            using (var user = new OutlookUser(outlook: false))
            {
                var s = new UserSettings(Controller.SettingsFile);
                s.NotesMappingKeep.Add(new NotesFeedMapping { FeedName = "keep" });
                s.Save();
                TrayClientSettings.Set(new TrayClientSettings.TraySettings { AutoSync = true });
                string tar = Path.Combine(user.Dir, "backup.tar");
                // The backup is taken while NotesMappingKeep holds keep and AutoSync is on. Both
                // are then changed, so the restore has to undo each change.
                Controller.ExportApplicationSettings(tar);

                var changed = new UserSettings(Controller.SettingsFile);
                changed.NotesMappingKeep.Clear();
                changed.Save();
                TrayClientSettings.Set(new TrayClientSettings.TraySettings { AutoSync = false });

                Controller.ImportApplicationSettings(tar);
                Assert.Equal("keep", new UserSettings(Controller.SettingsFile).NotesMappingKeep[0].FeedName);
                Assert.True(TrayClientSettings.Get().AutoSync);
            }
        }

        [Fact]
        public void RestoreOfADatFileReplacesTheSettings_AndOfAnythingElseChangesNothing()
        {
            using (var user = new OutlookUser(outlook: false))
            {
                // A settings file saved under another .dat name is itself a valid restore source
                // and replaces the current settings.
                var other = new UserSettings(Path.Combine(user.Dir, "other.dat"));
                other.SYNCTASK_INTERVAL = 7;
                other.Save();
                Controller.ImportApplicationSettings(Path.Combine(user.Dir, "other.dat"));
                Assert.Equal(7, new UserSettings(Controller.SettingsFile).SYNCTASK_INTERVAL);

                // Restoring a .dat file that is not settings throws, and the current interval of 7
                // stays as it was.
                File.WriteAllText(Path.Combine(user.Dir, "notes.dat"), "just some text");
                Assert.ThrowsAny<Exception>(() => Controller.ImportApplicationSettings(Path.Combine(user.Dir, "notes.dat")));
                Assert.Equal(7, new UserSettings(Controller.SettingsFile).SYNCTASK_INTERVAL);
            }
        }
    }
}
