/*
 * Runs the photo editor inside the test program. A solid 40×30 PNG is written and catalogued, then
 * opened as an edit session. The test applies brightness, a black-and-white look and a thin frame,
 * undoes the newest step and previews the result. Saving writes a JPEG copy beside the original,
 * adds it to the catalog, raises the editor's Saved event and the root registry's Changed event.
 * Reset, a second save and close are checked last.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Editing;

[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class EditorTests
{
    [Fact]
    public async Task EditAPhotoAndSaveItAsACopy()
    {
        await using var app = new TestProgram();
        // The Trip folder is created and its parent, lib, becomes the library folder.
        var lib = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "lib", "Trip")).Parent!.FullName;
        var images = app.Get<ImageService>();
        File.WriteAllBytes(Path.Combine(lib, "Trip", "beach.png"),
            await images.EncodeAsync(RgbaImage.Solid(40, 30, new Rgb(200, 100, 50)), true, 100));
        var catalog = app.Get<CatalogDb>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos");
        var info = new FileInfo(Path.Combine(lib, "Trip", "beach.png"));
        var photo = catalog.AddMedia(root.Id, Path.Combine("Trip", "beach.png"), MediaKind.Photo, info.Length, info.LastWriteTimeUtc);
        var roots = app.Get<RootRegistry>();
        var editor = app.Get<PhotoEditor>();
        MediaFile? announced = null;
        editor.Saved += f => announced = f;
        var redrawn = false;
        roots.Changed += () => redrawn = true;                              // the grid redraws with the copy

        var s = await editor.OpenAsync(photo);
        Assert.False(s.CanUndo);
        // A tenth of white is 25.5 added to each channel: 200→226, 100→126 and 50→76, with alpha
        // left at 255.
        await editor.AdjustAsync(s, 0.1f, 0);                               // brighter by a tenth of white
        Assert.Equal([226, 126, 76, 255], s.Current.Px[..4]);
        await editor.ApplyFilterAsync(s, PhotoFilter.Bw);
        Assert.True(s.Current.Px[0] == s.Current.Px[1] && s.Current.Px[1] == s.Current.Px[2]);
        await editor.FrameAsync(s, FrameStyle.Thin);
        // The thin frame adds one pixel on each side, so 40×30 becomes 42×32.
        Assert.Equal((42, 32), (s.Current.Width, s.Current.Height));
        Assert.Equal(["Brightness +10", "Look: B&W", "Thin frame"], s.Steps);

        // Undo drops the frame step, and the size goes back to 40×30.
        editor.Undo(s);                                                     // the newest change goes first
        Assert.Equal(["Brightness +10", "Look: B&W"], s.Steps);
        Assert.Equal((40, 30), (s.Current.Width, s.Current.Height));
        var preview = await editor.PreviewAsync(s.Id);
        Assert.Equal("image/jpeg", preview!.Value.ContentType);

        var saved = await editor.SaveAsync(s);
        // The copy is saved as JPEG in the original's folder, under the original name with "
        // (edited)".
        Assert.Equal(Path.Combine("Trip", "beach (edited).jpg"), saved.RelativePath);
        Assert.True(redrawn && ReferenceEquals(saved, announced));
        Assert.Equal(saved.Id, catalog.GetMedia(saved.Id)!.Id);
        var back = await images.DecodeRgbaAsync(() => File.OpenRead(Path.Combine(lib, saved.RelativePath)), 100);
        Assert.Equal((40, 30), (back!.Width, back.Height));
        // A tolerance of 4 allows for JPEG loss while still checking that the saved copy is the
        // grey result.
        Assert.InRange(back.Px[0], s.Current.Px[0] - 4, s.Current.Px[0] + 4); // grey, as edited (a JPEG)
        Assert.True(Math.Abs(back.Px[0] - back.Px[2]) <= 4);

        editor.Reset(s);
        Assert.False(s.Changed);
        Assert.Equal([200, 100, 50, 255], s.Current.Px[..4]);
        // The first copy already exists, so the next save picks "(edited 2)".
        Assert.Equal("beach (edited 2).jpg", (await editor.SaveAsync(s)).FileName); // never over another copy
        editor.Close(s);
        // After Close, the session's preview is gone.
        Assert.Null(await editor.PreviewAsync(s.Id));
    }
}
