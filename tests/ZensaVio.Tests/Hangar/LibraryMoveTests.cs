/*
 * Tests for moving the add-on library. PlanLibraryMove checks a target folder and counts the
 * add-ons, and MoveLibrary carries them over one at a time, reporting progress through a callback.
 * A move that is stopped part way through can be finished later by calling MoveLibrary with a null
 * target. Each test starts the hangar from a HangarWorld whose library already holds the add-ons.
 */
using ZensaVio.Hangar;
using static ZensaVio.Tests.Hangar.HangarWorld;

namespace ZensaVio.Tests.Hangar;

public class LibraryMoveTests
{
    [Fact]
    public void The_library_moves_to_a_new_folder_and_the_old_one_goes()
    {
        using var w = new HangarWorld();
        Addon(w.Library, "acme-egll", "Acme Heathrow");
        Addon(Path.Combine(w.Library, "Airports UK"), "acme-egkk", "Acme Gatwick");
        var hangar = w.Start();
        var to = Path.Combine(w.Root, "New library");

        var plan = hangar.PlanLibraryMove(to);
        // The count is 2 because the add-on inside the "Airports UK" group folder is counted too.
        // Both folders sit under the same temporary root, so SameDrive is true, and a null Problem
        // means the target is accepted.
        Assert.Equal((2, true, (string?)null), (plan.Count, plan.SameDrive, plan.Problem));
        var steps = new List<(int, int)>();
        // The callback gets done and all first. It is called once before any add-on is moved and
        // once after each one, so two add-ons give three steps.
        var (moved, total, failed, stopped) = hangar.MoveLibrary(to, (done, all, _, _) => steps.Add((done, all)));

        Assert.Equal((2, 2, false), (moved, total, stopped));
        Assert.Empty(failed);
        Assert.Equal([(0, 2), (1, 2), (2, 2)], steps);
        Assert.False(Directory.Exists(w.Library));
        // After a move that finishes, no library-move.json is left in the settings folder.
        Assert.False(File.Exists(Path.Combine(w.Settings, "library-move.json")));
        var s = hangar.Snapshot();
        Assert.Equal(to, s.Library);
        Assert.Equal(["acme-egkk", "acme-egll"], s.Packages.Select(p => p.Name).Order());
        // The group folder's name comes through as the package's Group, so the nesting survives
        // the move.
        Assert.Equal("Airports UK", s.Packages.Single(p => p.Name == "acme-egkk").Group);
    }

    [Fact]
    public void A_stopped_copy_to_another_drive_is_finished_later_and_the_old_library_kept_aside()
    {
        using var w = new HangarWorld();
        Addon(w.Library, "a-first", "First");
        Addon(w.Library, "b-second", "Second");
        var hangar = w.Start();
        // This makes the move copy the add-ons, as it would between drives, instead of moving the
        // folders.
        hangar.MoveAsIfAnotherDrive = true;
        var to = Path.Combine(w.Root, "New library");

        // Stopping from inside the callback when done is 1 lets the first add-on finish, then the
        // move halts with Stopped set. That gives 1 moved of 2.
        var first = hangar.MoveLibrary(to, (done, _, _, _) => { if (done == 1) hangar.StopLibraryMove(); });

        Assert.Equal((1, 2, true), (first.Moved, first.Total, first.Stopped));
        Assert.NotNull(hangar.UnfinishedMove());
        Assert.Contains(hangar.Snapshot().Health, h => h.Action == "moveLibraryResume");

        // A null target resumes the unfinished move. Its totals count only what was left: 1 moved
        // of 1.
        var rest = hangar.MoveLibrary(null, (_, _, _, _) => { });

        Assert.Equal((1, 1, false), (rest.Moved, rest.Total, rest.Stopped));
        Assert.Null(hangar.UnfinishedMove());
        Assert.True(File.Exists(Path.Combine(to, "b-second", "manifest.json")));
        // Copied, not moved: nothing is deleted, the old library is kept beside itself as safe to delete.
        Assert.True(File.Exists(Path.Combine(w.Root, HangarService.MovedAsideName, "a-first", "manifest.json")));
        Assert.Equal(to, hangar.Snapshot().Library);
    }

    [Fact]
    public void A_folder_that_is_not_empty_or_is_inside_the_library_is_refused()
    {
        using var w = new HangarWorld();
        Addon(w.Library, "acme-egll", "Acme Heathrow");
        var hangar = w.Start();
        var full = Path.Combine(w.Root, "full");
        Write(Path.Combine(full, "note.txt"), "x");

        // There are three refusals: the folder holds a file, the folder is inside the current
        // library, or the folder is inside Community.
        Assert.StartsWith("Choose a new, empty folder", hangar.PlanLibraryMove(full).Problem);
        Assert.StartsWith("The new folder can't be inside", hangar.PlanLibraryMove(Path.Combine(w.Library, "sub")).Problem);
        Assert.StartsWith("The library cannot be inside", hangar.PlanLibraryMove(Path.Combine(w.Community, "lib")).Problem);
        // MoveLibrary applies the same check as the plan. It reports the problem as its only
        // failure and leaves the library where it was.
        var (moved, _, failed, _) = hangar.MoveLibrary(full, (_, _, _, _) => { });
        Assert.Equal(0, moved);
        Assert.StartsWith("Choose a new, empty folder", Assert.Single(failed));
        Assert.True(Directory.Exists(Path.Combine(w.Library, "acme-egll")));
    }
}
