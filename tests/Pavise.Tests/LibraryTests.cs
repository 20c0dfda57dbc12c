using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PaviseApp;
using Xunit;

namespace PaviseApp.Tests
{
    public class LibraryTests
    {
        private const string Exe = @"C:\Games\Arena\Bin\arena.exe";

        [Fact]
        public void AddedRenamedAndRemovedGamesSurviveARestart()
        {
            string dir = TestKit.NewDir(), error;
            GameMode mode = new GameMode(dir);
            GameProfile added = mode.AddGame(Exe, out error);
            Assert.Null(error);
            Assert.Equal("arena", added.Name);
            Assert.Equal(@"C:\Games\Arena\Bin", added.Root);
            Assert.Equal("manual", added.SourceFor(Exe));
            Assert.True(mode.UpdateGame(added.Id, p => { p.Name = "Arena\tPro"; p.ForceTrigger = true; p.Overrides["GmPauseUpdate"] = "1"; }));

            GameProfile reloaded = new GameMode(dir).GetProfiles().Single();
            Assert.Equal(added.Id, reloaded.Id);
            Assert.Equal("Arena\tPro", reloaded.Name);
            Assert.Equal(Exe, reloaded.ExecutablePath);
            Assert.True(reloaded.ForceTrigger);
            // Retired per-game keys are dropped when the library is read.
            Assert.Empty(reloaded.Overrides);

            Assert.True(mode.RemoveGame(added.Id));
            Assert.False(mode.UpdateGame(added.Id, p => p.Name = "x"));
            Assert.Empty(new GameMode(dir).GetProfiles());
        }

