using System;
using System.IO;
using Xunit;

namespace MelsaTia.Tests
{
    public class StoreTests : TempFolderTest
    {
        [Fact]
        public void SavedSettingsLoadBackWithProgressAndPin()
        {
            var settings = new Settings { ChildName = "An", Minutes = 20, Questions = 5, Range = "mixed", Modes = new[] { "add2", "compare" } };
            Store.SetPin(settings, "2468");
            settings.State.Due = true; settings.State.Correct = 3; settings.State.Remaining = 0;
            settings.State.Current = new Question { Mode = "add2", Max = 10, Equation = "3 + 4 = ?", Result = "7", Parts = new int[0] };
            string path = Path.Combine(Folder, "settings.dat");
            Store.Save(path, settings);
            // The second save moves the first one to .bak, which the assertion below relies on.
            Store.Save(path, settings);

            var back = Store.Load(path);
            // Comparing serialized forms covers every field, State.Current included.
            Assert.Equal(Store.Json.Serialize(settings), Store.Json.Serialize(back));
            Assert.True(Store.CheckPin(back, "2468"));
            Assert.False(Store.CheckPin(back, "2469"));
            string raw = File.ReadAllText(path);
            // The PIN is kept only as a hash, and field names do not appear in the file text.
            Assert.DoesNotContain("2468", raw);
            Assert.DoesNotContain("ChildName", raw);
            Assert.True(File.Exists(path + ".bak"));
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void BrokenFileFallsBackToBackup()
        {
            string path = Path.Combine(Folder, "settings.dat");
            var settings = new Settings { Minutes = 25 };
            Store.Save(path, settings);
            settings.Minutes = 30;
            Store.Save(path, settings);
            File.WriteAllText(path, "hỏng");
            // The fallback reads .bak, which holds the earlier save (25), not the last one (30).
            Assert.Equal(25, Updater.LoadSettings(path).Minutes);
            File.WriteAllText(path + ".bak", "hỏng");
            // When both files are broken, loading throws.
            Assert.ThrowsAny<Exception>(() => Updater.LoadSettings(path));
        }

        [Fact]
        public void ValidateRefusesEachOutOfRangeFieldAndRebuildsState()
        {
            // Each change alone must fail. The limits are Minutes 1..120 and Questions 1..50,
            // Range must be "10", "20" or "mixed", and Modes must be non-empty and known.
            Action<Settings>[] breaks = {
                s => s.Minutes = 0, s => s.Minutes = 121, s => s.Questions = 0, s => s.Questions = 51,
                s => s.Range = "30", s => s.Modes = null, s => s.Modes = new string[0], s => s.Modes = new[] { "add2", "divide" } };
            foreach (var change in breaks)
            {
                var settings = new Settings();
                change(settings);
                Assert.ThrowsAny<Exception>(() => Store.Validate(settings));
            }
            Assert.ThrowsAny<Exception>(() => Store.Validate(null));
            // The upper bounds are accepted, and a null State is rebuilt with Remaining = 120 × 60
            // = 7200 and not due.
            var edge = new Settings { Minutes = 120, Questions = 50, Range = "20", State = null };
            Store.Validate(edge);
            Assert.Equal(7200, edge.State.Remaining);
            Assert.False(edge.State.Due);
        }

        [Fact]
        public void PinNeedsFourToTwelveDigitsAndNoPinRefusesAll()
        {
            var settings = new Settings();
            // With no PIN set, every check fails, the empty string included.
            Assert.False(Store.CheckPin(settings, ""));
            Assert.False(Store.CheckPin(settings, "1234"));
            // Only 4 to 12 ASCII digits are allowed; full-width digits and spaces are refused. A
            // refused SetPin leaves PinHash empty.
            foreach (var bad in new[] { "", "123", "1234567890123", "12a4", "１２３４", "12 34" })
                Assert.ThrowsAny<Exception>(() => Store.SetPin(settings, bad));
            Assert.Equal("", settings.PinHash);

            Store.SetPin(settings, "123456789012");
            string first = settings.PinHash;
            Assert.True(Store.CheckPin(settings, "123456789012"));
            Assert.False(Store.CheckPin(settings, "12345678901"));
            Store.SetPin(settings, "0000");
            // Setting a new PIN replaces the hash, so the old PIN stops working.
            Assert.NotEqual(first, settings.PinHash);
            Assert.True(Store.CheckPin(settings, "0000"));
            Assert.False(Store.CheckPin(settings, "123456789012"));
        }
    }
}