        [Fact]
        public void AddingRefusesNonGamesDuplicatesAndSharedRoots()
        {
            GameMode mode = new GameMode(TestKit.NewDir());
            string error;
            Assert.NotNull(mode.AddGame(Exe, out error));
            Assert.Null(mode.AddGame(@"c:\games\arena\bin\ARENA.EXE", out error));
            Assert.Equal(Lang.T("scan.already"), error);
            // Not an EXE, a shell host, an EXE straight in a shared folder (its root would claim
            // every program there).
            foreach (string bad in new[] { @"C:\Games\readme.txt", @"C:\Tools\explorer.exe", @"C:\Program Files\solo.exe", "" })
            {
                error = null;
                Assert.Null(mode.AddGame(bad, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            // Where the host's paths are not Windows paths, a rooted path of this machine is a game's path.
            if (Path.DirectorySeparatorChar == '/')
            {
                GameProfile local = mode.AddGame("/home/user/games/../game.exe", out error);
                Assert.Equal("/home/user", local.Root);
                Assert.Null(mode.AddGame("/home/user/game.exe", out error));
                Assert.Equal(Lang.T("scan.already"), error);
            }
            Assert.Equal(Path.DirectorySeparatorChar == '/' ? 2 : 1, mode.GetProfiles().Count);
        }

        [Fact]
        public void DeleteOnASelectedCardAsksOnceAndIsConsumed()
        {
            string error;
            using (GameMode mode = new GameMode(TestKit.NewDir()))
            using (PanelForm form = new PanelForm(mode))
            using (Timer answer = new Timer { Interval = 200 })
            {
                Assert.NotNull(mode.AddGame(Exe, out error));
                form.Show();
                form.Navigate(PanelForm.PageId.Library);
                Func<Control, IEnumerable<Control>> all = null;
                all = c => c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(all(child)));
                GameLibraryGallery gallery = all(form).OfType<GameLibraryGallery>().Single();
                gallery.SelectedIndex = 0;
                GameLibraryTile tile = gallery.Controls.OfType<GameLibraryTile>().First();
                int asked = 0;
                // The question is closed unanswered, so the game stays.
                answer.Tick += (s, e) => { foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) if (open.Owner == form) { asked++; open.Close(); } };
                answer.Start();
                Message delete = Message.Create(tile.Handle, 0x100, (IntPtr)Keys.Delete, IntPtr.Zero);
                Assert.True(tile.PreProcessMessage(ref delete));
                Assert.Equal(1, asked);
                Assert.Single(mode.GetProfiles());
            }
        }

        [Fact]
        public void RemovedGameIsIgnoredUntilAllowedAgain()
        {
            string dir = TestKit.NewDir(), error;
            GameMode mode = new GameMode(dir);
            Assert.True(mode.RemoveGame(mode.AddGame(Exe, out error).Id));
            GameMode restarted = new GameMode(dir);
            Assert.Equal(new[] { Exe }, restarted.GetAutoAddIgnoredPaths());
            Assert.True(restarted.RemoveAutoAddIgnoredPath(@"c:\games\arena\bin\arena.exe"));
            Assert.Empty(new GameMode(dir).GetAutoAddIgnoredPaths());
            // Allowing a path that is not listed is no failure.
            Assert.True(restarted.RemoveAutoAddIgnoredPath(Exe));
        }

        [Fact]
        public void CoverIsSetCroppedAndReset()
        {
            GameProfile profile = new GameProfile { Id = "cover-" + Guid.NewGuid().ToString("N") };
            string source = Path.Combine(TestKit.NewDir(), "art.png"), error;
            using (Bitmap art = new Bitmap(1200, 1200)) art.Save(source, ImageFormat.Png);
            Assert.True(GameCoverStore.TrySet(profile, source, out error), error);
            Assert.True(GameCoverStore.HasCustom(profile));
            using (GameCoverStore.Lease lease = GameCoverStore.Acquire(profile))
                Assert.Equal(new Size(GameCoverStore.CoverWidth, GameCoverStore.CoverHeight), lease.Image.Size);

            Assert.True(GameCoverStore.TryReset(profile, out error));
            Assert.False(GameCoverStore.HasCustom(profile));
            Assert.Null(GameCoverStore.Acquire(profile));

            File.WriteAllText(source, "not an image");
            Assert.False(GameCoverStore.TrySet(profile, source, out error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(GameCoverStore.HasCustom(profile));
        }

        [Fact]
        public void SchedulingRuleOfEachStrategySavesAndReloads()
        {
            string dir = TestKit.NewDir(), error;
            GameMode mode = new GameMode(dir);
            string id = mode.AddGame(Exe, out error).Id;
            foreach (SchedulingStrategy strategy in Enum.GetValues(typeof(SchedulingStrategy)))
            {
                if (strategy == SchedulingStrategy.RetiredGentle) continue;
                foreach (bool clearCore in new[] { false, true })
                {
                    Assert.Null(PanelForm.SaveSchedulingRule(mode, id, CriticalThreadRule.UnifiedStrategy(strategy, clearCore), clearCore));
                    GameProfile profile = new GameMode(dir).GetProfiles().Single();
                    CriticalThreadRule stored = PolicyResolver.StoredSchedulingRule(profile);
                    Assert.Equal(strategy, stored.Strategy);
                    // Game Priority and Dependency Boost never clear a core.
                    Assert.Equal(clearCore && strategy != SchedulingStrategy.GamePriority && strategy != SchedulingStrategy.DependencyBoost, stored.ClearCore);
                    Assert.Equal(clearCore ? "1" : "0", profile.Overrides["GmBoost"]);
                }
            }
            // No resource change leaves GmBoost as it was; a vanished game reports the save failure.
            Assert.Null(PanelForm.SaveSchedulingRule(mode, id, CriticalThreadRule.UnifiedDefault(), null));
            Assert.Equal("1", new GameMode(dir).GetProfiles().Single().Overrides["GmBoost"]);
            Assert.Equal("lib.family.save.failed", PanelForm.SaveSchedulingRule(mode, "gone", CriticalThreadRule.UnifiedDefault(), null));
        }

        [Fact]
        public void ClearCoreNeedsATrustedTopologyAndThreeUsableCores()
        {
            ulong[] physical = { 0x3, 0xC, 0x30, 0xC0 };
            CriticalThreadRule render = CriticalThreadRule.UnifiedStrategy(SchedulingStrategy.RenderCore, true);
            Assert.Null(render.ClearCoreCapacityError(0xFF, physical, 0xFF, 0, true));
            Assert.NotNull(render.ClearCoreCapacityError(0xFF, physical, 0xFF, 0, false));
            Assert.NotNull(render.ClearCoreCapacityError(0xFF, physical, 0x0F, 0, true));
            // A reserved core counts whole, so one thread of it takes the core away.
            Assert.NotNull(render.ClearCoreCapacityError(0xFF, physical, 0x3F, 0x10, true));
            Assert.Null(CriticalThreadRule.UnifiedStrategy(SchedulingStrategy.GamePriority, true).ClearCoreCapacityError(0xFF, physical, 0x0F, 0, false));
        }

        private static GameLibraryItem Item(string id, string name, string exe, bool running = false)
        {
            return new GameLibraryItem(new GameProfile { Id = id, Name = name, ExecutablePath = exe, Root = exe.Substring(0, exe.LastIndexOf('\\')) }, running, false);
        }

        [Fact]
        public void SearchAndFilterHideCardsAndDropAHiddenSelection()
        {
            using (GameLibraryGallery gallery = new GameLibraryGallery())
            {
                gallery.SetItems(new List<GameLibraryItem> {
                    Item("a", "Counter Arena", @"C:\Games\Arena\arena.exe"),
                    Item("b", "Sky Racer", @"D:\WeGameApps\Sky\racer.exe", true),
                    Item("c", "Star Quest", @"C:\Steam\steamapps\common\SQ\sq.exe") });
                gallery.SelectedIndex = 2;
                // A refresh with new items keeps the selection by id, ignoring case.
                gallery.SetItems(new List<GameLibraryItem> {
                    Item("A", "Counter Arena", @"C:\Games\Arena\arena.exe"),
                    Item("B", "Sky Racer", @"D:\WeGameApps\Sky\racer.exe", true),
                    Item("C", "Star Quest", @"C:\Steam\steamapps\common\SQ\sq.exe") });
                Assert.Equal("C", gallery.SelectedItem.Profile.Id);

                gallery.FilterText = "  STAR ";
                Assert.Equal(1, gallery.VisibleItemCount);
                Assert.Equal(2, gallery.SelectedIndex);
                gallery.FilterText = "wegameapps";
                Assert.Equal(1, gallery.VisibleItemCount);
                Assert.Null(gallery.SelectedItem);
                gallery.FilterText = "";
                Assert.Equal(3, gallery.VisibleItemCount);
                gallery.Filter = item => item.Running;
                Assert.Equal(1, gallery.VisibleItemCount);
            }
        }
    }
}
